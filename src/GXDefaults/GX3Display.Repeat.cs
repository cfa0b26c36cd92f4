/*
 * Drives one display through a GXDriver opened on the given device path. The constructor opens a
 * "Settings" session whose id is passed to the backlight, contrast and frame calls, while the
 * calls that set defaults take no session. Frames arrive as one byte per pixel and are packed to
 * one bit per pixel before sending, and the size is reported as a fixed 240x64.
 */
using System;
using DriverTest;

namespace GXDefaults
{
    class GX3Display
    {
        GXDriver _Driver;
        int _Session;
        String _DevicePath;

        public bool IRState
        {
            // True only when the driver reports exactly 1, the same value SetIrMode writes for
            // enabled; any other value reads as false.
            get { return _Driver.GetIRState() == 1 ? true:false; }
        }

        public String DevicePath
        {
            // Returns a lowercased copy; the stored path keeps the case passed to the constructor.
            get { return _DevicePath.ToLower(); }
        }
        public String Serial
        {
            get { return _Driver.GetSerial(); }
        }
        public GX3Display(string devicePath)
        {
            _DevicePath = devicePath;
            _Driver = new GXDriver(devicePath);
            _Session = _Driver.CreateSession("Settings");
            Console.WriteLine("New device : IR STATE = {0}", _Driver.GetIRState());
        }
        public override string ToString()
        {
            return string.Format("GX {0}x{1} FW:{2} Serial:{3}",Width,Height,_Driver.GetFWrev(),_Driver.GetSerial());
        }
        public void SetBacklight(byte r, byte g, byte b)
        {
            _Driver.SetBackLight(_Session, r, g, b);
            
        }

        /// <summary>
        /// The colour always goes to the current session; with perm it is also written as the
        /// driver default.
        /// </summary>
        public void SetBacklight(byte r, byte g, byte b, bool perm)
        {
            _Driver.SetBackLight(_Session, r, g, b);
            if (perm)
            {
               _Driver.SetDefaultBackLight(r, g, b);
            }
            
        }
        /// <summary>
        /// Each input byte is one pixel, nonzero meaning set, and eight pixels fill one output byte
        /// with the first pixel in the top bit. Example: inputs 1,0,0,0,0,0,0,1 give 0x81, and a
        /// 240x64 frame of 15360 bytes packs to 1920.
        /// </summary>
        byte[] PackBuffer(byte[] Data)
        {
            int outlen = Data.Length / 8;

            byte[] b = new byte[outlen];

            for (int i = 0; i < Data.Length; i++)
            {
                int outpos = i / 8;
                int bitpos = i % 8;
                if(Data[i] != 0)
                    b[outpos] |= (byte)(1 << (7-bitpos));
            }
            
            return b;
        }

        public void SendFrame(byte[] Data)
        {
            
            _Driver.SendFrame(_Session,PackBuffer(Data)); 
        }
        public void SetContrast(byte c)
        {
            _Driver.SetContrast(_Session, (int)c);
        }
        public void SetContrast(byte c, bool save)
        {
            _Driver.SetContrast(_Session, (int)c);
            if (save)
                _Driver.SetDefaultContrast(c);
        }
        public byte GetDefaultContrast()
        {
            return 128;
        }

        public byte[] GetDefaultBacklight()
        {
            byte[] b = new byte[3];
            _Driver.GetDefaultBackLight(out b[0], out b[1], out b[2]);
            return b;
        }
        public void RestoreBacklight()
        {
        }
        public void RestoreContrast()
        {
        }        
        public byte[] GetBootScreen()
        {
            return _Driver.GetSplashScreen();
        }

        public void SwitchToFirmwareDevice()
        {
            _Driver.SwitchToFWU();
        }
        public int Width
        {
            get { return 240; }
        }
        public int Height
        {
            get { return 64; }
        }

        public void SetIrMode(bool enabled)
        {
            if(enabled)
                _Driver.SetIRState(1);
            else
                _Driver.SetIRState(0);
        }
    }
}
