/*
 * Wraps a placement preview object: it moves and shows the object and swaps all its renderers
 * between a valid and an invalid material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    public sealed class GhostView
    {
        public GameObject GameObject { get; }
        private readonly MeshRenderer[] _renderers;
        private readonly Material _validMaterial;
        private readonly Material _invalidMaterial;
        /// <summary>
        /// Stays null until the first SetValid, so the constructor's call always assigns materials.
        /// </summary>
        private bool? _isValid;

        public GhostView(
            GameObject gameObject,
            IReadOnlyList<MeshRenderer> renderers,
            Material validMaterial,
            Material invalidMaterial)
        {
            GameObject = gameObject;
            // Copied into an owned array, so later changes to the caller's list do not affect it.
            _renderers = new MeshRenderer[renderers.Count];
            for (int i = 0; i < renderers.Count; i++)
            {
                _renderers[i] = renderers[i];
            }
            _validMaterial = validMaterial;
            _invalidMaterial = invalidMaterial;
            SetValid(true);
        }

        public void Show(Vector3 position, Quaternion rotation, bool valid)
        {
            GameObject.transform.SetPositionAndRotation(position, rotation);
            SetValid(valid);
            // Activation is toggled only when it actually changes, and the same holds in Hide.
            if (!GameObject.activeSelf)
                GameObject.SetActive(true);
        }

        public void Hide()
        {
            if (GameObject.activeSelf)
                GameObject.SetActive(false);
        }

        public void DestroyView() => Object.Destroy(GameObject);

        private void SetValid(bool valid)
        {
            // Skipping an unchanged state keeps per-frame Show calls from reassigning every
            // renderer's material.
            if (_isValid == valid)
                return;
            _isValid = valid;
            var material = valid ? _validMaterial : _invalidMaterial;
            foreach (var renderer in _renderers)
                renderer.sharedMaterial = material;
        }
    }
}
