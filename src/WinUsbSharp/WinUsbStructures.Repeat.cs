/*
 * Declares the USB pipe types and the 8-byte setup packet passed to control transfers, laid out
 * without padding to match the native structure.
 */
using System;
using System.Runtime.InteropServices;

namespace WinUsbSharp
{
    public enum UsbPipeType
    {
        UsbdPipeTypeControl = 0,
        UsbdPipeTypeIsochronous = 1,
        UsbdPipeTypeBulk = 2,
        UsbdPipeTypeInterrupt = 3,
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WinUsb_Setup_Packet
    {
        public byte RequestType;
        public byte Request;
        public UInt16 Value;
        public UInt16 Index;
        public UInt16 Length;
    }
}
