/*
 * Wraps one WinUSB device. Open(path) opens the device file and initialises WinUSB on it.
 * Open(handle) then reads the device descriptor, its strings, the configuration descriptor and the
 * interface settings, and sets a transfer timeout on pipe 0. The resulting handle is shared with
 * the interfaces and pipes built from it. ControlTransfer sends setup packets on that handle, and
 * Close frees it before closing the file handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Collections.ObjectModel;

namespace WinUsbSharp
{
	public class UsbDevice : IDisposable
	{
		#region Private Members
		private UsbDeviceDescriptor _DeviceDescriptor;
		private Native.UsbConfigurationDescriptor _ConfigurationDescriptor;
		private SafeFileHandle _FileHandle = null;
		private IntPtr _WinUsbHandle = IntPtr.Zero;
		private string _Manufacturer;
		private string _Product;
		private string _SerialNumber;
		private Guid _DeviceInterfaceGUID;
		private List<UsbInterface> _Interfaces = new List<UsbInterface>();
		private string _DevicePath = String.Empty;
		#endregion		
		#region Public Members
		public string FWRev { get { return _FWRev; } }
		public UsbDeviceDescriptor Descriptor { get { return this._DeviceDescriptor; } }
		public Guid DeviceInterfaceGUID { get { return this._DeviceInterfaceGUID; } }
		/// <summary>
		/// The stored path keeps its case; only the returned copy is lowercased.
		/// </summary>
		public string DevicePath { get { return this._DevicePath.ToLower(); } }
		public string Manufacturer { get { return this._Manufacturer; } }
		public string Product { get { return this._Product; } }
		public string SerialNumber { get { return this._SerialNumber; } }
		/// <summary>
		/// Returns a read-only view over the live list, so it reflects any later interface reads.
		/// </summary>
		public ReadOnlyCollection<UsbInterface> Interfaces { get { return this._Interfaces.AsReadOnly(); } }
		internal IntPtr WinUsbHandle { get { return this._WinUsbHandle; } }
		/// <summary>
		/// Replaced by string descriptor 6 when Open reads the strings, and a failed read leaves it
		/// empty.
		/// </summary>
		private string _FWRev = "??.??";
		#endregion
		#region Constructors
		public UsbDevice() { }

		public UsbDevice(string devicePath, Guid deviceInterfaceGUID)
		{
			this._DevicePath = devicePath;
			this._DeviceInterfaceGUID = deviceInterfaceGUID;
		}
		#endregion
		#region Private Methods
		private bool ReadDeviceDescriptor()
		{
			UInt32 LengthTransfered;
			// Each descriptor read uses a 1024-byte unmanaged buffer that is freed after the call,
			// whatever the call returned.
			IntPtr deviceDescriptorBuffer = Marshal.AllocHGlobal(1024);
			bool retVal = false;
			if (Native.WinUsb_GetDescriptor(_WinUsbHandle,
											Native.UsbDescriptorType.DESC_DEVICE,
											0,
											0,
											deviceDescriptorBuffer,
											1024,
											out LengthTransfered))
			{
				this._DeviceDescriptor = (UsbDeviceDescriptor)Marshal.PtrToStructure(deviceDescriptorBuffer, typeof(UsbDeviceDescriptor));
				retVal = true;
			}
			Marshal.FreeHGlobal(deviceDescriptorBuffer);
			return retVal;
		}

		private bool ReadConfigurationDescriptor()
		{
			UInt32 LengthTransfered;
			IntPtr configurationDescriptorBuffer = Marshal.AllocHGlobal(1024);
			bool retVal = false;
			if (Native.WinUsb_GetDescriptor(_WinUsbHandle,
											Native.UsbDescriptorType.DESC_CONFIGURATION,
											0,
											0,
											configurationDescriptorBuffer,
											1024,
											out LengthTransfered))
			{
				this._ConfigurationDescriptor = (Native.UsbConfigurationDescriptor)Marshal.PtrToStructure(configurationDescriptorBuffer, typeof(Native.UsbConfigurationDescriptor));
				retVal = true;
			}
			Marshal.FreeHGlobal(configurationDescriptorBuffer);
			return retVal;
		}

		private bool ReadInterfaces()
		{
			bool retVal = false;
			for (int lp = 0; lp < _ConfigurationDescriptor.bNumInterfaces; lp++)
			{
				this._Interfaces.Clear();
				Native.UsbInterfaceDescriptor i;
				if (Native.WinUsb_QueryInterfaceSettings(_WinUsbHandle, 0, out i))
				{
					_Interfaces.Add(new UsbInterface(this, i));
				}
			}
			return retVal;
		}

		internal string ReadStringDescriptor(byte index)
		{
			UInt32 LengthTransfered;
			IntPtr stringDescriptorBuffer = Marshal.AllocHGlobal(1024);
			// A failed read returns an empty string.
			string retVal = String.Empty;
			if (Native.WinUsb_GetDescriptor(_WinUsbHandle,
											Native.UsbDescriptorType.DESC_STRING,
											index,
											0,
											stringDescriptorBuffer,
											1024,
											out LengthTransfered))
			{
				// A string descriptor starts with its total byte length and a type byte, followed
				// by UTF-16 text, so a length of 10 yields 4 characters.
				byte Length = Marshal.ReadByte(stringDescriptorBuffer);
				retVal = Marshal.PtrToStringUni(stringDescriptorBuffer + 2, (Length - 2) / 2);
			}
			Marshal.FreeHGlobal(stringDescriptorBuffer);
			return retVal;
		}

		private void ReadStringDescriptors()
		{
			this._Manufacturer = ReadStringDescriptor(_DeviceDescriptor.iManufacturer);
			this._Product = ReadStringDescriptor(_DeviceDescriptor.iProduct);
			this._SerialNumber = ReadStringDescriptor(_DeviceDescriptor.iSerialNumber);
			this._FWRev = ReadStringDescriptor(6);
		}

		public bool Open()
		{
			return Open(this._DevicePath);
		}
		#endregion
		#region Public Methods
		public bool Open(IntPtr WinUSbHandle)
		{
			// The configuration descriptor supplies the interface count, so it is read before the
			// interfaces. The results of these reads do not change the return value.
			_WinUsbHandle = WinUSbHandle;
			ReadDeviceDescriptor();
			ReadStringDescriptors();
			ReadConfigurationDescriptor();
			ReadInterfaces();

			// The policy value is a 4-byte uint in milliseconds, applied to pipe id 0.
			uint Timeout = 30000; /// 30 Second timeout
			Native.WinUsb_SetPipePolicy_UInt(_WinUsbHandle, 0, Native.PipePolicyType.PipeTransferTimeout, 4, ref Timeout);

			return true;
		}


		public bool Open(string DevicePath)
		{
			this._DevicePath = DevicePath;
			// Read and write sharing lets other handles to the same device path stay open.
			this._FileHandle = Native.CreateFile(DevicePath ,
												   Native.EFileAccess.GenericRead | Native.EFileAccess.GenericWrite,
												   Native.EFileShare.Read | Native.EFileShare.Write,
												   IntPtr.Zero,
												   FileMode.Open,
												   Native.EFileAttributes.Overlapped,
												   IntPtr.Zero);
			if (Native.WinUsb_Initialize(_FileHandle, out _WinUsbHandle))
			{
				return Open(_WinUsbHandle);
			}
			else
			{
				// When initialisation fails, the file handle is closed and cleared, so Close has
				// nothing left to release.
				_FileHandle.Close();
				_FileHandle = null;
				return false;
			}
		}
		#endregion
		#region USB Methods
		public int ControlTransfer(WinUsb_Setup_Packet setupPacket, byte[] buffer)
		{
			UInt32 LengthTransfered;
			if (Native.WinUsb_ControlTransfer(_WinUsbHandle,
											  setupPacket,
											  buffer,
											 (uint)buffer.Length,
											  out LengthTransfered,
											  IntPtr.Zero))
			{
				return (int)LengthTransfered;
			}
			else
			{
				// -1 signals failure; otherwise the method returns the number of bytes actually
				// transferred.
				return -1;
			}


		}
		#endregion
		#region Dispose And Close
		public void Close()
		{
			if (this._WinUsbHandle != IntPtr.Zero)
			{
				// The WinUSB handle is released before the file handle it was created from.
				Native.WinUsb_Free(this._WinUsbHandle);
				this._WinUsbHandle = IntPtr.Zero;
			}
			if (this._FileHandle != null)
			{
				if (!_FileHandle.IsClosed)
					this._FileHandle.Close();
				this._FileHandle = null;
			}
		}

		/// <summary>
		/// Dispose does only what Close does, and calling either twice is harmless because both
		/// handles are cleared.
		/// </summary>
		public void Dispose()
		{
			this.Close();
		}
		#endregion
	}
}
