/*
 * Wraps a WinUSB device. Open(string) opens a file handle to the device path and initializes
 * WinUSB. Open(IntPtr) then reads the device descriptor, its string descriptors, the configuration
 * descriptor and the interfaces, and sets a transfer timeout on pipe 0. UsbInterface shares the
 * WinUSB handle kept here to query pipes. Close frees that handle before closing the file handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WinUsbSharp
{
    /// <summary>
    /// Mirrors the 18-byte standard USB device descriptor. Pack = 1 keeps the fields unpadded, so
    /// Marshal.PtrToStructure maps them byte for byte from the native buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UsbDeviceDescriptor
    {
        internal readonly byte bLength;
        internal readonly byte bDescriptorType;
        internal readonly UInt16 bcdUSB;
        internal byte bDeviceClass;
        internal byte bDeviceSubClass;
        internal byte bDeviceProtocol;
        internal byte bMaxPacketSize;
        internal UInt16 idVendor;
        internal UInt16 idProduct;
        internal UInt16 bcdDevice;
        internal byte iManufacturer;
        internal byte iProduct;
        internal byte iSerialNumber;
        internal byte bNumConfigurations;
    }

    public class UsbDevice : IDisposable
    {
        private UsbDeviceDescriptor _DeviceDescriptor;
        private Native.UsbConfigurationDescriptor _ConfigurationDescriptor;
        private string _Manufacturer;
        private string _Product;
        private string _SerialNumber;
        /// <summary>
        /// Keeps this placeholder until ReadStringDescriptors overwrites it during Open.
        /// </summary>
        private string _FWRev = "??.??";
        private Guid _DeviceInterfaceGUID;
        /// <summary>
        /// This handle and the WinUSB handle below stay null or zero until Open succeeds, and Close
        /// resets both.
        /// </summary>
        private SafeFileHandle _FileHandle = null;
        private IntPtr _WinUsbHandle = IntPtr.Zero;
        private List<UsbInterface> _Interfaces = new List<UsbInterface>();
        private string _DevicePath = string.Empty;

        public string FWRev { get { return _FWRev; } }
        public UsbDeviceDescriptor Descriptor { get { return _DeviceDescriptor; } }
        public Guid DeviceInterfaceGUID { get { return _DeviceInterfaceGUID; } }
        /// <summary>
        /// Lowercased on each read, while the stored path keeps the case it was given.
        /// </summary>
        public string DevicePath { get { return _DevicePath.ToLower(); } }
        public string Manufacturer { get { return _Manufacturer; } }
        public string Product { get { return _Product; } }
        public string SerialNumber { get { return _SerialNumber; } }
        public System.Collections.ObjectModel.ReadOnlyCollection<UsbInterface> Interfaces { get { return _Interfaces.AsReadOnly(); } }

        /// <summary>
        /// UsbInterface reads this handle when it queries pipes.
        /// </summary>
        internal IntPtr WinUsbHandle { get { return _WinUsbHandle; } }

        /// <summary>
        /// Leaves the path empty, so this instance needs Open(string) or Open(IntPtr) to be usable.
        /// </summary>
        public UsbDevice()
        {

        }

        public UsbDevice(string devicePath, Guid deviceInterfaceGUID)
        {
            _DevicePath = devicePath;
            _DeviceInterfaceGUID = deviceInterfaceGUID;
        }

        /// <summary>
        /// Requests the device descriptor into a 1024-byte unmanaged buffer and copies it into
        /// _DeviceDescriptor. On failure it returns false and leaves the field unchanged, and the
        /// buffer is freed in both cases.
        /// </summary>
        private bool ReadDeviceDescriptor()
        {
            UInt32 lengthTransferred;
            IntPtr configurationDescriptorBuffer = Marshal.AllocHGlobal(1024);
            bool b = false;
            if (Native.WinUsb_GetDescriptor(_WinUsbHandle, Native.UsbDescriptorType.DESC_DEVICE, 0, 0, configurationDescriptorBuffer, 1024, out lengthTransferred))
            {
                _DeviceDescriptor = (UsbDeviceDescriptor)Marshal.PtrToStructure(configurationDescriptorBuffer, typeof(UsbDeviceDescriptor));
                b = true;
            }
            Marshal.FreeHGlobal(configurationDescriptorBuffer);
            return b;
        }

        /// <summary>
        /// Follows the same pattern for the configuration descriptor, copying only the fixed header
        /// struct, whose bNumInterfaces sets the loop count in ReadInterfaces.
        /// </summary>
        private bool ReadConfigurationDescriptor()
        {
            UInt32 lengthTransferred;
            IntPtr configurationDescriptorBuffer = Marshal.AllocHGlobal(1024);
            bool b = false;
            if (Native.WinUsb_GetDescriptor(_WinUsbHandle, Native.UsbDescriptorType.DESC_CONFIGURATION, 0, 0, configurationDescriptorBuffer, 1024, out lengthTransferred))
            {
                _ConfigurationDescriptor = (Native.UsbConfigurationDescriptor)Marshal.PtrToStructure(configurationDescriptorBuffer, typeof(Native.UsbConfigurationDescriptor));
                b = true;
            }
            Marshal.FreeHGlobal(configurationDescriptorBuffer);
            return b;
        }

        /// <summary>
        /// Queries interface settings once per interface counted in the configuration descriptor.
        /// Each successful result is wrapped in a UsbInterface, which in turn reads its own string
        /// and pipes.
        /// </summary>
        private bool ReadInterfaces()
        {
            IntPtr interfaceDescriptorBuffer = Marshal.AllocHGlobal(1024);
            bool b = false;
            for (int i = 0; i < _ConfigurationDescriptor.bNumInterfaces; i++)
            {
                _Interfaces.Clear();
                Native.UsbInterfaceDescriptor descriptor;
                if (Native.WinUsb_QueryInterfaceSettings(_WinUsbHandle, 0, out descriptor))
                {
                    _Interfaces.Add(new UsbInterface(this, descriptor));
                }
            }
            Marshal.FreeHGlobal(interfaceDescriptorBuffer);
            return b;
        }

        /// <summary>
        /// The first byte of a string descriptor is its total length in bytes, and the UTF-16 text
        /// starts after the 2-byte header, so the character count is (length - 2) / 2. For example,
        /// a length of 12 gives 5 characters. A failed request returns an empty string.
        /// </summary>
        internal string ReadStringDescriptor(byte index)
        {
            UInt32 lengthTransferred;
            IntPtr stringDescriptorBuffer = Marshal.AllocHGlobal(1024);
            string s = string.Empty;
            if (Native.WinUsb_GetDescriptor(_WinUsbHandle, Native.UsbDescriptorType.DESC_STRING, index, 0, stringDescriptorBuffer, 1024, out lengthTransferred))
            {
                byte length = Marshal.ReadByte((IntPtr)stringDescriptorBuffer);
                s = Marshal.PtrToStringUni(IntPtr.Add(stringDescriptorBuffer, 2), (length - 2) / 2);
            }
            Marshal.FreeHGlobal(stringDescriptorBuffer);
            return s;
        }

        /// <summary>
        /// Takes its string indices from _DeviceDescriptor, so ReadDeviceDescriptor must run first.
        /// The firmware revision comes from a fixed index instead of one named in the descriptor.
        /// </summary>
        private void ReadStringDescriptors()
        {
            _Manufacturer = ReadStringDescriptor(_DeviceDescriptor.iManufacturer);
            _Product = ReadStringDescriptor(_DeviceDescriptor.iProduct);
            _SerialNumber = ReadStringDescriptor(_DeviceDescriptor.iSerialNumber);
            _FWRev = ReadStringDescriptor(6);
        }

        /// <summary>
        /// Reopens with the path given at construction or by an earlier Open(string).
        /// </summary>
        public bool Open()
        {
            return Open(this._DevicePath);
        }

        /// <summary>
        /// Expects an initialized WinUSB handle and reads in dependency order: the device
        /// descriptor before its strings, and the configuration before the interfaces.
        /// </summary>
        public bool Open(IntPtr WinUSbHandle)
        {
            _WinUsbHandle = WinUSbHandle;

            ReadDeviceDescriptor();
            ReadStringDescriptors();
            ReadConfigurationDescriptor();
            ReadInterfaces();

            // WinUSB pipe timeouts are in milliseconds, so this sets 30 seconds on pipe 0, the
            // default control pipe.
            uint timeout = 30000;

            bool b = Native.WinUsb_SetPipePolicy_UInt(_WinUsbHandle, 0, Native.PipePolicyType.PipeTransferTimeout, sizeof(uint), ref timeout);

            return true;
        }

        /// <summary>
        /// WinUSB requires a handle opened for overlapped I/O, so the path is opened that way for
        /// read and write with shared access. The resulting WinUSB handle is then passed to
        /// Open(IntPtr).
        /// </summary>
        public bool Open(string DevicePath)
        {
            _DevicePath = DevicePath;

            // Open a handle to the device
            _FileHandle = Native.CreateFile(DevicePath, Native.EFileAccess.GenericRead | Native.EFileAccess.GenericWrite,
                                            Native.EFileShare.Read | Native.EFileShare.Write,
                                            IntPtr.Zero, FileMode.Open, Native.EFileAttributes.Overlapped, IntPtr.Zero);

            // Initialize WinUSB
            if (Native.WinUsb_Initialize(_FileHandle, out _WinUsbHandle))
            {
                return Open(_WinUsbHandle);
            }
            else
            {
                // Close the handle if we couldn't initialize WinUSB
                _FileHandle.Close();
                // Nulling the field lets Close skip the handle that was already released here.
                _FileHandle = null;
                return false;
            }
        }

        /// <summary>
        /// Sends a control request with buffer as its data stage and buffer.Length as its size, so
        /// buffer must not be null. It returns the number of bytes transferred, or -1 if the call
        /// fails.
        /// </summary>
        public int ControlTransfer(WinUsb_Setup_Packet setupPacket, byte[] buffer)
        {
            uint lengthTransferred;

            if (Native.WinUsb_ControlTransfer(_WinUsbHandle, setupPacket, buffer, (uint)buffer.Length, out lengthTransferred, IntPtr.Zero))
            {
                return (int)lengthTransferred;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// The WinUSB handle is freed before the file handle it was made from is closed. Both
        /// fields are reset, so a second call to Close does nothing.
        /// </summary>
        public void Close()
        {
            // Free the WinUSB handle, then close the file, if they were opened
            if (_WinUsbHandle != IntPtr.Zero)
            {
                Native.WinUsb_Free(_WinUsbHandle);
                _WinUsbHandle = IntPtr.Zero;
            }
            if (_FileHandle != null)
            {
                if (!_FileHandle.IsClosed)
                    _FileHandle.Close();
                _FileHandle = null;
            }
        }

        /// <summary>
        /// Only calls Close, so a disposed device can be opened again.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
