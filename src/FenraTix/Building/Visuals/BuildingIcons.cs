using System.Collections.Generic;
using FenraTix.Simulation.Buildings;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// Icons for the building palette, rendered from the machine's own preview model: seen from a
    /// fixed three-quarter angle through an orthographic camera into a cached render texture,
    /// rendered again only when that texture has been lost.
    ///
    /// The model is parked far away from the play area while it is rendered, so it never shows
    /// up in the shared scene.
    /// </summary>
    public sealed class BuildingIcons : System.IDisposable
    {
        private const int Resolution = 160;

        /// <summary>
        /// This point lies far outside the play area, so the parked model never shows up in the
        /// main view.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(100000f, 600f, 100000f);
        private static readonly Color Background = new Color32(38, 44, 54, 255);
        private static readonly Quaternion ViewRotation = Quaternion.Euler(30f, 205f, 0f);

        private readonly BuildingViewFactory _factory;
        private readonly Dictionary<int, RenderTexture> _icons = new Dictionary<int, RenderTexture>();
        private Camera _camera;

        public BuildingIcons(BuildingViewFactory factory)
        {
            _factory = factory;
        }

        public Texture Icon(BuildingDefinition definition)
        {
            // A render texture can lose its contents, for example when the device is reset. In
            // that case the cached object is kept and drawn again instead of being replaced.
            if (_icons.TryGetValue(definition.Id, out var existing) && existing.IsCreated())
            {
                return existing;
            }

            // Only a missing entry makes a new texture. A lost one is reused so that anyone
            // already holding the reference sees the new image.
            if (existing == null)
            {
                existing = new RenderTexture(Resolution, Resolution, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Icon (" + definition.Name + ")",
                    antiAliasing = 4
                };
                _icons[definition.Id] = existing;
            }

            Render(definition, existing);
            return existing;
        }

        public void Dispose()
        {
            foreach (var icon in _icons.Values)
            {
                icon.Release();
                Object.Destroy(icon);
            }
            _icons.Clear();

            if (_camera != null)
            {
                Object.Destroy(_camera.gameObject);
            }
        }

        private void Render(BuildingDefinition definition, RenderTexture target)
        {
            var model = _factory.CreatePreviewModel(definition);
            model.transform.SetPositionAndRotation(Stage, Quaternion.identity);

            // Frame the camera on everything the model renders, whatever size it is.
            var bounds = new Bounds(Stage, Vector3.zero);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                bounds.Encapsulate(renderer.bounds);
                // No shadows on the icon.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            var camera = EnsureCamera();
            camera.transform.SetPositionAndRotation(
                bounds.center - ViewRotation * Vector3.forward * 40f, ViewRotation);
            // Sizes the frame from the bounds' half-diagonal so any model fits. The floor of 0.6
            // keeps tiny models from filling the whole icon.
            camera.orthographicSize = Mathf.Max(0.6f, bounds.extents.magnitude * 0.8f);
            camera.targetTexture = target;

            var request = new RenderPipeline.StandardRequest { destination = target };
            // Submits a render request when the active pipeline supports one, and falls back to
            // Camera.Render otherwise.
            if (RenderPipeline.SupportsRenderRequest(camera, request))
            {
                RenderPipeline.SubmitRenderRequest(camera, request);
            }
            else
            {
                camera.Render();
            }

            // The target is cleared so the next icon's texture is not left bound to the camera.
            camera.targetTexture = null;
            // The model is deactivated first because Destroy only takes effect at the end of the
            // frame. Until then the model would otherwise keep rendering at the stage.
            model.SetActive(false);
            Object.Destroy(model);
        }

        private Camera EnsureCamera()
        {
            if (_camera != null)
            {
                return _camera;
            }

            var go = new GameObject("Icon Camera");
            _camera = go.AddComponent<Camera>();
            // The camera stays disabled so it draws only when Render asks and never takes part in
            // the normal frame.
            _camera.enabled = false; // rendered by hand
            _camera.orthographic = true;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Background;
            _camera.nearClipPlane = 1f;
            _camera.farClipPlane = 80f;
            _camera.allowHDR = false;
            _camera.allowMSAA = true;
            return _camera;
        }
    }
}
