/*
 * Represents one interface of an opened UsbDevice. On construction it reads the interface
 * description through the device and queries each endpoint with WinUSB on alternate setting 0. It
 * keeps a UsbPipe for every query that succeeds, so the device must already hold a valid WinUSB
 * handle.
 */
using System.Collections.Generic;

namespace WinUsbSharp
{
    public class UsbInterface
    {
        private UsbDevice _Device;
        private Native.UsbInterfaceDescriptor _Descriptor;
        private string _Description;
        private List<UsbPipe> _Pipes = new List<UsbPipe>();

        public string Description { get { return _Description; } }

        public System.Collections.ObjectModel.ReadOnlyCollection<UsbPipe> Pipes { get { return _Pipes.AsReadOnly(); } }

        protected UsbInterface()
        { }

        internal UsbInterface(UsbDevice device, Native.UsbInterfaceDescriptor descriptor)
        {
            _Descriptor = descriptor;
            _Device = device;
            _Description = _Device.ReadStringDescriptor(_Descriptor.iInterface);
            _Pipes.Clear();

            // Failed pipe queries are skipped, so Pipes can hold fewer entries than bNumEndpoints.
            for (byte i = 0; i < _Descriptor.bNumEndpoints; i++)
            {
                Native.WinUsb_Pipe_Information pinfo;
                if (Native.WinUsb_QueryPipe(_Device.WinUsbHandle, 0, i, out pinfo))
                {
                    _Pipes.Add(new UsbPipe(_Device, pinfo));
                }
            }
        }
    }
}
