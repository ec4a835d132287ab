/*
 * Checks for, fetches and launches game updates as a small state machine. A caller calls Start
 * once and then Poll every frame. Start sends the manifest request. Poll waits on the one
 * in-flight request held in _request and hands it to Checked, which ends in Done, reuses an
 * installer already downloaded, or starts the download that Downloaded then verifies. Both paths
 * reach Ready, which starts or skips the countdown, and Install and Postpone act only in Ready.
 * Text is the single message shared with the menu and is replaced at every step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace FenraTix.Online
{
    /// <summary>
    /// Reads a published manifest and, when it names a newer version, downloads
    /// the installer and checks its SHA-256 hash. After a ten second countdown,
    /// which the player can postpone, it runs the installer quietly and quits the
    /// game.
    /// </summary>
    public sealed class AutoUpdater : IDisposable
    {
        /// <summary>
        /// Done ends the run for this instance: Start only leaves Idle, so a failed or finished
        /// check is not retried until a new AutoUpdater is made.
        /// </summary>
        public enum Phase { Idle, Checking, Downloading, Ready, Installing, Done }

        public const string ManifestUrl = "https://downloads.example/download/latest.json";

        /// <summary>
        /// JsonUtility fills these public fields by matching JSON keys by name; a key that is
        /// absent leaves its field null or zero.
        /// </summary>
        [Serializable]
        sealed class Manifest { public string version, file, url, sha256; public long size; }

        const float CountdownSeconds = 10f;
        /// <summary>
        /// PlayerPrefs key holding the last version the player postponed; Ready compares it with
        /// the manifest version.
        /// </summary>
        const string PostponedKey = "update.postponed";

        public Phase State { get; private set; }

        /// <summary>What the menu says about the update. Null once there is nothing to show.</summary>
        public string Text { get; private set; }

        public bool CanInstall => State == Phase.Ready;
        /// <summary>
        /// _countdown is -1 when no countdown runs, so after Postpone this is false while
        /// CanInstall stays true.
        /// </summary>
        public bool CountingDown => State == Phase.Ready && _countdown >= 0f;

        private UnityWebRequest _request;
        private Manifest _manifest;
        private string _setupPath;
        /// <summary>
        /// Seconds left before Install runs; any negative value means the countdown is stopped.
        /// </summary>
        private float _countdown = -1f;

        static string GameFolder => Path.GetDirectoryName(Application.dataPath);
        /// <summary>
        /// Only a copy with this uninstaller file in the game folder is updated automatically;
        /// otherwise Checked stops with a message.
        /// </summary>
        static bool IsInstalled => File.Exists(Path.Combine(GameFolder, "unins000.exe"));

        public void Start()
        {
            // The editor is never updated.
            if (Application.isEditor || State != Phase.Idle) return;
            // Set before sending, so a second Start call returns at the guard above.
            State = Phase.Checking;
            _request = UnityWebRequest.Get(ManifestUrl);
            // In seconds; after this the request finishes with an error result, which Checked
            // reports.
            _request.timeout = 15;
            _request.SendWebRequest();
        }

        /// <summary>
        /// Must be called every frame with the frame time, because nothing else advances the
        /// requests or the countdown.
        /// </summary>
        public void Poll(float deltaTime)
        {
            switch (State)
            {
                case Phase.Checking:
                    if (_request.isDone) Checked();
                    break;
                case Phase.Downloading:
                    // Progress is a 0..1 fraction shown as a whole percent, rounded down, so 0.437
                    // becomes 43 %.
                    if (_request.isDone) Downloaded();
                    else Text = $"Downloading WellaVel {_manifest.version}: {Mathf.FloorToInt(_request.downloadProgress * 100f)} %";
                    break;
                case Phase.Ready:
                    if (_countdown >= 0f)
                    {
                        _countdown -= deltaTime;
                        // Rounding up keeps the shown seconds from reaching 0 early: 9.2 s left
                        // shows 10 s, and 0.3 s shows 1 s.
                        if (_countdown <= 0f) Install();
                        else Text = $"WellaVel {_manifest.version} is ready. The game restarts to update in {Mathf.CeilToInt(_countdown)} s.";
                    }
                    break;
            }
        }

        /// <summary>Starts the installer quietly and stops the game so that it can be updated.</summary>
        public void Install()
        {
            if (State != Phase.Ready) return;
            try
            {
                // UseShellExecute lets the operating system launch the executable. The switches
                // ask the installer to run without windows or prompts, not to restart the
                // computer, and to close running applications.
                var installer = new ProcessStartInfo(_setupPath,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
                { UseShellExecute = true };
                Process.Start(installer);
                State = Phase.Installing;
                Text = $"Updating to WellaVel {_manifest.version}…";
                // Quitting right after the launch leaves the game's files free for the installer
                // to replace.
                Application.Quit();
            }
            catch (Exception exception) { Fail("The update could not start: " + exception.Message); }
        }

        /// <summary>The player asked to be reminded another day. The same version stops asking.</summary>
        public void Postpone()
        {
            if (State != Phase.Ready) return;
            _countdown = -1f;
            // Storing the version rather than a flag means only this version stops counting down.
            // A newer one, such as 1.5 after 1.4 was postponed, counts down again in Ready.
            PlayerPrefs.SetString(PostponedKey, _manifest.version);
            PlayerPrefs.Save();
            Text = $"WellaVel {_manifest.version} is ready to install.";
        }

        public void Dispose()
        {
            _request?.Dispose();
            _request = null;
        }

        void Checked()
        {
            // The request is moved out of _request before use, so Dispose cannot dispose it a
            // second time, and the using block releases it on every return path.
            var request = _request;
            _request = null;
            using (request)
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Done(null, "[Update] Could not check for updates: " + request.error);
                    return;
                }
                // The body is read inside the using block because the download handler goes away
                // with the request.
                try { _manifest = JsonUtility.FromJson<Manifest>(request.downloadHandler.text); }
                catch (Exception exception) { Done(null, "[Update] latest.json is not valid: " + exception.Message); return; }
            }
            // Version.TryParse compares numerically, part by part, so 1.10 is newer than 1.9. A
            // one-part or empty version string fails here.
            if (_manifest == null || !Version.TryParse(_manifest.version, out var available)
                  || !Version.TryParse(Application.version, out var current))
            { Done(null, "[Update] latest.json or the game has no valid version."); return; }

            // An equal or older manifest ends quietly: Text stays null, so the menu shows nothing.
            if (available <= current) { Done(null, $"[Update] WellaVel {current} is the latest version."); return; }
            // A copy the installer did not put there has to be updated by hand.
            if (!IsInstalled)
            {
                Done($"WellaVel {available} is available at downloads.example.",
                     $"[Update] {available} is available, but this game was not installed by the installer.");
                return;
            }

            // GetFileName drops any folders from the manifest's file name, so "sub/Setup.exe" is
            // saved as Setup.exe directly in the temporary cache.
            _setupPath = Path.Combine(Application.temporaryCachePath,
                                      Path.GetFileName(string.IsNullOrEmpty(_manifest.file) ? $"WellaVel-Setup-{available}.exe" : _manifest.file));
            // A matching file from an earlier run is reused and the download is skipped.
            if (File.Exists(_setupPath) && HashOf(_setupPath) == Normalised(_manifest.sha256)) { Ready(); return; }

            State = Phase.Downloading;
            Text = $"Downloading WellaVel {available}…";
            // DownloadHandlerFile streams straight to _setupPath; removeFileOnAbort deletes the
            // partial file if the request is aborted.
            _request = new UnityWebRequest(_manifest.url, UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerFile(_setupPath) { removeFileOnAbort = true },
            };
            _request.SendWebRequest();
        }

        void Downloaded()
        {
            var request = _request;
            _request = null;
            using (request)
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Fail("The update could not be downloaded: " + request.error);
                    return;
                }
            }
            // A mismatch deletes the file, so the next run downloads it again instead of reusing
            // it at the cache check in Checked.
            if (HashOf(_setupPath) != Normalised(_manifest.sha256))
            {
                TryDelete(_setupPath);
                Fail("The downloaded update was damaged. It will be tried again next time.");
                return;
            }
            Ready();
        }

        void Ready()
        {
            State = Phase.Ready;
            bool postponed = PlayerPrefs.GetString(PostponedKey, "") == _manifest.version;
            // Only a version that was not postponed starts the ten second countdown; a postponed
            // one waits for Install from the menu.
            _countdown = postponed ? -1f : CountdownSeconds;
            Text = postponed
                ? $"WellaVel {_manifest.version} is ready to install."
                : $"WellaVel {_manifest.version} is ready. The game restarts to update in {Mathf.CeilToInt(_countdown)} s.";
            Debug.Log($"[Update] WellaVel {_manifest.version} downloaded to {_setupPath}.");
        }

        /// <summary>
        /// Unlike Done, which may leave Text null, the message is shown to the player as well as
        /// logged.
        /// </summary>
        void Fail(string message)
        {
            Debug.LogWarning("[Update] " + message);
            State = Phase.Done;
            Text = message;
        }

        void Done(string text, string log)
        {
            Debug.Log(log);
            State = Phase.Done;
            Text = text;
        }

        /// <summary>
        /// Returns the 64-character lowercase hex digest, or an empty string if the file cannot be
        /// read.
        /// </summary>
        static string HashOf(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (IOException) { return ""; }
        }

        /// <summary>
        /// Trims and lowercases the manifest hash so an upper-case value still equals HashOf's
        /// output; null counts as empty.
        /// </summary>
        static string Normalised(string hash) => (hash ?? "").Trim().ToLowerInvariant();

        static void TryDelete(string path)
        {
            // A file that cannot be deleted is left in place; only IOException is caught.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
