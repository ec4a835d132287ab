using UnityEngine;

namespace FenraTix.Game
{
    /// <summary>
    /// Throttles rendering to a battery-friendly rate while the game window is unfocused
    /// and restores the user's chosen rate (VSync or a frame cap) when focus returns.
    /// Installs itself before any scene loads.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FrameRateGovernor : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // One persistent host is created before the first scene, so focus changes are handled
            // in every scene.
            var host = new GameObject("Frame Rate Governor");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<FrameRateGovernor>();
        }

        private void Start()
        {
            // This covers a launch without focus, since OnApplicationFocus may not fire first.
            GameOptions.ApplyFrameRate(Application.isFocused);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            GameOptions.ApplyFrameRate(hasFocus);
        }
    }
}
