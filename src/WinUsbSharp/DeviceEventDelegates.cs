/*
 * Callback signatures for device events, one taking a UsbDevice and one a path.
 */
using System;

namespace WinUsbSharp
{
    public delegate void DeviceEventDelegate(UsbDevice device);
    public delegate void StringDeviceEventDelegate(String path);
    
}
