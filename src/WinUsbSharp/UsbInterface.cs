/*
 * Wraps one interface of an opened UsbDevice. The constructor reads the interface's description
 * string and asks WinUSB for each of its endpoints as a UsbPipe, and the pipes are exposed
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WinUsbSharp
{
    public class UsbInterface
    {
        UsbDevice _Device;
        Native.UsbInterfaceDescriptor _Descriptor;
        String _Description;

        public String Description
        {
            get { return _Description; }
        }
        public ReadOnlyCollection<UsbPipe> Pipes
        {
            get { return _Pipes.AsReadOnly(); }
        }

        List<UsbPipe> _Pipes = new List<UsbPipe>();
        protected UsbInterface()
        {
        }
        internal UsbInterface(UsbDevice device, Native.UsbInterfaceDescriptor descriptor)
        {
            _Descriptor = descriptor;
            _Device = device;
            _Description = _Device.ReadStringDescriptor(_Descriptor.iInterface);

            _Pipes.Clear();
            // Pipes are queried by index with the second argument fixed at 0. A failed query is
            // skipped, so Pipes can hold fewer than bNumEndpoints entries, and later indices shift
            // down.
            for (byte i = 0; i < _Descriptor.bNumEndpoints; i++)
            {
                Native.WinUsb_Pipe_Information info;
                if (Native.WinUsb_QueryPipe(_Device.WinUsbHandle, 0, i, out info))
                {
                    _Pipes.Add(new UsbPipe(_Device, info));
                }
            }
        }
    }
}
