using System.Threading;

namespace FenraTix.Networking.Transport
{
    /// <summary>
    /// Bytes a listener has read and written, in total across everything it accepted.
    /// </summary>
    public sealed class TrafficCounter
    {
        private long _bytesIn, _bytesOut;

        public long BytesIn => Interlocked.Read(ref _bytesIn);
        public long BytesOut => Interlocked.Read(ref _bytesOut);

        /// <summary>
        /// Called from many connection threads at once, hence the interlocked adds.
        /// </summary>
        internal void AddIn(int bytes) => Interlocked.Add(ref _bytesIn, bytes);
        internal void AddOut(int bytes) => Interlocked.Add(ref _bytesOut, bytes);
    }
}
