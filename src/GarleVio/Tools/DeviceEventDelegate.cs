/*
 * Callback signature for device events, carrying only the device path.
 */
using System;

namespace GarleVio.Tools
{
    public delegate void DeviceEventDelegate(String devicePath);
    

}
