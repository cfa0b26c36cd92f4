/*
 * Presents an input pipe and an output pipe as one Stream, which is how GXProtocol is given its
 * transport. Reads come from the input pipe and writes go to the output pipe. The stream can't
 * seek, reports Length as -1, and Position, Seek and SetLength throw.
 */
using System;

using System.IO;

namespace WinUsbSharp
{
    public class UsbPipeStream : Stream
    {
        private UsbPipe _InPipe;
        private UsbPipe _OutPipe;

        public UsbPipeStream(UsbPipe Input, UsbPipe Output)
        {
            _InPipe = Input;
            _OutPipe = Output;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanTimeout
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return -1; }
        }

        public override long Position
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Flushes the output pipe first, then the input pipe.
        /// </summary>
        public override void Flush()
        {
            _OutPipe.Flush();
            _InPipe.Flush();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Reads a sequence of bytes from the input pipe.
        /// </summary>
        /// <param name="buffer">The buffer to write data into.</param>
        /// <param name="offset">The byte offset in buffer at which to begin storing the data read.</param>
        /// <param name="count">The maximum number of bytes to be read.</param>
        /// <returns>The number of bytes read.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The pipe fills a new array from index 0, so the bytes are copied into buffer at
            // offset afterwards. A zero or negative count from the pipe copies nothing and is
            // returned unchanged.
            byte[] tmp = new byte[count];

            int bytesRead = _InPipe.Read(tmp, count);

            if (bytesRead > 0)
            {
                Array.Copy(tmp, 0, buffer, offset, bytesRead);                
            }

            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Copies just the requested slice, since the pipe's Write takes a whole array. For
            // example, offset 2 and count 3 on a 10-byte buffer send bytes 2 to 4.
            byte[] tmp = new byte[count];
            Array.Copy(buffer, offset, tmp, 0, count);
            _OutPipe.Write(tmp);
        }

        public override void WriteByte(byte value)
        {
            // Stream.WriteByte wraps the byte in a one-element array and calls the Write override
            // above.
            base.WriteByte(value);
        }
    }
}
