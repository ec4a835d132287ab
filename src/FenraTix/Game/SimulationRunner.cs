using System;
using FenraTix.Networking;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Protocol;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using UnityEngine;

namespace FenraTix.Game
{
    /// <summary>
    /// Drives the play world. In a single-player game it owns a real local host so the simulation
    /// keeps running; in a joined game it reads the world the server already owns. Either way, world
    /// scripts read state and submit commands through this component.
    /// <para>
    /// The host advances on its own clock, so the whole frame is spent stepping and the frame is
    /// drawn between the last finished tick and the boundary it is heading to.
    /// </para>
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [DisallowMultipleComponent]
    public sealed class SimulationRunner : MonoBehaviour
    {
        /// <summary>
        /// Raised once for each tick stepped, so a single frame can raise it up to
        /// _maxStepsPerFrame times.
        /// </summary>
        public event Action Stepped;

        /// <summary>Server news worth writing in the in-game log.</summary>
        public event Action<string> Notice;

        /// <summary>The running session, whichever mode this is.</summary>
        public GameSession Session => EnsureSession()?.Session;

        public SimWorld World => Session?.Client.World;

        /// <summary>The id the server gave this player in a joined game, or the fixed one in a single-player one.</summary>
        public int LocalPlayerId => Session.Client.PlayerId;

        /// <summary>The save this session was loaded from or created as, or null for an unsaved session.</summary>
        /// <remarks>A scene's controller can be created before this component's own Awake has run, so this
        /// falls back to finding the holder directly rather than trusting the reference Awake sets.</remarks>
        public string SaveName
        {
            get => EnsureSession()?.SaveName;
            set { var holder = EnsureSession(); if (holder != null) holder.SaveName = value; }
        }

        /// <summary>
        /// Where the frame falls between the last completed tick (0) and the tick it is heading
        /// toward (1). Render smoothly interpolated values with this.
        /// </summary>
        public float InterpolationAlpha { get; private set; }

        [Tooltip("If a frame takes longer than this many ticks, the game slows down instead of catching up.")]
        [SerializeField, Min(1)] private int _maxStepsPerFrame = 8;

        /// <summary>
        /// One tick is 1/60 s (about 16.7 ms); the accumulator is measured against this.
        /// </summary>
        private const double StepSeconds = 1.0 / SimConstants.TicksPerSecond;

        /// <summary>Accept this many buffered ticks before the game resorts to fast-forwarding.</summary>
        private const int CatchUpThreshold = 3;

        /// <summary>The world name of a session started straight in the editor.</summary>
        private const string EditorWorldName = "Editor test";

        private SessionHolder _holder;
        private double _accumulator;
        private bool _ending;
        private bool _reloading;
        private bool _destroyed;

        private void Awake()
        {
            EnsureSession();
        }

        private void Start()
        {
            // WelcomeShown is kept on the holder, so it survives this scene being rebuilt when the
            // world is replaced.
            if (_holder.WelcomeShown)
            {
                // Coming back to the play scene after a reload, not a fresh join: the welcome has
                // already been read once and must not be repeated.
                Notice?.Invoke($"Now playing the world \"{Session.Client.Welcome?.WorldName}\".");
                return;
            }
            _holder.WelcomeShown = true;

            WelcomeInfo welcome = Session.Client.Welcome;
            if (welcome == null) return;

            string onServer = Session.Mode == SessionMode.Client && welcome.ServerName.Length > 0
                ? $" to {welcome.ServerName}"
                : "";
            Notice?.Invoke(welcome.LastSeenUtc != null
                ? $"Welcome back{onServer}, {welcome.DisplayName}! You were last here {welcome.LastSeenUtc.Value.ToLocalTime():dddd d MMMM yyyy, HH:mm}."
                : $"Welcome{onServer}, {welcome.DisplayName}!");
        }

        private void Update()
        {
            // Once a reload has begun, this scene is about to be torn down, so no more steps are
            // taken.
            if (_reloading) return;

            GameSession session = Session;
            session.Update(Time.unscaledDeltaTime);

            if (session.Client.State == ClientState.Rejected ||
                session.Client.State == ClientState.Disconnected)
            {
                EndWithMessage(session.Client.StatusMessage ?? "The connection was lost.");
                return;
            }
            // session.Update may raise WorldReplaced, which sets _reloading, so the flag is
            // checked again before stepping.
            if (_reloading) return;

            GameClient client = session.Client;
            _accumulator += Time.unscaledDeltaTime;

            int stepped = 0;
            // A step needs a buffered tick and either a full 1/60 s of time or more than 3 ticks
            // waiting; past that threshold it steps without waiting for time, up to the per-frame
            // cap.
            while (stepped < _maxStepsPerFrame &&
                   client.BufferedTicks > 0 &&
                   (_accumulator >= StepSeconds || client.BufferedTicks > CatchUpThreshold))
            {
                client.TryStep();
                // Kept at zero or above, because catch-up steps can run without a full step's
                // worth of time.
                _accumulator = Math.Max(0, _accumulator - StepSeconds);
                stepped++;
                Stepped?.Invoke();
            }

            if (client.BufferedTicks == 0)
            {
                // Paused, slow, or waiting on the network: do not let the clock build up a backlog it will
                // dump back onto the game all at once.
                _accumulator = Math.Min(_accumulator, StepSeconds);
            }

            // Alpha is accumulator divided by step: 8.3 ms gives about 0.5, and a leftover at or
            // above one step gives 1.
            InterpolationAlpha = Mathf.Clamp01((float)(_accumulator / StepSeconds));
        }

        /// <summary>
        /// Set before anything else, so that EnsureSession, called by a property during teardown,
        /// does not build a new editor session.
        /// </summary>
        private void OnDestroy()
        {
            _destroyed = true;
            if (_holder == null) return;

            if (_holder.Session != null)
            {
                _holder.Session.Client.Notice -= OnServerNotice;
                _holder.Session.Client.WorldReplaced -= OnWorldReplaced;
            }

            // Loading a different save rebuilds this scene itself and keeps the session; everything else
            // tears the session down with the view.
            if (_holder.IsReloading)
            {
                _holder.IsReloading = false;
            }
            else
            {
                _holder.End();
            }
            _holder = null;
        }

        private SessionHolder EnsureSession()
        {
            // Destruction stops the lookup, so a property read after OnDestroy returns null
            // instead of creating another session.
            if (_holder != null || _destroyed) return _holder;

            _holder = FindAnyObjectByType<SessionHolder>();
            if (_holder == null || _holder.Session == null)
            {
                // Opening the editor on its own, without going through the main menu first.
                GameOptions.Apply();
                Online.SteamService steam = Online.SteamService.Find();
                Networking.Data.ServerData serverData = steam.Account.OpenServerData();
                ServerSettings settings = serverData.Config.ToSettings();
                // Capped at one player, so the host started for an editor test takes only the
                // local player.
                settings.MaxPlayers = 1;

                ServerHost host = ServerHost.Open(
                    BuildingDefinitions.CreatePrototypeSet(),
                    serverData,
                    settings,
                    (IIdentityVerifier)null,
                    EditorWorldName,
                    null,
                    false);

                GameSession session = GameSession.StartLocal(SessionMode.Solo, host, steam.CreateLocalLogin());
                _holder = SessionHolder.Create(session);
            }

            // Handlers are attached on each lookup that finds the holder; OnDestroy removes them,
            // and _holder caching keeps this to once per component lifetime.
            _holder.Session.Client.Notice += OnServerNotice;
            _holder.Session.Client.WorldReplaced += OnWorldReplaced;
            return _holder;
        }

        private void OnServerNotice(string line)
        {
            Notice?.Invoke(line);
        }

        private void OnWorldReplaced()
        {
            // Only the first replacement counts, and none after the scene has begun leaving for
            // the main menu.
            if (_reloading || _ending) return;
            _reloading = true;
            // Tells OnDestroy to keep the session alive, since the scene is being rebuilt around
            // it.
            _holder.IsReloading = true;
            GameFlow.StartNewGame();
        }

        private void EndWithMessage(string message)
        {
            // Connection loss is seen every frame until the scene unloads, so this guard makes
            // sure the notice and exit happen only once.
            if (_ending) return;
            _ending = true;

            // The note waits for the main menu instead of being shown over the scene being left.
            MenuNotice.Post(message);

            // Routed through the normal exit so the session, account and joining the next game are all
            // taken care of on the way out.
            GameFlow.ReturnToMainMenu();
        }

        public void Submit(SimCommand command)
        {
            Session.Client.Submit(command);
        }

        /// <summary>Whether this player may pause the world: only in a single-player game.</summary>
        public bool CanPause => Session.Mode == SessionMode.Solo;

        /// <summary>
        /// Pauses or resumes the world for everyone. Reads the hosted server's state, or false when
        /// there is no local server; only changes it when <see cref="CanPause"/> allows.
        /// </summary>
        public bool IsPaused
        {
            get => Session.Server != null && Session.Server.IsPaused;
            set
            {
                // Silently ignored in a multiplayer game, since only a single-player game has a local
                // server to pause.
                if (CanPause) Session.Server.IsPaused = value;
            }
        }
    }
}
