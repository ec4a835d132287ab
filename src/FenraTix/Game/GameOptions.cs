/*
 * Loads player settings from PlayerPrefs under fixed string keys and applies them to the screen,
 * audio, quality and frame rate. Apply restores them at startup. Bind wires the options dialog so
 * that each change is applied and saved at once. ApplyFrameRate is the shared frame-rate path:
 * Apply, several dialog callbacks and FrameRateGovernor's focus events all call it with the
 * current focus state, so losing focus always overrides the saved choice until focus returns.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenraTix.Game
{
    /// <summary>
    /// Player-facing settings persisted in PlayerPrefs and applied to the app: fullscreen,
    /// master volume, graphics quality, resolution, VSync, and a frame-rate cap.
    /// </summary>
    public static class GameOptions
    {
        private const string FullscreenKey = "options.fullscreen";
        private const string VolumeKey = "options.volume";
        private const string QualityKey = "options.quality";
        private const string VSyncKey = "options.vsync";
        private const string MaxFpsKey = "options.maxFps";
        private const string ResolutionKey = "options.resolution";
        /// <summary>
        /// Used whenever the window is unfocused, whatever the VSync or cap setting.
        /// </summary>
        private const int BackgroundFps = 20;
        /// <summary>
        /// 0 stands for no cap. It is shown as "Unlimited" and stored as 0 under MaxFpsKey.
        /// </summary>
        private static readonly int[] FpsChoices = { 30, 60, 90, 120, 144, 165, 240, 0 };
        private const string UnlimitedFps = "Unlimited";

        // Display names for the quality levels.
        private static string QualityName(string level)
        {
            // Unknown level names pass through unchanged. The dropdown keeps QualitySettings.names
            // order, so a display name's index is still the quality level.
            return level switch
            {
                "PC" => "High",
                "Mobile" => "Low (laptops)",
                _ => level
            };
        }

        /// <summary>The monitor's distinct resolutions, largest first.</summary>
        private static List<string> ResolutionChoices()
        {
            var choices = new List<string>();
            foreach (Resolution resolution in Screen.resolutions)
            {
                // Modes that differ only in refresh rate give the same text, so Contains keeps one
                // entry. For example, 1920×1080 at 60 Hz and at 144 Hz become a single choice.
                // ApplyResolution later splits on the same '×' character.
                string entry = $"{resolution.width} × {resolution.height}";
                if (!choices.Contains(entry))
                {
                    choices.Add(entry);
                }
            }

            // Reversing puts the modes that Screen.resolutions reports last at the top.
            choices.Reverse();
            return choices;
        }

        private static void ApplyResolution(string choice)
        {
            // "1920 × 1080" splits into "1920 " and " 1080", which trim and parse to 1920 and
            // 1080. Null text or any other separator fails the checks and is ignored without
            // error.
            string[] lengths = (choice ?? "").Split('×');
            if (lengths.Length == 2
                && int.TryParse(lengths[0].Trim(), out int width)
                && int.TryParse(lengths[1].Trim(), out int height))
            {
                // Keeps the current fullscreen state, using the borderless FullScreenWindow mode
                // when fullscreen.
                Screen.SetResolution(width, height, Screen.fullScreen
                    ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
        }

        /// <summary>Applies persisted settings at startup (fullscreen, volume, quality, resolution, frame rate).</summary>
        public static void Apply()
        {
            // The app keeps running while unfocused; ApplyFrameRate throttles it instead of
            // letting it pause.
            Application.runInBackground = true;
            // The default is the current state, so a missing key changes nothing.
            Screen.fullScreen = PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) == 1;
            AudioListener.volume = PlayerPrefs.GetFloat(VolumeKey, 1f);
            // A stored index outside the current names list is ignored. The level is only set when
            // it differs, which avoids reapplying the same level.
            int quality = PlayerPrefs.GetInt(QualityKey, QualitySettings.GetQualityLevel());
            if (quality >= 0 && quality < QualitySettings.names.Length && quality != QualitySettings.GetQualityLevel())
            {
                QualitySettings.SetQualityLevel(quality, true);
            }

            // Without a saved choice, the current resolution is left alone.
            if (PlayerPrefs.HasKey(ResolutionKey))
            {
                ApplyResolution(PlayerPrefs.GetString(ResolutionKey));
            }

            ApplyFrameRate(Application.isFocused);
        }

        /// <summary>
        /// VSync defaults to on and the cap to 60 when nothing has been saved.
        /// </summary>
        public static bool VSync => PlayerPrefs.GetInt(VSyncKey, 1) == 1;

        public static int MaxFps => PlayerPrefs.GetInt(MaxFpsKey, 60);

        /// <summary>Re-applies the frame-rate cap; passing focused=false always uses the battery-friendly background rate.</summary>
        public static void ApplyFrameRate(bool focused)
        {
            if (!focused)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = BackgroundFps;
                return;
            }
            if (VSync)
            {
                QualitySettings.vSyncCount = 1;
                // The refresh rate is rounded to whole frames, so 59.94 Hz gives 60. A zero result
                // falls back to 60.
                int refresh = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
                Application.targetFrameRate = refresh > 0 ? refresh : 60;
            }
            else
            {
                QualitySettings.vSyncCount = 0;
                // "Unlimited" (stored 0) maps to -1, which removes the target rate.
                Application.targetFrameRate = MaxFps > 0 ? MaxFps : -1;
            }
        }

        /// <summary>Wires the options dialog's controls (fullscreen, volume, quality, resolution, VSync, frame rate) to the persistence + application logic above.</summary>
        public static void Bind(VisualElement root)
        {
            // Each control is found by name and skipped when the dialog lacks it.
            Toggle fullscreen = root.Q<Toggle>("opt-fullscreen");
            if (fullscreen != null)
            {
                // Shows the current value without firing the callback, so binding does not write
                // settings back.
                fullscreen.SetValueWithoutNotify(Screen.fullScreen);
                fullscreen.RegisterValueChangedCallback(e =>
                {
                    Screen.fullScreen = e.newValue;
                    PlayerPrefs.SetInt(FullscreenKey, e.newValue ? 1 : 0);
                    PlayerPrefs.Save();
                });
            }

            Slider volume = root.Q<Slider>("opt-volume");
            if (volume != null)
            {
                volume.lowValue = 0f;
                volume.highValue = 1f;
                volume.SetValueWithoutNotify(AudioListener.volume);
                volume.RegisterValueChangedCallback(e =>
                {
                    AudioListener.volume = e.newValue;
                    PlayerPrefs.SetFloat(VolumeKey, e.newValue);
                    PlayerPrefs.Save();
                });
            }

            var quality = root.Q<DropdownField>("opt-quality");
            if (quality != null)
            {
                // Built in level order so that an index in choices equals the quality level.
                quality.choices = new List<string>(QualitySettings.names.Select(QualityName));
                quality.SetValueWithoutNotify(QualityName(QualitySettings.names[QualitySettings.GetQualityLevel()]));
                // The resolution row is created only when no "opt-resolution" element exists yet,
                // so binding the same root again adds no second row.
                if (root.Q<DropdownField>("opt-resolution") == null && quality.parent != null)
                {
                    // Add a resolution dropdown right after the quality row,
                    // styled with the same classes.
                    List<string> resolutions = ResolutionChoices();
                    string current = $"{Screen.width} × {Screen.height}";
                    // Starts on the current window size if it is listed, otherwise on the first
                    // entry. With an empty list it uses the current size even though that is not a
                    // choice.
                    var resolution = new DropdownField("Resolution", resolutions,
                        resolutions.Contains(current) ? current : resolutions.Count > 0 ? resolutions[0] : current)
                    {
                        name = "opt-resolution"
                    };
                    // Copies the quality row's style classes so the new row looks the same.
                    foreach (string styleClass in quality.GetClasses())
                    {
                        resolution.AddToClassList(styleClass);
                    }

                    resolution.RegisterValueChangedCallback(e =>
                    {
                        ApplyResolution(e.newValue);
                        PlayerPrefs.SetString(ResolutionKey, e.newValue);
                        PlayerPrefs.Save();
                    });
                    quality.parent.Insert(quality.parent.IndexOf(quality) + 1, resolution);
                }

                quality.RegisterValueChangedCallback(e =>
                {
                    // A name missing from choices gives -1 and is ignored.
                    int index = quality.choices.IndexOf(e.newValue);
                    if (index >= 0)
                    {
                        QualitySettings.SetQualityLevel(index, true);
                        PlayerPrefs.SetInt(QualityKey, index);
                        PlayerPrefs.Save();
                        // Changing the quality level can change vSyncCount, so the frame-rate
                        // settings are reapplied afterwards.
                        ApplyFrameRate(Application.isFocused);
                    }
                });
            }

            Toggle vsync = root.Q<Toggle>("opt-vsync");
            if (vsync != null)
            {
                vsync.SetValueWithoutNotify(VSync);
                vsync.RegisterValueChangedCallback(e =>
                {
                    PlayerPrefs.SetInt(VSyncKey, e.newValue ? 1 : 0);
                    PlayerPrefs.Save();
                    // Reapplies with the real focus state, so an unfocused window stays at the
                    // background rate.
                    ApplyFrameRate(Application.isFocused);
                });
            }

            var fps = root.Q<DropdownField>("opt-fps");
            if (fps != null)
            {
                var fpsChoices = new List<string>();
                foreach (int value in FpsChoices)
                {
                    fpsChoices.Add(value == 0 ? UnlimitedFps : value.ToString());
                }

                fps.choices = fpsChoices;
                // A saved cap that is not in the list, such as 75, is still shown as its text.
                fps.SetValueWithoutNotify(MaxFps == 0 ? UnlimitedFps : MaxFps.ToString());
                fps.RegisterValueChangedCallback(e =>
                {
                    // Text that fails to parse is saved as 60.
                    int value = e.newValue == UnlimitedFps ? 0 : (int.TryParse(e.newValue, out int parsed) ? parsed : 60);
                    PlayerPrefs.SetInt(MaxFpsKey, value);
                    PlayerPrefs.Save();
                    ApplyFrameRate(Application.isFocused);
                });
            }

        }
    }
}
