/*
 * Starts the Steam client once per game, builds the LocalAccount from the Steam id or a local
 * offline identity, and turns that account into login data for joining or hosting. Install creates
 * the single persistent component before the first scene. Awake initialises Steam, moves and
 * imports older save data, then creates Account, so Account is set only after Awake. Update pumps
 * Steam callbacks every frame, which SteamUserVerifier relies on: it queues each ticket validation
 * response for the host to drain with TryGetResult.
 */
using Steamworks;
using FenraTix.Networking.Identity;
using UnityEngine;

namespace FenraTix.Online
{
    /// <summary>
    /// Where the game meets Steam: the player's id, and the ticket proving it.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class SteamService : MonoBehaviour
    {
        /// <summary>Spacewar, Steamworks' test application.</summary>
        public const uint AppId = 480;

        public bool IsAvailable { get; private set; }
        public string UnavailableReason { get; private set; } = "";
        public LocalAccount Account { get; private set; }

        private AuthTicket _ticket;
        /// <summary>
        /// True only when this component called Init, so OnDestroy shuts down only a client it
        /// started itself.
        /// </summary>
        private bool _initializedHere;

        /// <summary>Creates the service before the first scene loads, to live for the whole game.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            var go = new GameObject("Steam");
            go.AddComponent<SteamService>();
            DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Returns the running service, creating one when there is none.
        /// </summary>
        public static SteamService Find()
        {
            // When Install's object is missing, a new one is made and also persists across scene
            // loads.
            var service = FindAnyObjectByType<SteamService>();
            if (service == null)
            {
                var go = new GameObject("Steam");
                service = go.AddComponent<SteamService>();
                DontDestroyOnLoad(go);
            }
            return service;
        }

        /// <param name="testName">The identity to assert when Steam isn't used.</param>
        public ClientLogin CreateJoinLogin(bool withoutSteam, string testName, string password)
        {
            // Falls back to an unverified identity when the player opted out or Steam failed. The
            // display name differs between the two cases: opting out with test name "Tester" shows
            // "Tester", while unavailable Steam with the same name keeps Account.DisplayName.
            if (withoutSteam || !IsAvailable)
            {
                // An empty test name falls back to the account's display name.
                string name = string.IsNullOrWhiteSpace(testName) ? Account.DisplayName : testName.Trim();
                return new ClientLogin(PlayerIdentity.Unverified(name), withoutSteam ? name : Account.DisplayName, password, null);
            }
            // Cancelling the previous ticket first leaves this service with at most one open
            // ticket.
            _ticket?.Cancel();
            _ticket = SteamUser.GetAuthSessionTicket();
            // The ticket bytes travel with the login for the host to pass to
            // SteamUserVerifier.Begin; they are null if no ticket came back.
            return new ClientLogin(Account.Identity, Account.DisplayName, password, _ticket?.Data);
        }

        /// <summary>The player's own computer hosting a game: no ticket, nothing to verify.</summary>
        public ClientLogin CreateLocalLogin() => new(Account.Identity, Account.DisplayName, "", null);

        /// <summary>
        /// Null when Steam is unavailable here, leaving the host nothing to verify tickets with.
        /// </summary>
        public IIdentityVerifier CreateHostVerifier() => IsAvailable ? new SteamUserVerifier() : null;

        private void Awake()
        {
            try
            {
                if (!SteamClient.IsValid)
                {
                    // With asyncCallbacks off, callbacks run only inside RunCallbacks, which
                    // Update calls.
                    SteamClient.Init(AppId, asyncCallbacks: false);
                    _initializedHere = true;
                }
                IsAvailable = SteamClient.IsValid;
            }
            catch (System.Exception exception)
            {
                // An initialisation failure leaves IsAvailable false and keeps the message; the
                // rest of Awake still creates an offline account.
                UnavailableReason = exception.Message;
                Debug.Log("[Steam] Not available: " + exception.Message);
            }

            // This move must come before the LocalAccount is constructed. The constructor creates
            // the Users folder, and the move skips any destination that already exists.
            foreach (var note in LocalAccount.MoveDataFromOldName(Application.persistentDataPath)) Debug.Log("[Saves] " + note);

            var identity = IsAvailable ? PlayerIdentity.Steam(SteamClient.SteamId.Value) : PlayerIdentity.Local("offline");
            Account = new LocalAccount(identity, IsAvailable ? SteamClient.Name : "", Application.persistentDataPath);
            if (IsAvailable) Debug.Log($"[Steam] Signed in as {SteamClient.Name} ({SteamClient.SteamId.Value}).");

            // Worlds in the old <Saves> folder are imported into this account.
            foreach (var note in Account.ImportLegacySaves()) Debug.Log("[Saves] " + note);
        }

        private void Update()
        {
            if (IsAvailable) SteamClient.RunCallbacks();
        }

        private void OnDestroy()
        {
            _ticket?.Cancel();
            _ticket = null;
            if (_initializedHere && SteamClient.IsValid) SteamClient.Shutdown();
            IsAvailable = false;
        }
    }

    /// <summary>The host's half of ticket verification.</summary>
    public sealed class SteamUserVerifier : IIdentityVerifier, System.IDisposable
    {
        public bool IsAvailable => SteamClient.IsValid;

        public string UnavailableReason => "Steam is not running on the host's computer";

        public SteamUserVerifier()
        {
            SteamUser.OnValidateAuthTicketResponse += OnValidateAuthTicketResponse;
        }

        public bool Begin(ulong steamId, byte[] ticket, out string reason)
        {
            // OK here only means the session started; the accept or reject verdict arrives later
            // through the callback and TryGetResult.
            var result = SteamUser.BeginAuthSession(ticket, new SteamId { Value = steamId });
            reason = result == BeginAuthResult.OK ? "" : result.ToString();
            return result == BeginAuthResult.OK;
        }

        public bool TryGetResult(out ulong steamId, out bool accepted, out string reason)
        {
            // Returns false with neutral outputs when nothing is queued; each true call removes
            // one response in arrival order.
            if (_results.Count == 0) { steamId = 0; accepted = false; reason = ""; return false; }
            var result = _results.Dequeue();
            steamId = result.SteamId;
            accepted = result.Accepted;
            reason = result.Reason;
            return true;
        }

        public void End(ulong steamId)
        {
            if (SteamClient.IsValid) SteamUser.EndAuthSession(new SteamId { Value = steamId });
        }

        public void Dispose()
        {
            // The event is static, so without this the verifier would stay subscribed and keep
            // filling its queue.
            SteamUser.OnValidateAuthTicketResponse -= OnValidateAuthTicketResponse;
        }

        private readonly System.Collections.Generic.Queue<(ulong SteamId, bool Accepted, string Reason)> _results = new();

        private void OnValidateAuthTicketResponse(SteamId steamId, SteamId owner, AuthResponse response)
        {
            // The reason is empty for OK and the response's enum name otherwise.
            _results.Enqueue((steamId.Value, response == AuthResponse.OK, response == AuthResponse.OK ? "" : response.ToString()));
        }
    }
}
