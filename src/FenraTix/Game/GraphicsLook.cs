using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace FenraTix.Game
{
    /// <summary>
    /// Finishes a programmatically built game view on the project's URP renderer: make HDR and post-
    /// processing active for that camera, give the scene a light lens pass, and lift the sunlight a
    /// touch so shaped models catch real highlights and shadows.
    /// </summary>
    public static class GraphicsLook
    {
        /// <summary>Turns on the renderer features a prettier image needs.</summary>
        public static void Apply(Camera camera)
        {
            // A missing camera is ignored, so callers can pass Camera.main without checking it.
            if (camera == null) return;

            camera.allowHDR = true;

            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;

            // Reuses whatever Volume the scene already has, so calling this again edits that
            // profile rather than stacking a second global volume.
            var volume = Object.FindAnyObjectByType<Volume>();
            if (volume == null)
            {
                var go = new GameObject("Post-processing");
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
            }

            // Reading profile gives an instance copy when a shared asset exists, so the asset on
            // disk is not changed; otherwise a new profile becomes the shared one.
            var profile = volume.sharedProfile != null
                ? volume.profile
                : volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();

            // Motion blur would smear the first-person view when it moves quickly.
            Set<MotionBlur>(profile, blur => blur.active = false);

            Set<Tonemapping>(profile, tone => tone.mode.Override(TonemappingMode.ACES));
            Set<Bloom>(profile, bloom =>
            {
                bloom.intensity.Override(0.35f);
                bloom.threshold.Override(1.05f);
                bloom.scatter.Override(0.6f);
            });
            Set<ColorAdjustments>(profile, colour =>
            {
                colour.postExposure.Override(0.2f);
                colour.contrast.Override(12f);
                colour.saturation.Override(14f);
            });
            Set<Vignette>(profile, vignette => vignette.intensity.Override(0.18f));

            // The sun becomes the clean, angled light the shaded props react to.
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type != LightType.Directional) continue;
                light.color = new Color(1f, 0.95f, 0.86f);
                // Max only raises the sun: a light already brighter than 1.25 keeps its intensity.
                light.intensity = Mathf.Max(light.intensity, 1.25f);
                light.shadowStrength = 0.85f;
            }
        }

        /// <summary>
        /// Adds the override the first time and reuses it after that, so repeated Apply calls
        /// change values in place instead of adding duplicates.
        /// </summary>
        private static void Set<T>(VolumeProfile profile, System.Action<T> configure) where T : VolumeComponent
        {
            if (!profile.TryGet(out T component)) component = profile.Add<T>(true);
            component.active = true;
            configure(component);
        }
    }
}
