/*
 * A native message window that turns Windows device-change notifications into calls on its owning
 * monitor. A device arrival raises FireDeviceAdd and a completed removal raises FireDeviceRemove,
 * each with the device path read from the broadcast structure.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarleVio.Tools
{
    internal class UsbDeviceMonitorWindow : NativeWindow
    {
        private const int WM_NCCREATE = 0x81;

        private UsbDeviceMonitor _Parent;

        public UsbDeviceMonitorWindow(UsbDeviceMonitor parent)
        {
            this._Parent = parent;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_DEVICECHANGE)
            {
                Native.DEV_BROADCAST_DEVICEINTERFACE DevInterface;
                // WParam carries the event type, and LParam points to the broadcast data, which is
                // read here as a device-interface broadcast.
                if (m.WParam == (IntPtr)Native.DBT_DEVICEARRIVAL)
                {
                    //Interface added
                    DevInterface = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                    _Parent.FireDeviceAdd(DevInterface.DevicePath);
                }

                if (m.WParam == (IntPtr)Native.DBT_DEVICEREMOVECOMPLETE)
                {
                    //interface removed
                    DevInterface = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                    _Parent.FireDeviceRemove(DevInterface.DevicePath);
                }
            }
            // Returning 1 for WM_NCCREATE lets window creation continue, and the early return
            // keeps the base procedure from handling that message.
            if (m.Msg == WM_NCCREATE)
            {
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
