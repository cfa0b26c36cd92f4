/*
 * Watches for devices of one interface class on a background thread and raises events as they
 * arrive and leave. Start launches the thread, which creates a hidden window, reports devices
 * already present, registers the window for device-interface notifications and pumps messages once
 * a second. FireDeviceAdd and FireDeviceRemove open or close devices, keep the tracked list and
 * raise the events. Each pass also checks a global named mutex: while it exists, tracked devices
 * are reported removed and closed, then reopened once it is gone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;

namespace WinUsbSharp
{
    public class UsbDeviceMonitor
    {
        #region Events and Delegates

        private UsbDeviceMonitorWindow _MonitorWindow;
        private Guid _GuidToMonitor;
        private IntPtr _hDevNotification;

        public bool IgnoreMutex { get => _IgnoreMutex; set => _IgnoreMutex = value; }

        public event DeviceEventDelegate OnDeviceAdd;
        public event StringDeviceEventDelegate OnStringDeviceAdd;
        public event DeviceEventDelegate OnDeviceRemove;
        public event StringDeviceEventDelegate OnStringDeviceRemove;


        /// <summary>
        /// Does nothing unless an add handler is subscribed. Normally the device is opened: on
        /// success it is tracked and OnDeviceAdd fires; on failure it is not tracked and only
        /// OnStringDeviceAdd receives the path. While suspended the device is tracked unopened, so
        /// RestoreAll opens and reports it later.
        /// </summary>
        internal void FireDeviceAdd(string DevicePath)
        {
            // Copied to a local before the null check so an unsubscribe on another thread cannot
            // null it between check and call.
            DeviceEventDelegate lDeviceAdd = OnDeviceAdd;
            if (lDeviceAdd != null || OnStringDeviceAdd != null)
            {
                UsbDevice lNewDevice = new UsbDevice(DevicePath, _GuidToMonitor);
                if (!_Suspended)
                {
                    if (lNewDevice.Open())
                    {
                        _Devices.Add(lNewDevice);
                        if (lDeviceAdd != null) lDeviceAdd(lNewDevice);
                    } else
                    {
                        StringDeviceEventDelegate lStringDeviceAdd = OnStringDeviceAdd;
                        if (lStringDeviceAdd != null) lStringDeviceAdd(DevicePath);
                    }
                } else
                {
                    _Devices.Add(lNewDevice);
                }
            }
        }

        /// <summary>
        /// Each device is closed but kept in the list so RestoreAll can reopen it.
        /// </summary>
        void SuspendAll()
        {
            foreach (var item in _Devices)
            {
                DeviceEventDelegate lDeviceRemove = OnDeviceRemove;
                if (lDeviceRemove != null)
                {
                    lDeviceRemove(item);
                }
                item.Close();
            }
        }
        /// <summary>
        /// Reopens only when an OnDeviceAdd handler exists; a device that fails to open stays in
        /// the list, closed and unreported.
        /// </summary>
        void RestoreAll()
        {
            foreach (var item in _Devices)
            {
                DeviceEventDelegate lDeviceAdd = OnDeviceAdd;
                if (lDeviceAdd != null)
                {
                    if (item.Open()) lDeviceAdd(item);
                }
            }
        }
        /// <summary>
        /// Paths are compared case-insensitively via ToLower on both sides, and
        /// OnStringDeviceRemove fires whether or not a tracked device matched.
        /// </summary>
        internal void FireDeviceRemove(string DevicePath)
        {
            DeviceEventDelegate lDeviceRemove = OnDeviceRemove;
            Console.WriteLine("R:{0}", DevicePath);
            foreach (var item in _Devices)
            {
                Console.WriteLine("D:{0}", item.DevicePath);
                if (item.DevicePath.ToLower() == DevicePath.ToLower())
                {
                    if (lDeviceRemove != null) lDeviceRemove(item);
                    // Removing inside the foreach works only because break follows at once;
                    // continuing the loop after Remove would throw InvalidOperationException.
                    _Devices.Remove(item);
                    item.Close();
                    break;
                }
            }
            StringDeviceEventDelegate lStringDeviceRemove = OnStringDeviceRemove;
            if (lStringDeviceRemove != null)
            {
                lStringDeviceRemove(DevicePath);
            }
        }

        List<UsbDevice> _Devices = new List<UsbDevice>();

        #endregion

        #region Construction, Destruction: UsbDeviceMonitor(Guid deviceInterfaceClass)
        /// <summary>
        /// Constructor, initializes the object.
        /// </summary>
        /// <param name="deviceInterfaceClass">Device interface class to monitor</param>
        /// <returns>-</returns>
        public UsbDeviceMonitor(Guid deviceInterfaceClass)
        {
            _GuidToMonitor = deviceInterfaceClass;
        }
        #endregion
        void CreateMonitorWindow()
        {
            _MonitorWindow = new UsbDeviceMonitorWindow(this);
            var cp = new CreateParams();
            cp.Caption = "";
            _MonitorWindow.CreateHandle(cp);
        }
        /// <summary>
        /// The window is created on this thread so the DoEvents calls in this loop pump its
        /// messages. Present devices are reported before registration, and the loop runs until Stop
        /// clears _Running.
        /// </summary>
        void MonitorThreadFunc()
        {
            CreateMonitorWindow();
            //
            // register for notficiations
            // 
            Native.NotificationFilter lFilter = new Native.NotificationFilter();
            lFilter.dbcc_size = (uint)Marshal.SizeOf(typeof(Native.NotificationFilter));
            lFilter.dbcc_classguid = _GuidToMonitor;
            lFilter.dbcc_devicetype = Native.DBT_DEVTYP_DEVICEINTERFACE;


            foreach (var item in ListDevices(_GuidToMonitor))
            {
                FireDeviceAdd(item);
            }

            // Flag 0 directs notifications to the window handle passed in.
            _hDevNotification = Native.RegisterDeviceNotification(_MonitorWindow.Handle, ref lFilter, 0);
            while (_Running)
            {
                Application.DoEvents();
                Thread.Sleep(1000);
                CheckForMutex();
            }
        }
        static object MutexLock = new object();
        /// <summary>
        /// OpenExisting throws when no mutex of that name exists, which maps to false. The handle
        /// is closed at once, so the check never holds the mutex, and the static lock serializes
        /// the check across all monitors in the process.
        /// </summary>
        bool MutexFound()
        {
            Mutex m;
            lock (MutexLock)
            {
                try
                {
                    m = Mutex.OpenExisting("Global\\WinUsbSharpReleaseAllDevices",MutexRights.ReadPermissions);
                }
                catch (Exception)
                {
                    m = null;
                }
                if (m == null) return false;
                m.Close();
            }
            return true;
        }
        bool _Suspended = false;
        bool _IgnoreMutex = false;
        /// <summary>
        /// Blocks the monitor thread while the mutex exists, polling every 500 ms; arrivals in that
        /// time are tracked unopened because _Suspended is set. Stop ends the wait, and RestoreAll
        /// is skipped when stopping.
        /// </summary>
        void CheckForMutex()
        {
            if (_IgnoreMutex) return;
            if (MutexFound())
            {
                Console.WriteLine("Release All Devices");
                SuspendAll();
                _Suspended = true;
                while (_Running && MutexFound())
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
        /// Walks interfaces by increasing index until SetupDiEnumDeviceInterfaces returns false,
        /// collecting each device path; a failed detail call is logged with its Win32 error and
        /// skipped. An invalid info-set handle gives an empty list.
        /// </summary>
        List<string> ListDevices(Guid guidToScan)
        {
            List<string> lRet = new List<string>();
            bool lDevicesLeft;
            IntPtr lDeviceInfoSet = Native.SetupDiGetClassDevs
                    (
                    ref guidToScan,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    Native.DigcFlags.DIGCF_DEVICEINTERFACE |
                    Native.DigcFlags.DIGCF_PRESENT);

            if (lDeviceInfoSet != (IntPtr)Native.INVALID_HANDLE_VALUE)
            {
                uint lIndex = 0;

                do
                {
                    Native.SP_DEVICE_INTERFACE_DATA lInterface = new Native.SP_DEVICE_INTERFACE_DATA();
                    lInterface.cbSize = Marshal.SizeOf(lInterface);
                    lDevicesLeft = Native.SetupDiEnumDeviceInterfaces
                        (
                        lDeviceInfoSet,
                        IntPtr.Zero,
                        ref guidToScan,
                        lIndex,
                        ref lInterface
                        );
                    if (lDevicesLeft == true)
                    {
                        // SetupAPI expects cbSize to be the native size of the structure's fixed
                        // part, 6 bytes in a 32-bit process and 8 in a 64-bit one, not the
                        // marshalled buffer size passed in the call.
                        Native.SP_DEVICE_INTERFACE_DETAIL_DATA lDetail = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();
                        // use old code fro Interop
                        if (IntPtr.Size == 4)
                            lDetail.cbSize = 6;
                        else
                            lDetail.cbSize = 8;

                        if (Native.SetupDiGetDeviceInterfaceDetail
                            (
                            lDeviceInfoSet,
                            ref lInterface,
                            ref lDetail,
                            (uint)Marshal.SizeOf(lDetail),
                            IntPtr.Zero,
                            IntPtr.Zero)) {
                            lRet.Add(lDetail.DevicePath);
                        } else
                        {
                            Console.WriteLine("Bah {0:x}",Marshal.GetLastWin32Error());
                        }
                    }
                    lIndex++;
                } while (lDevicesLeft);

                Native.SetupDiDestroyDeviceInfoList(lDeviceInfoSet);
            }
            return lRet;
        }
        Thread _MonitorThread;
        #region Public interface
        /// <summary>
        /// _Running is set before the thread starts so the loop does not exit on its first check.
        /// </summary>
        public void Start()
        {
            _MonitorThread = new Thread(MonitorThreadFunc);
            _Running = true;
            _MonitorThread.Start();
        }
        /// <summary>
        /// Does nothing unless running. Each pass can sleep up to a second, so Join(1000) may time
        /// out and the thread is then aborted; the notification and window handle are released
        /// afterwards on the calling thread.
        /// </summary>
        public void Stop()
        {
            if (_Running)
            {
                _Running = false;
                if (!_MonitorThread.Join(1000))
                {
                    _MonitorThread.Abort();
                }
                Native.UnregisterDeviceNotification(_hDevNotification);
                _MonitorWindow.ReleaseHandle();
            }
        }
        #endregion

        /// <summary>
        /// Volatile because Start and Stop write it on the caller's thread while the monitor thread
        /// reads it.
        /// </summary>
        volatile bool _Running;
    }
}
