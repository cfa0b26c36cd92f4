/*
 * Wraps a handle to a device opened by path and talks to it through control requests: each method
 * packs its arguments into a byte buffer, sends it with DeviceIoControl and, for queries, reads
 * the reply from a second buffer. The control codes are computed once per instance from a shared
 * device type, a base function index plus an offset, the buffered method and an access level. Most
 * methods first call EnsureOpen, which reopens the handle from the stored path when it has been
 * closed, so calls after Close still reach the device. Session calls put the session number first
 * as four BitConverter bytes; CreateSession returns that number and the other session methods take
 * it back.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Text;

namespace DriverTest
{
    /// <summary>
    /// Owns one device handle; the methods run no locking of their own around the shared _Handle
    /// field.
    /// </summary>
    public class GXDriver
    {
        #region "Driver IO Control Codes"
        
        /// <summary>
        /// Base function number; every request code below adds its own offset to it, so two codes
        /// never share an offset.
        /// </summary>
        private const uint IOCTL_INDEX = 0x800;
        private const uint FILE_DEVICE_GX3 = 0x65500;

        /// <summary>
        /// Each code combines the same device type, an index offset, buffered transfer and an
        /// access level; read requests ask for read access, setters for write access, and session
        /// creation, session closing and firmware update for any access.
        /// </summary>
        private uint IOCTL_GX3_GET_METRICS = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);

        private uint IOCTL_RAW_SET_BACKLIGHT = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 1,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);

        private uint IOCTL_RAW_SET_CONTRAST = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 2,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);

        private uint IOCTL_RAW_GET_SPLASH = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 4,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);
        
        private uint IOCTL_RAW_GET_FRAME = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 5,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);
        
        private uint IOCTL_RAW_PUT_FRAME = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 6,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);
        
        private uint IOCTL_SET_DEFAULT_BACKLIGHT = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 7,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);
        
        private uint IOCTL_SET_DEFAULT_CONTRAST = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 8,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);

        private uint IOCTL_SESSION_CREATE = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 9,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_ANY_ACCESS);

        private uint IOCTL_SESSION_CLOSE = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 10,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_ANY_ACCESS);

        private uint IOCTL_SESSION_PUT_FRAME = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 11,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);
        
        private uint IOCTL_SESSION_SET_CONTRAST = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 12,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);
        
        private uint IOCTL_SESSION_SET_BACKLIGHT = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 13,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);
        
        private uint IOCTL_SESSION_LIST_SESSIONS = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 14,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS );

        private uint IOCTL_GET_FW_REV = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 15,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS );
        
        private uint IOCTL_GET_SERIAL = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 16,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS );

        private uint IOCTL_GET_DEFAULT_BACKLIGHT = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 17,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);

        private uint IOCTL_GET_DEFAULT_CONTRAST = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 18,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);

        private uint IOCTL_START_FWU = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 19,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_ANY_ACCESS);

        private uint IOCTL_GET_IR_STATE = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 20,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_READ_ACCESS);

        private uint IOCTL_SET_IR_STATE = GarleVio.Tools.ioctl.CTL_CODE(
            FILE_DEVICE_GX3, IOCTL_INDEX + 21,
            GarleVio.Tools.ioctl.eMethod.METHOD_BUFFERED,
            GarleVio.Tools.ioctl.eFileAccess.FILE_WRITE_ACCESS);

        #endregion

        /// <summary>
        /// Replaced by EnsureOpen whenever it is invalid or closed, so its identity can change
        /// between calls.
        /// </summary>
        SafeFileHandle _Handle;
        /// <summary>
        /// Kept only so EnsureOpen can reopen the same path later.
        /// </summary>
        string _DevicePath;

        /// <summary>
        /// Constructor. Opens the device at the given path
        /// </summary>
        public GXDriver(string DevicePath)
        {
            _DevicePath = DevicePath;
            // Opens for both reading and writing with full sharing, so other processes may hold
            // the device open at the same time.
            _Handle = GarleVio.Tools.Native.CreateFile(DevicePath,
                GarleVio.Tools.Native.EFileAccess.GenericRead | GarleVio.Tools.Native.EFileAccess.GenericWrite,
                    GarleVio.Tools.Native.EFileShare.All,
                    IntPtr.Zero,
                    FileMode.Open,
                    GarleVio.Tools.Native.EFileAttributes.None, IntPtr.Zero);

            // An invalid handle means the open failed; the constructor throws instead of leaving
            // an unusable object.
            if (_Handle.IsInvalid)
            {
                throw new ArgumentException("Cannot open device");
            }
        }

        #region "Public driver methods"

        public void Close()
        {
            // After this, _Handle.IsClosed is true, so the next method that calls EnsureOpen opens
            // the device again.
            _Handle.Close();
        }

        /// <summary>
        /// Blocks until the device path can be opened, retrying every 100 ms; if the device never
        /// comes back, the caller never returns.
        /// </summary>
        private void EnsureOpen()
        {
            if (_Handle.IsInvalid || _Handle.IsClosed)
            {
                // Repeats the constructor's open call on each pass, keeping the first valid handle
                // it gets.
                while (_Handle.IsInvalid || _Handle.IsClosed)
                {
                    _Handle = GarleVio.Tools.Native.CreateFile(_DevicePath,
                        GarleVio.Tools.Native.EFileAccess.GenericRead |
                        GarleVio.Tools.Native.EFileAccess.GenericWrite,
                        GarleVio.Tools.Native.EFileShare.All,
                        IntPtr.Zero,
                        FileMode.Open,
                        GarleVio.Tools.Native.EFileAttributes.None, IntPtr.Zero);

                    if (!_Handle.IsInvalid)
                        break;

                    // Waits between attempts so a missing device is not polled without pause.
                    System.Threading.Thread.Sleep(100);
                }

            }

        }

        /// <summary>
        /// Sends a request with no input and no output; the success flag from DeviceIoControl is
        /// dropped.
        /// </summary>
        public void SwitchToFWU()
        {
            EnsureOpen();
            int bytesOut = 0;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_START_FWU,
                            null, 0,
                            null, 0,
                            ref bytesOut, null);
        }

        /// <summary>
        /// Returns the single byte the device writes, as 0 to 255, or -1 when the request fails.
        /// </summary>
        public int GetIRState()
        {
            EnsureOpen();
            int output = 0;
            byte[] outbuf = new byte[1];

            bool result = GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_GET_IR_STATE,
                            null, 0,
                            outbuf, outbuf.Length,
                            ref output, null);

            // A failed call gives -1, a value no byte can produce, so callers can tell the two
            // cases apart.
            return result ? outbuf[0] : -1;
        }

        /// <summary>
        /// Sends one byte; the cast keeps only the low eight bits, so 257 is sent as 1.
        /// </summary>
        public void SetIRState(int state)
        {
            EnsureOpen();
            int output = 0;
            byte[] buffer = new byte[1] { (byte)state };

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SET_IR_STATE,
                            buffer, buffer.Length,
                            null, 0,
                            ref output, null);
        }



        /// <summary>
        /// Sends three bytes in red, green, blue order with no session header; each cast keeps the
        /// low byte, so 300 becomes 44.
        /// </summary>
        public void SetBackLight(int r, int g, int b)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[3];
            int output = 0;

            inputBuffer[0] = (byte)r;
            inputBuffer[1] = (byte)g;
            inputBuffer[2] = (byte)b;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_RAW_SET_BACKLIGHT,
                            inputBuffer, inputBuffer.Length,
                            null, 0,
                            ref output, null);
        }
        /// <summary>
        /// Reads up to 256 bytes and decodes them as UTF-16 little-endian text after skipping the
        /// first two bytes.
        /// </summary>
        public string GetFWrev()
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[] { };
            byte[] outputBuffer = new byte[256];
            int writeBytes = 0;

            bool result = GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_GET_FW_REV,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref writeBytes, null);

            // Fewer than two bytes leaves nothing after the skipped prefix, so the method returns
            // null, as it does on failure.
            if (!result || writeBytes < 2)
                return null;
            // For example, with 10 bytes written, bytes 2 through 9 are decoded, giving four
            // characters.
            return System.Text.Encoding.Unicode.GetString(outputBuffer, 2, writeBytes - 2);
        }
        /// <summary>
        /// Works like GetFWrev, with the same 256-byte limit and two-byte skip, but sends the
        /// serial-number request.
        /// </summary>
        public string GetSerial()
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[] { };
            byte[] outputBuffer = new byte[256];
            int writeBytes = 0;

            bool result = GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_GET_SERIAL,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref writeBytes, null);

            if (!result || writeBytes < 2)
                return null;
            return System.Text.Encoding.Unicode.GetString(outputBuffer, 2, writeBytes - 2);
        }

        /// <summary>
        /// Session form of SetBackLight: a 7-byte buffer holding four session bytes, then red,
        /// green and blue.
        /// </summary>
        public void SetBackLight(int SessionID, int r, int g, int b)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[7];
            int output = 0;

            // BitConverter uses the machine's byte order, so on a little-endian host session 1 is
            // sent as 01 00 00 00.
            byte[] tmp = BitConverter.GetBytes(SessionID);
            System.Array.Copy(tmp, inputBuffer, 4);
            inputBuffer[4] = (byte)r;
            inputBuffer[5] = (byte)g;
            inputBuffer[6] = (byte)b;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SESSION_SET_BACKLIGHT,
                            inputBuffer, inputBuffer.Length,
                            null, 0,
                            ref output, null);
        }

        /// <summary>
        /// The result of the call is not checked, so a failed request returns 0, 0, 0 from the
        /// freshly zeroed buffer.
        /// </summary>
        public void GetDefaultBackLight(out byte r, out byte g, out byte b)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[] { };
            byte[] outputBuffer = new byte[3];
            int output = 0;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_GET_DEFAULT_BACKLIGHT,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref output, null);

            r = outputBuffer[0];
            g = outputBuffer[1];
            b = outputBuffer[2];
        }

        /// <summary>
        /// Sends red, green and blue in three bytes and passes an empty output buffer; the result
        /// is not checked.
        /// </summary>
        public void SetDefaultBackLight(byte r, byte g, byte b)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[3];
            byte[] outputBuffer = new byte[] { };
            int output = 0;

            inputBuffer[0] = r;
            inputBuffer[1] = g;
            inputBuffer[2] = b;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SET_DEFAULT_BACKLIGHT,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref output, null);
        }

        /// <summary>
        /// Builds an 8-byte header of session number and frame length, both in BitConverter order,
        /// followed by the frame bytes. It uses _Handle as it stands, without EnsureOpen.
        /// </summary>
        public void SendFrame(int SessionID, byte[] Frame)
        {
            // For a 10-byte frame the buffer is 18 bytes: session at 0 to 3, length at 4 to 7,
            // data at 8 to 17.
            byte[] inputBuffer = new byte[Frame.Length + 8];
            int output = 0;

            System.Array.Copy(BitConverter.GetBytes(SessionID), inputBuffer, 4);
            System.Array.Copy(BitConverter.GetBytes(Frame.Length), 0,
                inputBuffer, 4, 4);
            System.Array.Copy(Frame, 0,
                inputBuffer, 8, Frame.Length);

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SESSION_PUT_FRAME,
                            inputBuffer, inputBuffer.Length,
                            null, 0,
                            ref output, null);
        }

        /// <summary>
        /// Returns true only when the call succeeds, exactly four bytes come back and the int they
        /// hold is not zero.
        /// </summary>
        public bool CloseSession(int SessionID)
        {
            byte[] inputBuffer = BitConverter.GetBytes(SessionID);
            int outputBytes = 0;
            byte[] outputBuffer = new byte[4];

            // A success flag with any other byte count counts as failure, because only a full
            // four-byte int can be read safely.
            if (GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SESSION_CLOSE,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref outputBytes, null) && outputBytes == 4)
            {
                return BitConverter.ToInt32(outputBuffer, 0) != 0;
            }
            return false;
        }

        /// <summary>
        /// Returns the whole 4096-byte buffer whatever the device wrote or whether the call worked;
        /// bytes it did not fill stay zero.
        /// </summary>
        public byte[] GetSplashScreen()
        {
            EnsureOpen();
            byte[] inputBuffer = new byte[0];
            byte[] data = new byte[4096];
            int outputBytes = 0;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_RAW_GET_SPLASH,
                            inputBuffer, inputBuffer.Length,
                            data, data.Length,
                            ref outputBytes, null);

            return data;
        }

        /// <summary>
        /// Sends the name as UTF-8 followed by one zero byte and returns the four-byte session
        /// number, or -1 on failure or on a reply of any other size.
        /// </summary>
        public int CreateSession(string SessionName)
        {
            // One extra byte is left zero to end the name, so "abc" is sent as 61 62 63 00.
            byte[] inputBuffer = new byte[Encoding.UTF8.GetByteCount(SessionName) + 1];
            // Copies all the encoded bytes except the reserved last slot, which stays zero.
            System.Array.Copy(Encoding.UTF8.GetBytes(SessionName), inputBuffer, inputBuffer.Length - 1);
            int outputBytes = 0;
            byte[] outputBuffer = new byte[4];

            if (GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SESSION_CREATE,
                            inputBuffer, inputBuffer.Length,
                            outputBuffer, outputBuffer.Length,
                            ref outputBytes, null) && outputBytes == 4)
            {
                return BitConverter.ToInt32(outputBuffer, 0);
            }
            return -1;

        }

        /// <summary>
        /// Sends a 5-byte buffer holding four session bytes followed by the contrast byte.
        /// </summary>
        internal void SetContrast(int SessionID, byte contrast)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[5];
            int output = 0;


            byte[] tmp = BitConverter.GetBytes(SessionID);
            System.Array.Copy(tmp, inputBuffer, 4);
            inputBuffer[4] = contrast;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SESSION_SET_CONTRAST,
                            inputBuffer, inputBuffer.Length,
                            null, 0,
                            ref output, null);
        }

        /// <summary>
        /// Sends the contrast as a single byte with no session header.
        /// </summary>
        internal void SetDefaultContrast(byte contrast)
        {
            EnsureOpen();

            byte[] inputBuffer = new byte[1];
            int output = 0;

            inputBuffer[0] = contrast;

            GarleVio.Tools.Native.DeviceIoControl(_Handle, IOCTL_SET_DEFAULT_CONTRAST,
                            inputBuffer, inputBuffer.Length,
                            null, 0,
                            ref output, null);
        }
        #endregion

    }
}
