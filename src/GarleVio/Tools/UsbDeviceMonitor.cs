/*
 * Watches one device interface class for attach and detach on its own thread and reports device
 * paths through events. Start launches the thread, which creates a hidden message window, raises
 * an add for each device already present, registers that window for device-interface notifications
 * and then pumps messages once a second. The window's WndProc calls FireDeviceAdd and
 * FireDeviceRemove. _Devices holds the paths reported so far, so removes are raised only for known
 * paths and a suspend can later re-raise them. Stop ends the loop and releases the registration
 * and the window.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GarleVio.Tools
{
    public class UsbDeviceMonitor
    {
        UsbDeviceMonitorWindow _MonitorWindow;
        Guid _GuidToMonitor;
        IntPtr _hDevNotification;
        Thread _MonitorThread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the monitor loop, hence
        /// volatile.
        /// </summary>
        volatile bool _Running;

        /// <summary>
        /// Paths announced through FireDeviceAdd. Both the initial enumeration and WndProc run on
        /// the monitor thread, so that is where this list is changed.
        /// </summary>
        List<string> _Devices = new List<string>();
        bool _Suspended = false;

        #region Properties

        private static object MutexLock = new object();
        private bool _IgnoreMutex = false;

        public bool IgnoreMutex
        {
            get { return _IgnoreMutex; }
            set { _IgnoreMutex = value; }
        }
        #endregion

        #region Events

        public event DeviceEventDelegate OnDeviceAdd;
        public event DeviceEventDelegate OnDeviceRemove;

        /// <summary>
        /// A path is recorded only when an add handler is attached. While suspended, the path is
        /// recorded but the event is held back until RestoreAll. A path reported twice is stored
        /// twice.
        /// </summary>
        internal void FireDeviceAdd(string DevicePath)
        {
            DeviceEventDelegate evh = OnDeviceAdd;
            if (evh != null)
            {
                if (!_Suspended)
                {
                    _Devices.Add(DevicePath);
                    evh(DevicePath);
                }
                else
                {
                    _Devices.Add(DevicePath);              
                }

            }
        }

        /// <summary>
        /// Raises a remove for every tracked path without dropping it from _Devices, so RestoreAll
        /// can announce the same paths again.
        /// </summary>
        private void SuspendAll()
        {
            foreach (string path in _Devices)
            {
                DeviceEventDelegate evh = OnDeviceRemove;
                if (evh != null) { evh(path); }
            }
        }

        private void RestoreAll()
        {
            foreach (string path in _Devices)
            {
                DeviceEventDelegate evh = OnDeviceAdd;
                if (evh != null) { evh(path); }
            }
        }


        /// <summary>
        /// Matches the path ignoring case and raises the event with the stored spelling. Only the
        /// first match is removed, and the break is required because removing from _Devices would
        /// break the foreach enumerator. A path that was never announced produces no event.
        /// </summary>
        internal void FireDeviceRemove(string DevicePath)
        {
            DeviceEventDelegate evh = OnDeviceRemove;
            Console.WriteLine("R:{0}", DevicePath);
            foreach (string path in _Devices)
            {
                if (path.ToLower() == DevicePath.ToLower())
                {
                    if (evh != null) evh(path);
                    _Devices.Remove(path);
                    break;
                }
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// The window is created on the calling thread, which is the monitor thread. Its messages
        /// therefore arrive there and are handled by the DoEvents calls in the loop.
        /// </summary>
        private void CreateMonitorWindow()
        {
            _MonitorWindow = new UsbDeviceMonitorWindow(this);
            CreateParams cParms = new CreateParams();
            cParms.Caption = "";
            _MonitorWindow.CreateHandle(cParms);
        }

        #endregion

        #region Constructor / Public Methods

        public UsbDeviceMonitor(Guid deviceInterfaceClass)
        {
            _GuidToMonitor = deviceInterfaceClass;
        }

        /// <summary>
        /// The window must exist before RegisterDeviceNotification because its handle is the
        /// notification target. Devices already present are announced before the registration is
        /// made.
        /// </summary>
        void MonitorThreadFunc()
        {
            CreateMonitorWindow();

            Native.NotificationFilter filter = new Native.NotificationFilter();
            filter.dbcc_size = (uint)Marshal.SizeOf(typeof(Native.NotificationFilter));
            filter.dbcc_classguid = _GuidToMonitor;
            filter.dbcc_devicetype = Native.DBT_DEVTYP_DEVICEINTERFACE;

            foreach(string p in ListDevices(_GuidToMonitor))
            {
                FireDeviceAdd(p);
            }

            _hDevNotification = Native.RegisterDeviceNotification(_MonitorWindow.Handle,
                                                                  ref filter,
                                                                  0);

            // Messages are processed only inside DoEvents, so a device change is seen up to about
            // one second late.
            while (_Running)
            {
                Application.DoEvents();
                Thread.Sleep(1000);
                CheckForMutex();
            }
        }

        private bool MutexFound()
        {
            return false;
        }

        /// <summary>
        /// When MutexFound reports true, every tracked device is announced as removed and new
        /// arrivals are only recorded. Once it reports false or Stop is called, the flag is cleared
        /// and, if the monitor is still running, all tracked paths are announced again.
        /// </summary>
        private void CheckForMutex()
        {
            if (_IgnoreMutex) return;

            if (MutexFound())
            {
                Console.WriteLine("Release All Devices");
                this.SuspendAll();
                _Suspended = true;


                while(_Running && MutexFound())
                {
                    Application.DoEvents();
                    Thread.Sleep(500);
                }

                _Suspended = false;

                if (_Running) RestoreAll();
                Console.WriteLine("All systems go again!");
            }
        }

        /// <summary>
        /// Returns an empty list when SetupDiGetClassDevs fails. Otherwise it walks interface
        /// indexes from 0 until SetupDiEnumDeviceInterfaces returns false, which marks the end of
        /// the list.
        /// </summary>
        public static List<string> ListDevices(Guid guidToScan)
        {
            List<string> devices = new List<string>();

            bool bRet;

            IntPtr deviceInfoSet = Native.SetupDiGetClassDevs(ref guidToScan, 
                                                              IntPtr.Zero, 
                                                              IntPtr.Zero,
                                                              Native.DigcFlags.DIGCF_PRESENT | Native.DigcFlags.DIGCF_DEVICEINTERFACE);
            if(deviceInfoSet.ToInt64() != Native.INVALID_HANDLE_VALUE)
            {
                UInt32 Index = 0; 
            
                do
                {
                    Native.SP_DEVICE_INTERFACE_DATA deviceInfo = new Native.SP_DEVICE_INTERFACE_DATA();
                    deviceInfo.cbSize = Marshal.SizeOf(deviceInfo);

                    bRet = Native.SetupDiEnumDeviceInterfaces(deviceInfoSet,
                                                              IntPtr.Zero,
                                                              ref guidToScan,
                                                              Index,
                                                              ref deviceInfo);
                    if(bRet)
                    {
                        // get device interface details
                        Native.SP_DEVICE_INTERFACE_DETAIL_DATA functionClassDeviceData = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();
                        
                        // cbSize must be the size Windows expects for the fixed header of
                        // SP_DEVICE_INTERFACE_DETAIL_DATA, not the marshalled size. That is 4 plus
                        // one character on 32-bit, for example 6 with 2-byte characters, and 8 on
                        // 64-bit because of alignment.
                        if(IntPtr.Size == 4)
                            functionClassDeviceData.cbSize = 4 + Marshal.SystemDefaultCharSize;
                        else
                            functionClassDeviceData.cbSize = 8;

                        // The marshalled structure's size is passed as the buffer size. On failure
                        // the Win32 error is logged and that interface is skipped.
                        if (Native.SetupDiGetDeviceInterfaceDetail(
                           deviceInfoSet,
                           ref deviceInfo,
                           ref functionClassDeviceData,
                           (UInt32)Marshal.SizeOf(functionClassDeviceData),
                           IntPtr.Zero, IntPtr.Zero))
                        {
                            devices.Add(functionClassDeviceData.DevicePath);
                        }
                        else
                        {
                            Console.WriteLine("Bah {0:x}",Marshal.GetLastWin32Error());
                        }
                    }
                    Index++;

                }while (bRet);
            
                // The info set is destroyed only on the valid-handle path, after the loop.
                Native.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return devices;            
        }

        public void Start()
        {
            _MonitorThread = new Thread(new ThreadStart(this.MonitorThreadFunc));            
            // _Running is set before the thread starts so that its loop doesn't see false and exit
            // at once.
            _Running = true;
            _MonitorThread.Start();
        }

        public void Stop()
        {
            if (_Running)
            {
                _Running = false;
                // The loop sleeps up to 1000 ms between checks, so the one-second Join can time
                // out; the thread is then aborted before the notification and window handle are
                // released.
                if (!_MonitorThread.Join(1000))
                {
                    _MonitorThread.Abort();
                }
                Native.UnregisterDeviceNotification(_hDevNotification);
                _MonitorWindow.ReleaseHandle();
            }
        }

        #endregion
    }
}
