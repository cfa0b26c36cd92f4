/*
 * Callback signature for device events, receiving the affected device path.
 */
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace GarleVio.Tools
{
    public delegate void DeviceEventDelegate(string devicePath);
}
