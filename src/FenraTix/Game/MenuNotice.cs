using UnityEngine;

namespace FenraTix.Game
{
    /// <summary>Carries a sentence from one page to the next, such as "Your Steam pass expired" on the
    /// way back to the sign-in page.</summary>
    [DisallowMultipleComponent]
    public sealed class MenuNotice : MonoBehaviour
    {
        public string Message { get; private set; }

        /// <summary>Leaves a message that survives the change to the next page.</summary>
        public static void Post(string message)
        {
            // Each Post makes a new object, so two Posts before a Take leave two notices, and Take
            // returns whichever one it finds first.
            var notice = new GameObject("Menu Notice").AddComponent<MenuNotice>();
            notice.Message = message;
            DontDestroyOnLoad(notice.gameObject);
        }

        /// <summary>The destination page picks up waiting news and removes it.</summary>
        public static string Take()
        {
            var notice = UnityEngine.Object.FindAnyObjectByType<MenuNotice>();
            if (notice == null) return null;
            string message = notice.Message;
            // Destroy takes effect at the end of the frame, so a second Take in the same frame can
            // return the same message again.
            UnityEngine.Object.Destroy(notice.gameObject);
            return message;
        }
    }
}
