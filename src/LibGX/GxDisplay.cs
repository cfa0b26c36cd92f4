/*
 * Drives a USB display through the two pipes of its first interface. Each operation writes a
 * command packet whose first byte selects the operation, then reads back a reply when one is
 * expected. Construction finds the pipes, drains pending input and loads the panel properties.
 * Image transfers pack one pixel per bit, most significant bit first, and multi-packet replies are
 * collected until a read returns no bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LibGX
{
	public class GXDisplay
	{
		#region Public Members
		public LcdProps Props { get { return this._Props; } }
		public int Width { get { return _Props.Width; } }
		public int Height { get { return _Props.Height; } }
		public WinUsbSharp.UsbDevice Device { get { return _Device; } }

		public void SwitchToFirmwareDevice()
		{
			byte[] Buffer = { 0 };

			WinUsbSharp.WinUsb_Setup_Packet Packet = new WinUsbSharp.WinUsb_Setup_Packet();
			// 0x40 is a host-to-device vendor request sent to the device, and it carries the
			// one-byte buffer above.
			Packet.RequestType = 0x40;
			Packet.Request = 0x18;
			Packet.Length = 1;

			_Device.ControlTransfer(Packet, Buffer);

		}
		#endregion
		#region Private Members
		private WinUsbSharp.UsbDevice _Device;
		private WinUsbSharp.UsbPipe _PipeOut;
		private WinUsbSharp.UsbPipe _PipeIn;
		private LcdProps _Props;

		private bool LocatePipe()
		{
			if (_Device != null)
			{
				// Pipe 0 is used for input and pipe 1 for output, and every command below depends
				// on this order.
				_PipeIn = _Device.Interfaces[0].Pipes[0];
				_PipeOut = _Device.Interfaces[0].Pipes[1];
			}
			return true;
		}

		private void FlushDevice()
		{
			byte[] Data = new byte[65536];
			this._PipeOut.Write(Data);
			// Reads one byte at a time with a 100 ms timeout until a read returns zero or -1,
			// which discards whatever the device queued after the zero-filled write.
			do { } while (_PipeIn.Read(Data, 1, 100) > 0);
		}
		#endregion
		#region Constructors
		public GXDisplay(WinUsbSharp.UsbDevice device)
		{
			this._Device = device;
			Initalize();
		}
		#endregion
		#region Actions

		public void SetBacklight(byte r, byte g, byte b)
		{
			SetBacklight(r, g, b, false);
		}

		public void SetBacklight(byte r, byte g, byte b, bool perm)
		{
			byte[] Data = new byte[6];
			Data[0] = 0x02;
			Data[1] = 0x03;
			Data[2] = r;
			Data[3] = g;
			Data[4] = b;
			// The sixth byte carries the perm flag as 1 or 0.
			if (perm) Data[5] = 1; else Data[5] = 0;
			this._PipeOut.Write(Data);
		}

		public byte GetContrast()
		{
			byte[] Data = new byte[2];
			byte[] rxData = new byte[64];
			Data[0] = 0x07;
			this._PipeOut.Write(Data);
			this._PipeIn.Read(rxData, 1);

			return rxData[0];
		}

		public int GetBacklight()
		{

			byte[] Data = new byte[2];
			byte[] rxData = new byte[64];
			Data[0] = 0x06;
			this._PipeOut.Write(Data, 1);
			this._PipeIn.Read(rxData, 3);
			// The three reply bytes are packed high to low, so 0x10, 0x20, 0x30 return 0x102030.
			return (rxData[0] << 16) | (rxData[1] << 8) | (rxData[2]);
		}


		public byte[] GrabImage()
		{
			List<byte> Data = new List<byte>();
			int e = 0;
			byte[] Command = new byte[2];
			byte[] buffer = new byte[64];

			Command[0] = 5;
			_PipeOut.Write(Command, 1);

			e = 1;
			// e starts at 1 so the loop runs at least once, and the loop ends when a read yields
			// zero bytes.
			while (e != 0)
			{
				e = _PipeIn.Read(buffer, 64, 1000);
				for (int lp = 0; lp < e; lp++)
					Data.Add(buffer[lp]);

			}
			return Data.ToArray();
		}

		public void SendFrame(byte[] Data)
		{
			byte[] buffer = new byte[1921];
			int lp = 0;
			for (lp = 0; lp < Data.Length; lp++)
			{
				// Pixel lp sets bit 7 - (lp % 8) of byte 1 + lp / 8, so pixel 9 sets bit 6 of
				// buffer[2]. The 1920 payload bytes hold up to 15360 pixels, and longer input
				// throws.
				int i = lp / 8;
				int v = lp % 8;
				if (Data[lp] != 0)
					buffer[1 + i] |= (byte)(1 << (7 - v));
			}
			buffer[0] = 0x01;
			this._PipeOut.Write(buffer, 1921);
		}

		public void SetContrast(byte c)
		{
			SetContrast(c, false);
		}

		public void SetContrast(byte c, bool save)
		{
			byte[] buffer = new byte[3];
			buffer[0] = 0x03;
			buffer[1] = c;
			buffer[2] = (byte)(save ? 0x01 : 0x00);
			this._PipeOut.Write(buffer, 3);
		}
		#endregion
		#region Overrides
		internal LcdProps GetProps()
		{
			byte[] Command = new byte[1];
			byte[] Data = new byte[32];

			Command[0] = 0x04;
			this._PipeOut.Write(Command, 1);
			this._PipeIn.Read(Data, 32, 1000);
			return new LcdProps(Data);
		}

		public override string ToString()
		{
			// _Props stays null when Initalize caught an error, so the other branch reports only
			// the serial number.
			if (_Props != null)
				return String.Format("GX Display {0}x{1} FW: {2}, Serial Number: {3}", _Props.Width, _Props.Height, _Device.FWRev, _Device.SerialNumber);
			else
				return "Unknown GX Display Serial : " + Device.SerialNumber;
		}
		#endregion

		public void Initalize()
		{
			if (_Device != null)
			{
				// Any failure while locating pipes, flushing or reading properties is swallowed,
				// which leaves Props null.
				try
				{
					this.LocatePipe();
					this.FlushDevice();
					this._Props = GetProps();
				}
				catch (Exception ex)
				{
				}
			}
		}

		internal void RestoreBacklight()
		{
			byte[] Command = new byte[1];
			Command[0] = 0x0A;
			this._PipeOut.Write(Command, 1);
		}

		internal void RestoreContrast()
		{
			byte[] Command = new byte[1];
			Command[0] = 0x0C;
			this._PipeOut.Write(Command, 1);
		}

		internal byte[] GetBootScreen()
		{
			byte[] Command = new byte[1];
			Command[0] = 0x0B;
			this._PipeOut.Write(Command, 1);

			int e = 1;
			byte[] buffer = new byte[64];
			List<byte> Data = new List<byte>();

			while (e != 0)
			{
				e = _PipeIn.Read(buffer, 64, 1000);
				for (int lp = 0; lp < e; lp++)
					Data.Add(buffer[lp]);
			}

			return Data.ToArray();
		}

		internal void UploadBootScreen(byte[] Data)
		{
            byte[] buffer = new byte[64 * 64]; // 64 packets, 64 bytes each + 1 command
			buffer[0] = 0x0D;
			this._PipeOut.Write(buffer, 1);
			// The command byte shares this buffer, so it is cleared before pixel bits are packed
			// from byte 0.
			buffer[0] = 0;

			int lp = 0;
			for (lp = 0; lp < Data.Length; lp++)
			{
				int i = lp / 8;
				int v = lp % 8;
				if (Data[lp] != 0)
					buffer[i] |= (byte)(1 << (7 - v));
			}

			// This is written after packing, so the marker replaces any pixel bits that landed in
			// the final byte.
			buffer[64 * 64 - 1] = 19; // char(19) flag that transfer completed
			for (lp = 0; lp < 64; lp++)
			{
				byte[] dataPack = new byte[64];
				System.Array.Copy(buffer, lp * 64, dataPack, 0, 64);
				this._PipeOut.Write(dataPack);
			}
		}
	}
}
