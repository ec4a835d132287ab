using UnityEngine;
using UnityEngine.Rendering;

namespace FenraTix.Game
{
    /// <summary>
    /// Presentation-only day/night cycle: the sun's colour, angle and intensity,
    /// the skybox and the ambient light follow the timeOfDayPermille and
    /// daylightPermille facts. Nothing simulates here.
    /// </summary>
    public sealed class DayNightView
    {
        private static readonly Color DaySky = new Color(0.6f, 0.66f, 0.76f);
        private static readonly Color DayEquator = new Color(0.44f, 0.46f, 0.49f);
        private static readonly Color DayGround = new Color(0.24f, 0.23f, 0.21f);
        private static readonly Color NightSky = new Color(0.1f, 0.13f, 0.22f);
        private static readonly Color NightEquator = new Color(0.07f, 0.08f, 0.12f);
        private static readonly Color NightGround = new Color(0.04f, 0.04f, 0.05f);

        private UnityEngine.Light _sun;
        private Material _sky;
        /// <summary>
        /// This flag makes the Resources lookup run once; a missing "Sky" asset is not searched for
        /// again.
        /// </summary>
        private bool _skyLoaded;
        private float _nextEnvironmentUpdate;

        /// <summary>Destroys the runtime sky material instance.</summary>
        public void Dispose()
        {
            if (_sky != null)
            {
                UnityEngine.Object.Destroy(_sky);
                _sky = null;
            }
        }

        // Drives the skybox material's exposure, atmosphere thickness and tint
        // from the daylight factor, with exposure floored above pitch black so
        // night is dim rather than solid. The ambient environment is re-baked
        // at most every 6 seconds.
        private void ApplySky(float day, float lowSun)
        {
            if (!_skyLoaded)
            {
                _skyLoaded = true;
                Material source = Resources.Load<Material>("Sky");
                if (source != null)
                {
                    // A copy is edited, not the shared asset, so the changes don't persist into
                    // the project material. Dispose destroys this copy.
                    _sky = new Material(source) { name = "Sky (runtime)" };
                    RenderSettings.skybox = _sky;
                }
            }
            if (_sky == null)
            {
                return;
            }

            _sky.SetFloat("_Exposure", Mathf.Lerp(0.06f, 1.25f, day));
            // The atmosphere thickens only when the sun is both low (warm) and the daylight is up.
            _sky.SetFloat("_AtmosphereThickness", Mathf.Lerp(0.9f, 2.2f, lowSun * day));
            _sky.SetColor("_SkyTint", Color.Lerp(
                new Color(0.25f, 0.28f, 0.45f), new Color(0.5f, 0.5f, 0.52f), day));
            if (Time.unscaledTime >= _nextEnvironmentUpdate)
            {
                _nextEnvironmentUpdate = Time.unscaledTime + 6f;
                // The ambient re-bake is throttled to every 6 seconds of unscaled time.
                DynamicGI.UpdateEnvironment();
            }
        }

        public float Night { get; private set; }

        public void Apply(int timeOfDayPermille, int daylightPermille)
        {
            if (_sun == null)
            {
                // The first directional light in the scene serves as the sun;
                // bail out cheaply while none exists yet.
                foreach (UnityEngine.Light l in Object.FindObjectsByType<UnityEngine.Light>())
                {
                    if (l.type == LightType.Directional)
                    {
                        _sun = l;
                        break;
                    }
                }
                if (_sun == null)
                {
                    return;
                }
            }

            // Daylight permille maps to 0..1; for example 750 gives day = 0.75 and Night = 0.25.
            float day = daylightPermille / 1000f;
            Night = 1f - day;
            // Sun angle: 0 at sunrise (0.25 of the day), 180 at sunset.
            float sunAngle = (timeOfDayPermille / 1000f - 0.25f) * 360f;
            // Example: time 500 (noon) gives sunAngle 90, so the sun is at its highest elevation, 65
            // degrees.
            bool aboveHorizon = sunAngle > 0f && sunAngle < 180f;
            float elevation = aboveHorizon
                ? Mathf.Sin(sunAngle * Mathf.Deg2Rad) * 60f + 5f
                : 35f;
            float azimuth = aboveHorizon ? -90f + sunAngle : 120f;
            _sun.transform.rotation = Quaternion.Euler(elevation, azimuth, 0f);

            // Warmer through dawn/dusk, more blue at night.
            float warmth = aboveHorizon
                ? 1f - Mathf.Clamp01(Mathf.Sin(sunAngle * Mathf.Deg2Rad) * 2.5f)
                : 0f;
            Color sunDay = Color.Lerp(new Color(1f, 0.95f, 0.86f),
                                      new Color(1f, 0.62f, 0.35f), warmth);
            Color sunNight = new(0.55f, 0.65f, 1f);
            _sun.color = Color.Lerp(sunNight, sunDay, day);
            _sun.intensity = Mathf.Lerp(0.18f, 1.25f, day);

            ApplySky(day, warmth);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Color.Lerp(NightSky, DaySky, day);
            RenderSettings.ambientEquatorColor = Color.Lerp(NightEquator, DayEquator, day);
            RenderSettings.ambientGroundColor = Color.Lerp(NightGround, DayGround, day);
        }
    }
}
