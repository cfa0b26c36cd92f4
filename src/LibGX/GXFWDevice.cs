/*
 * Uploads a boot screen or a firmware image to a device over WinUSB, reading from pipe 0 and
 * writing to pipe 1 of the first interface. Both uploads follow the same handshake: a 64-byte
 * vendor control request, a one-byte reply from the in pipe where 's' means proceed, the payload
 * in 4096-byte blocks, then a final reply byte. ResetDevice sends a further control request. Every
 * Status assignment raises OnStatusChange so callers can follow progress.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using WinUsbSharp;

namespace LibGX
{
    public class GXFWDevice
    {
        public delegate void StatusDelegate(String Status);
        public event StatusDelegate OnStatusChange;
        private String _Status = "Idle";
               

        WinUsbSharp.UsbDevice _Device;
        UsbPipe _PipeOut;
        UsbPipe _PipeIn;

        public String Status
        {
            get { return _Status; }
            // Raises OnStatusChange synchronously on every assignment, including repeats of the
            // same text.
            internal set 
            { 
                _Status = value;
                if (OnStatusChange != null)
                    OnStatusChange(_Status);
            }
        }
        public GXFWDevice(UsbDevice device)
        {
            _Device = device;
            _PipeIn = _Device.Interfaces[0].Pipes[0];
            _PipeOut = _Device.Interfaces[0].Pipes[1];
        }

        public void ResetDevice()
        {
            byte[] d = new byte[1];

            WinUsb_Setup_Packet pkt = new WinUsb_Setup_Packet();
            // 0x40 is a host-to-device vendor request addressed to the device; one data byte is
            // sent.
            pkt.RequestType = 0x40;
            pkt.Request = 0x3F;
            pkt.Length = 1;            

            _Device.ControlTransfer(pkt, d);

        }

        /// <summary>
        /// XORs each full 8-byte block with the key and rotates the key left by one byte after each
        /// block. The last four bytes, which FwUploadFirmware treats as the CRC, are dropped, and a
        /// trailing partial block is copied unchanged.
        /// </summary>
        private byte[] UnpackFirmware(byte[] Firmware)
        {
            byte[] key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] Out = new byte[Firmware.Length - 4];
            Array.Copy(Firmware, Out, Firmware.Length - 4);
            
            for (int i = 0; i < Out.Length/8; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    Out[i*8+j] ^= key[j];

                }

                byte b = key[0];
                for (int j = 0; j < 7; j++)
                    key[j] = key[j + 1]; 
                key[7] = b;

            }
            return Out;
        }        
        
        /// <summary>
        /// Returns only the first byte of the reply; if the read fails the buffer stays zeroed, so
        /// 0 comes back and matches none of the expected reply characters.
        /// </summary>
        int ReadBulkin()
        {
            byte[] Buffer = new byte[64];

            int te = _PipeIn.Read(Buffer, 64, 300000);

            if (te == -1)
                Console.WriteLine("Transfer Failed! Error {0} ", Marshal.GetLastWin32Error());
            else
                Console.WriteLine("transfered {0} bytes", te);

            Console.WriteLine("{0:x}", Buffer[0]);
            return Buffer[0];
        }
        public bool FwUploadBootScreen(byte[] Screen)
        {
            byte[] Buffer = new byte[64];

            Status = "Setting up transfer";
            WinUsb_Setup_Packet pkt = new WinUsb_Setup_Packet();
            pkt.RequestType = 0x40;
            pkt.Request = 0x40;
            pkt.Length = 0x40;

            int te = _Device.ControlTransfer(pkt, Buffer);

            if (te == -1)
            {
                Status = string.Format("Transfer Failed! Error {0} ", Marshal.GetLastWin32Error());
                return false;
            }

            Status = "Reading result";
            if (ReadBulkin() == 's')
            {
                // The screen is copied into a zero-padded 4096-byte block; a screen longer than
                // that makes CopyTo throw.
                byte[] data = new byte[4096];
                Screen.CopyTo(data, 0);


                te = _PipeOut.Write(data, 4096);

                if (te == -1)
                {
                    Status = string.Format("Transfer Failed! Error {0} ", Marshal.GetLastWin32Error());
                    return false;
                }
                if (ReadBulkin() == 'x')
                {
                    Status = "Upload successfull";
                    ResetDevice();
                    return true;
                }
                
                Status = "Upload Failed";
                ResetDevice();
                return false;
            }
            Status = "Unit rejected Upload request";
            ResetDevice();
            return false;
        }

        public enum UploadResult
        {
            OK = 0,
            Failed = 1,
            DeviceRemoved = 2,
            ProtocolExceptionFail = 3,
            FirmwareMissing = 4,
            TimeOutDevice = 5,
            TimeoutCommand = 6
        };
        public UploadResult FwUploadFirmware(byte[] FirmwareBlob, bool encrypted)
        {
            
            Status = "Starting Upload";
            byte[] Buffer = new byte[64];
            byte[] Firmware;

            if (encrypted)
                Firmware = UnpackFirmware(FirmwareBlob);
            else
                Firmware = FirmwareBlob;           


            // Header layout: bytes 12-15 hold the firmware length after unpacking, 16-19 its CRC,
            // 20-23 the encrypted flag, and 60-63 a CRC over bytes 0-59.
            BitConverter.GetBytes((UInt32)Firmware.Length).CopyTo(Buffer, 12);


            if (encrypted)
                Array.Copy(FirmwareBlob, FirmwareBlob.Length - 4, Buffer, 16, 4); //Copy CRC
            else
                BitConverter.GetBytes(crc32.Calc_Crc(Firmware,32,Firmware.Length)).CopyTo(Buffer, 16);

            if (encrypted)
                BitConverter.GetBytes(1).CopyTo(Buffer, 20);
            else
                BitConverter.GetBytes(0).CopyTo(Buffer, 20);

            // Must come after the other header fields, since this CRC covers them.
            BitConverter.GetBytes(crc32.Calc_Crc(Buffer, 60)).CopyTo(Buffer, 60);

            Status = "Setting up transfer";
            WinUsb_Setup_Packet pkt = new WinUsb_Setup_Packet();
            pkt.RequestType = 0x40;
            pkt.Request = 0x10;
            pkt.Length = 0x40;

            int te = _Device.ControlTransfer(pkt, Buffer);

            if (te == -1)
            {
                Status = string.Format("Transfer Failed! Error {0} ", Marshal.GetLastWin32Error());
                return UploadResult.DeviceRemoved;
            }

            if(ReadBulkin() != 's')
            {
                Status = "Firmware rejected by hardware ";
                ResetDevice();
                return UploadResult.Failed;
            }

            Status ="Sending Firmware";
            // sent counts the bytes still to go, and every write is a full 4096-byte block,
            // zero-padded at the end. Example: 10000 bytes copy from offsets 0, 4096 and 8192 with
            // 4096, 4096 and 1808 bytes while sent drops 10000, 5904, 1808, 0. An empty image
            // still sends one all-zero block.
            int sent = Firmware.Length;
            int r;
            byte[] send;
            do
            {


                r = 4096;
                if (r > sent)
                    r = sent;
                Status = string.Format("Sending Firmware {0} bytes left",sent);
                send = new byte[4096];

                
                Array.Copy(Firmware, Firmware.Length-sent, send, 0, r);

                te = _PipeOut.Write(send, 4096);
                if (te == -1)
                {
                    Status = string.Format("Transfer Failed! Error {0} ", Marshal.GetLastWin32Error());
                    return UploadResult.DeviceRemoved;
                }

                if (sent > 4096)
                    sent -= 4096;
                else
                    sent = 0;

            } while (sent > 0);

            Status = "Reading back result";
            int res = ReadBulkin();
            // 'u' and 'y' fail without a reset, and 'x' resets into the new firmware. Any other
            // byte, including 0 from a failed read, is reported as unknown.
            switch (res)
            {
                case (int)'u': Status = "CRC Mismatch, upload failed"; return UploadResult.Failed;
                case (int)'y': Status = "Product ID Mismatch, upload failed"; return UploadResult.Failed;
                case (int)'x': Status = "Success,Starting firmware"; ResetDevice(); return UploadResult.OK;
            }

            Status = "Unknown Result " + res.ToString() + ", upload failed";
            return UploadResult.Failed;
        }
    }
}
