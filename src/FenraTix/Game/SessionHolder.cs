using FenraTix.Networking;
using UnityEngine;

namespace FenraTix.Game
{
    /// <summary>
    /// Holds the current game session so it survives moving between the main menu, the
    /// loading screen, and the game scene.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SessionHolder : MonoBehaviour
    {
        public GameSession Session { get; private set; }

        /// <summary>The save this session was loaded from or created as, or null for an unsaved session.</summary>
        public string SaveName { get; set; }

        /// <summary>Whether this session's welcome has been shown in the log yet.</summary>
        public bool WelcomeShown { get; set; }

        /// <summary>Whether the world is being torn down on purpose to start a new game, so the exit is not
        /// treated as abandoning the one given up.</summary>
        public bool IsReloading { get; set; }

        /// <summary>Creates the holder with a finished session and keeps it across scene loads.</summary>
        public static SessionHolder Create(GameSession session)
        {
            var go = new GameObject("Game Session");
            var holder = go.AddComponent<SessionHolder>();
            holder.Session = session;
            DontDestroyOnLoad(go);
            return holder;
        }

        /// <summary>
        /// Disposes the session and then removes the holder, so later lookups find nothing and
        /// create a fresh session.
        /// </summary>
        public void End()
        {
            Session?.Dispose();
            Session = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Disposes on quit too, because DontDestroyOnLoad keeps this object alive past every scene
        /// change and End may never be called.
        /// </summary>
        private void OnApplicationQuit()
        {
            Session?.Dispose();
            Session = null;
        }
    }
}
