/*
 * Interop layouts for WinUSB calls, packed to 1 byte so they match USB wire formats: the setup
 * packet is 8 bytes and the device descriptor 18.
 */
using System;
using System.Runtime.InteropServices;

namespace WinUsbSharp
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WinUsb_Setup_Packet
    {
        /// <summary>
        /// GXFWDevice sets only RequestType, Request and Length, leaving Value and Index at 0.
        /// </summary>
        public byte RequestType;
        public byte Request;
        public UInt16 Value;
        public UInt16 Index;
        public UInt16 Length;

    }
    /// <summary>
    /// Members take implicit values 0 to 3 in this order.
    /// </summary>
    public enum UsbPipeType
    {
        UsbdPipeTypeControl = 0,
        UsbdPipeTypeIsochronous,
        UsbdPipeTypeBulk,
        UsbdPipeTypeInterrupt
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UsbDeviceDescriptor
    {
        internal readonly byte bLength;
        internal readonly byte bDescriptorType;
        internal readonly UInt16 bcdUSB;
        internal Byte bDeviceClass;
        internal Byte bDeviceSubClass;
        internal Byte bDeviceProtocol;
        internal Byte bMaxPacketSize;
        internal UInt16 idVendor;
        internal UInt16 idProduct;
        internal UInt16 bcdDevice;
        internal Byte iManufacturer;
        internal Byte iProduct;
        internal Byte iSerialNumber;
        internal Byte bNumConfigurations;

    }
}
