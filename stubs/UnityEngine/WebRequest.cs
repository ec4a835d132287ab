// Stand-in for Unity's UnityWebRequest. It touches no network: http(s)://<host>/<path> is answered
// from the file <folder>/<host>/<path> under the folder the UNITY_STANDIN_WEB setting names, read
// a piece a frame so progress shows; a missing file answers 404, and without the setting every
// request fails as an unreachable host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Receives a response's body.</summary>
    public class DownloadHandler : IDisposable
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        /// <summary>The body as UTF-8 text (null for a handler that writes to a file).</summary>
        public virtual string text => Encoding.UTF8.GetString(_buffer.ToArray());

        internal virtual void Receive(byte[] data, int count) => _buffer.Write(data, 0, count);
        internal virtual void Complete() { }
        internal virtual void Abort() { }
        public virtual void Dispose() { }
    }

    /// <summary>Writes the body to a file.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private FileStream _file;

        public DownloadHandlerFile(string path) => _path = path;

        /// <summary>Whether an aborted or failed download deletes what was written.</summary>
        public bool removeFileOnAbort { get; set; }

        public override string text => null;

        internal override void Receive(byte[] data, int count)
        {
            if (_file == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                _file = new FileStream(_path, FileMode.Create, FileAccess.Write);
            }
            _file.Write(data, 0, count);
        }

        internal override void Complete()
        {
            if (_file == null) File.WriteAllBytes(_path, new byte[0]);
            _file?.Dispose();
            _file = null;
        }

        internal override void Abort()
        {
            bool started = _file != null;
            _file?.Dispose();
            _file = null;
            if (started && removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }

        public override void Dispose() => Abort();
    }

    /// <summary>A web request answered from local files, a piece each frame.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        /// <summary>How much of the file one frame delivers.</summary>
        private const int BytesPerFrame = 256 * 1024;

        private static readonly List<UnityWebRequest> Active = new List<UnityWebRequest>();

        private Stream _source;
        private long _received, _length;

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandler() };

        public string url { get; }
        public string method { get; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        /// <summary>The part of the body received, 0..1 (-1 before the length is known, as in Unity).</summary>
        public float downloadProgress => isDone ? 1f : _length > 0 ? (float)_received / _length : _source != null ? 0f : -1f;

        /// <summary>Starts the request; it progresses as frames run.</summary>
        public void SendWebRequest()
        {
            if (Active.Contains(this) || isDone) return;
            Active.Add(this);
        }

        /// <summary>Moves every running request on by one frame.</summary>
        internal static void TickAll()
        {
            foreach (UnityWebRequest request in Active.ToArray()) request.Tick();
        }

        private void Tick()
        {
            try
            {
                if (_source == null && !Open()) return;
                var piece = new byte[BytesPerFrame];
                int count = _source.Read(piece, 0, piece.Length);
                if (count > 0)
                {
                    downloadHandler?.Receive(piece, count);
                    _received += count;
                }
                if (count == 0 || _received >= _length)
                {
                    downloadHandler?.Complete();
                    responseCode = 200;
                    Finish(Result.Success, null);
                }
            }
            catch (IOException e)
            {
                Finish(Result.DataProcessingError, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Finish(Result.DataProcessingError, e.Message);
            }
        }

        /// <summary>Finds the file behind the URL; false when the request has already failed.</summary>
        private bool Open()
        {
            string folder = Environment.GetEnvironmentVariable(StandIn.WebFolderVariable);
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host");
                return false;
            }
            if (string.IsNullOrEmpty(folder))
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host");
                return false;
            }
            string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            string hostFolder = Path.GetFullPath(Path.Combine(folder, uri.Host));
            string file = Path.GetFullPath(Path.Combine(hostFolder, relative));
            if (!file.StartsWith(hostFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                responseCode = 404;
                Finish(Result.ProtocolError, "HTTP/1.1 404 Not Found");
                return false;
            }
            _source = File.OpenRead(file);
            _length = _source.Length;
            return true;
        }

        private void Finish(Result outcome, string message)
        {
            if (outcome != Result.Success) downloadHandler?.Abort();
            _source?.Dispose();
            _source = null;
            result = outcome;
            error = message;
            isDone = true;
            Active.Remove(this);
        }

        /// <summary>Stops the request if it is still running (a file download is then aborted).</summary>
        public void Dispose()
        {
            if (!isDone)
            {
                downloadHandler?.Abort();
                _source?.Dispose();
                _source = null;
                Active.Remove(this);
            }
        }
    }
}
