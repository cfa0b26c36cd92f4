/*
 * Reads and writes one WinUSB pipe through the device's shared handle. Each pipe keeps its own
 * transfer timeout, set to 30 seconds at construction. The overloads that take a timeout apply it
 * for one transfer and then restore the previous value. A read failure other than one specific
 * error code marks the pipe as gone bad, after which reads and timed writes return -1.
 */
using System;
using System.Runtime.InteropServices;

namespace WinUsbSharp
{
	public class UsbPipe
	{
		private uint _TimeOut = 10000;
		private Native.WinUsb_Pipe_Information _PipeInformation;
		private bool _GoneBad = false;

		private UsbDevice _Device;
		public byte ID { get { return this._PipeInformation.PipeId; } }
		public UsbPipeType PipeType { get { return this._PipeInformation.PipeType; } }

		protected UsbPipe() { }

		internal void SetTimeOut(UInt32 timeout)
		{
			this._TimeOut = timeout;
			Native.WinUsb_SetPipePolicy_UInt(this._Device.WinUsbHandle, this._PipeInformation.PipeId, Native.PipePolicyType.PipeTransferTimeout, 4, ref _TimeOut);
		}

		internal UsbPipe(UsbDevice device, Native.WinUsb_Pipe_Information pipeInfomation)
		{
			this._PipeInformation = pipeInfomation;
			this._Device = device;
			SetTimeOut(30 * 1000);
		}

		public int Read(byte[] buffer)
		{
			return Read(buffer, buffer.Length);
		}

		public int Read(byte[] buffer, int length, int TimeOut)
		{
			if (!_GoneBad)
			{
				// The old value must be saved first because SetTimeOut overwrites the field.
				UInt32 tmp = this._TimeOut;
				SetTimeOut((UInt32)TimeOut);
				int x = Read(buffer, length);
				SetTimeOut(tmp);
				return x;
			}
			else
				return -1;
		}

		public int Read(byte[] buffer, int length)
		{
			if (!_GoneBad)
			{
				UInt32 LengthTransfred;
				if (Native.WinUsb_ReadPipe(_Device.WinUsbHandle,
											_PipeInformation.PipeId,
											buffer,
											(uint)length,
											out LengthTransfred,
											IntPtr.Zero))
				{
					return (int)LengthTransfred;
				}
				else
				{
					int i = Marshal.GetLastWin32Error();
					// This one error code is reported as a zero-byte read and does not mark the
					// pipe bad. Callers that loop until a read returns 0 stop there.
					if (i != 0x79)
					{
						Console.WriteLine("Err : {0:x}", Marshal.GetLastWin32Error());
						_GoneBad = true;
						return -1;
					}
					else
					{
						return 0;
					}
				}
			}
			else
				return -1;
		}

		public int Write(byte[] buffer, int length, int TimeOut)
		{
			if (!_GoneBad)
			{
				UInt32 tmp = this._TimeOut;
				SetTimeOut((UInt32)TimeOut);
				int x = Write(buffer, length);
				SetTimeOut(tmp);
				return x;
			}
			else return -1;
		}

		/// <summary>
		/// Setting it to false enables reads again after a failure.
		/// </summary>
		public bool GoneBad
		{
			get { return this._GoneBad; }
			set { this._GoneBad = value; }
		}
		public int Write(byte[] buffer)
		{
			return Write(buffer, buffer.Length);
		}



		/// <summary>
		/// Unlike Read, this does not check GoneBad, and both failures and exceptions return -1.
		/// </summary>
		public int Write(byte[] buffer, int length)
		{
			try
			{
				UInt32 LengthTransfred;
				if (Native.WinUsb_WritePipe(_Device.WinUsbHandle,
											_PipeInformation.PipeId,
											buffer,
											(uint)length,
											out LengthTransfred,
											IntPtr.Zero))
				{
					return (int)LengthTransfred;
				}
				return -1;


			}
			catch (Exception ex)
			{
				return -1;
			}
		}
		public bool Reset()
		{
			return Native.WinUsb_ResetPipe(_Device.WinUsbHandle, _PipeInformation.PipeId);
		}

		public bool Abort()
		{
			return Native.WinUsb_AbortPipe(_Device.WinUsbHandle, _PipeInformation.PipeId);
		}

		/// <summary>
		/// Returns true without contacting the device.
		/// </summary>
		public bool Flush()
		{
			return true;
		}
	}
}
