/*
 * Hidden native window that turns Windows device-change broadcasts into UsbDeviceMonitor add and
 * remove calls carrying the device path. It logs each WM_DEVICECHANGE with its window handle and
 * event code in hex.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WinUsbSharp
{
    class UsbDeviceMonitorWindow : System.Windows.Forms.NativeWindow
    {
        UsbDeviceMonitor _Monitor;
        public UsbDeviceMonitorWindow(UsbDeviceMonitor parent)
        {
            _Monitor = parent;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)Native.WindowMessages.WM_DEVICECHANGE)
            {
                Console.WriteLine("WND PROC : {0:x} {1:x}",m.HWnd,m.WParam);
                Native.DEV_BROADCAST_DEVICEINTERFACE intf;
                // The broadcast in LParam is marshalled only for arrival and completed removal;
                // other event codes are just logged.
                if (m.WParam == (IntPtr)Native.DBT.DBT_DEVICEARRIVAL)
                {
                    intf = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                    _Monitor.FireDeviceAdd(intf.DevicePath);
                }
                if (m.WParam == (IntPtr)Native.DBT.DBT_DEVICEREMOVECOMPLETE)
                {
                    intf = (Native.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(Native.DEV_BROADCAST_DEVICEINTERFACE));
                    _Monitor.FireDeviceRemove(intf.DevicePath);
                }

                
            }

            // Answers the end-session query with 1 and skips the base handler; every other message
            // reaches base.WndProc.
            if (m.Msg == (int)Native.WindowMessages.WM_QUERYENDSESSION)
                m.Result = new IntPtr(1);
            else
                base.WndProc(ref m);
        }
    }
}
