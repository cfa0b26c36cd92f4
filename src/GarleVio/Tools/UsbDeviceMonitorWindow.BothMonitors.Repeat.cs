/*
 * A hidden native window that receives WM_DEVICECHANGE and forwards arrivals and completed
 * removals, by device path, to the monitor it was built for. One constructor takes this
 * namespace's UsbDeviceMonitor and the other takes WinUsbSharp.UsbDeviceMonitor, and only the
 * field matching the constructor used is set.
 */
using System;

using System.Windows.Forms;

using System.Runtime.InteropServices;

namespace GarleVio.Tools
{
    #region Support Classes

    internal class UsbDeviceMonitorWindow : NativeWindow
    {
        UsbDeviceMonitor _Monitor;
        WinUsbSharp.UsbDeviceMonitor _mon;

        public UsbDeviceMonitorWindow(UsbDeviceMonitor mon)
        {
            _Monitor = mon;
        }

        public UsbDeviceMonitorWindow(WinUsbSharp.UsbDeviceMonitor mon)
        {
            _mon = mon;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_DEVICECHANGE)
            {
                Console.WriteLine("Device Changed! {0}", m.WParam);

                Native.DEV_BROADCAST_DEVICEINTERFACE info;

                // Only arrival and remove-complete are handled. For these, LParam points to a
                // DEV_BROADCAST_DEVICEINTERFACE whose dbcc_name holds the interface path, the
                // notification type UsbDeviceMonitor registers for. Other codes just pass on to
                // base.WndProc.
                switch ((Native.DeviceChangeEvent)m.WParam.ToInt32())
                {
                    case Native.DeviceChangeEvent.DBT_DEVICEARRIVAL:
                        info = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                        if (_Monitor != null) _Monitor.FireDeviceAdd(info.dbcc_name);
                        if (_mon != null) _mon.FireStringDeviceAdd(info.dbcc_name);
                        break;
                    case Native.DeviceChangeEvent.DBT_DEVICEREMOVECOMPLETE:
                        info = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                        if (_Monitor != null) _Monitor.FireDeviceRemove(info.dbcc_name);
                        if (_mon != null) _mon.FireStringDeviceRemove(info.dbcc_name);
                        break;
                }
            }

            base.WndProc(ref m);
        }
    }
    #endregion
}
