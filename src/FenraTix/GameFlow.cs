using UnityEngine;
using UnityEngine.SceneManagement;

namespace FenraTix
{
    /// <summary>
    /// The game's scene navigation. A flow of the game is singular and global, so it belongs here
    /// rather than on a prefab - nothing needs to hold a reference to it.
    /// </summary>
    public static class GameFlow
    {
        // Everything that moves the player between scenes goes through these methods, so there is
        // one place that knows the scene map - and only this file knows scene paths.

        /// <summary>Start a new run.</summary>
        public static void StartNewGame()
        {
            // Each scene path must match the path in the build list exactly, or the lookup below
            // finds nothing.
            LoadScene("Assets/_Project/Scenes/Game.unity");
        }

        /// <summary>Go back to the main menu.</summary>
        public static void ReturnToMainMenu()
        {
            LoadScene("Assets/_Project/Scenes/MainMenu.unity");
        }

        /// <summary>
        /// In the editor Application.Quit has no effect, so this only ends a built player.
        /// </summary>
        public static void Quit()
        {
            Application.Quit();
        }

        private static void LoadScene(string scenePath)
        {
            // Every scene has to be in the build list; the load replaces the current scene.
            var buildIndex = SceneUtility.GetBuildIndexByScenePath(scenePath);
            // A negative index means the path is not in the build list; the load is skipped rather
            // than attempted.
            if (buildIndex < 0)
            {
                Debug.LogError($"Scene '{scenePath}' is not in the build list. Run Tools > Setup > Create Startup Scenes.");
                return;
            }

            // Single mode unloads every open scene, so nothing from the previous scene carries
            // over.
            SceneManager.LoadScene(buildIndex, LoadSceneMode.Single);
        }
    }
}
