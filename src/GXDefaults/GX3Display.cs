using System;

using GXDefaults;
using DriverTest;

using FastBitmap;

namespace GXDefaults
{
    /// <summary>
    /// Display at a path, with one session named "Settings" opened in the constructor.
    /// </summary>
    class GX3Display : IGXDisplay
    {
        #region IGXDisplay Members
        private GXDriver _Driver;
        private int      _Session;

        private string   _DevicePath;

        /// <summary>
        /// Any reply other than 1, including -1 on failure, reads as false.
        /// </summary>
        public bool IRState { get { return _Driver.GetIRState() == 1; } }
        /// <summary>
        /// Returned as given. Form1 lower-cases both sides itself.
        /// </summary>
        public string DevicePath { get { return _DevicePath; } }

        public string Serial
        {
            get
            {
                return _Driver.GetSerial();
            }
        }

        public GX3Display(string devicePath)
        {
            _DevicePath = devicePath;

            _Driver = new GXDriver(devicePath);
            // A failed create stores -1, which every later session call then sends.
            _Session = _Driver.CreateSession("Settings");

            System.Console.WriteLine("New device : IR STATE = {0}", _Driver.GetIRState());
        }

        public override string ToString()
        {
            return string.Format("GX {0}x{1} FW:{2} Serial:{3}", Width, Height, _Driver.GetFWrev(), _Driver.GetSerial());
        }

        public void SetBacklight(byte r, byte g, byte b)
        {
            _Driver.SetBackLight(_Session, r, g, b);
        }

        public void SetBacklight(byte r, byte g, byte b, bool perm)
        {
            // The live session first. With perm, the same colour is also stored as the default.
            _Driver.SetBackLight(_Session, r, g, b);
            if (perm)
            {
                _Driver.SetDefaultBackLight(r, g, b);
            }
        }

        /// <summary>
        /// Bits fill from the high end. The 8 inputs {1,0,0,0,0,0,0,1} give 0x81, and a full 240x64
        /// frame gives 1920 bytes.
        /// </summary>
        private byte[] PackBuffer(byte[] Data)
        {
            //Number of bytes to store 'Data'.  Every 8 bytes in 'Data' is
            //represented by 1 byte.
            int numBytes = Data.Length / 8;

            //Array to store output.  Should all be '0'.
            byte[] output = new byte[numBytes];

            //Iterate through every byte of 'Data'.
            for (int i = 0; i < Data.Length; i++)
            {
                //Target byte is the index in 'output'.
                int targetByte = i / 8;

                //Every 8th byte is evaluated by its position (0-7) and
                //represented by a bit in the target byte (0-7).
                int position = i % 8;

                //If the value of the byte in 'Data' is not 0, then one is
                //added to 'output'.  MSB to LSB.
                if (Data[i] != 0)
                    output[targetByte] |= (byte)(1 << (7 - position));
            }

            return output;
        }

        public void SendFrame(byte[] Data)
        {
            _Driver.SendFrame(_Session, PackBuffer(Data));
        }

        public void SetContrast(byte c)
        {
            _Driver.SetContrast(_Session, c);
        }

        public void SetContrast(byte c, bool save)
        {
            _Driver.SetContrast(_Session, c);
            if (save)
                _Driver.SetDefaultContrast(c);
        }

        public byte GetDefaultContrast()
        {
            return 128;
        }

        public byte[] GetDefaultBacklight()
        {
            byte[] result = new byte[3];
            // A failed driver call leaves zeros in all three entries.
            _Driver.GetDefaultBackLight(out result[0], out result[1], out result[2]);
            return result;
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

        /// <summary>
        /// The size is fixed here, not read from the device. SendFrame data must hold Width*Height
        /// entries.
        /// </summary>
        public int Width { get { return 240; } }
        public int Height { get { return 64; } }

        public void SetIrMode(bool enabled)
        {
            _Driver.SetIRState((enabled) ? 1 : 0);
        }

        #endregion
    }
}
