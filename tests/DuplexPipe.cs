using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GX_Firmware_Upgrade.Tests
{
    /// <summary>
    /// One end of an in-memory duplex link: writes go to the other end, reads block until the other end writes or closes.
    /// </summary>
    class DuplexPipe : Stream
    {
        /// <summary>
        /// Each queue is also the lock and wait object for its readers. The peer holds the same two
        /// queues crosswise, so a Write pulses the very object the other end's Read waits on.
        /// </summary>
        readonly Queue<byte> _In;
        readonly Queue<byte> _Out;
        readonly DuplexPipe _Other;
        bool _Closed;

        public DuplexPipe()
        {
            _In = new Queue<byte>();
            _Out = new Queue<byte>();
            _Other = new DuplexPipe(this);
        }

        DuplexPipe(DuplexPipe other)
        {
            _In = other._Out;
            _Out = other._In;
            _Other = other;
        }

        public DuplexPipe Other { get { return _Other; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_In)
            {
                // Waits only while the queue is empty and both ends are open. Returns whatever is
                // queued, up to count, and returns 0 only once an end is closed and nothing is
                // left.
                while (_In.Count == 0 && !_Closed && !_Other._Closed)
                    Monitor.Wait(_In);
                int n = 0;
                while (n < count && _In.Count > 0)
                    buffer[offset + n++] = _In.Dequeue();
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_Out)
            {
                for (int i = 0; i < count; i++)
                    _Out.Enqueue(buffer[offset + i]);
                Monitor.PulseAll(_Out);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both queues are pulsed so that a reader blocked on either end wakes and sees the
            // close.
            _Closed = true;
            lock (_In) Monitor.PulseAll(_In);
            lock (_Out) Monitor.PulseAll(_Out);
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
