/*
 * Lists attached display devices of three kinds in the list box and drives a firmware upgrade of
 * the chosen one. Four USB monitors, one per device interface GUID, raise add and remove events,
 * and the handlers move onto the UI thread with Invoke before touching the list box. Clicking
 * Upgrade sends the selected device its switch command and shows the wait form. When the firmware
 * device then appears, its add handler uploads the firmware, writes progress into the status box
 * and hands the final result to the wait form. The wait form instance and the last upload result
 * are fields shared between these handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using WinUsbSharp;
using GXDefaults;
using LibGX;

namespace GX_Firmware_Upgrade
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One monitor per interface GUID below; each is started in the constructor and stopped in
        /// OnClosed.
        /// </summary>
        UsbDeviceMonitor _MonitorGX;
        UsbDeviceMonitor _MonitorGX2;
        UsbDeviceMonitor _MonitorGX3;
        UsbDeviceMonitor _MonitorFW;

        /// <summary>
        /// Result of the latest upload attempt; it is kept as a field so the value left by the
        /// retry loop is the one handed to WaitForm.Done.
        /// </summary>
        GXFWDevice.UploadResult res;

        System.Guid GXGuid = new Guid("{E334284B-FAA2-4608-909a-5B90f39c5c10}");
        System.Guid GX2Guid = new Guid("{E334284B-FAA2-4608-9A9A-5B90F39C5C10}");
        System.Guid GX3Guid = new Guid("{2C9213E2-AC26-485c-8E26-0C3221353407}");
        System.Guid FWUGuid = new Guid("{B3B6E3D6-BE57-44f4-B0FC-51BC596E05F8}");
        /// <summary>
        /// A single wait form reused across upgrades; it is replaced with a new instance once an
        /// earlier one has been disposed after closing.
        /// </summary>
        WaitForm wf = new WaitForm();


        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern short GetAsyncKeyState(Keys vKey);

        public Form1()
        {
            // Turns off the cross-thread control access check; the handlers below still route list
            // box and text box updates through Invoke.
            Control.CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();

            // GetAsyncKeyState returns 0 when Ctrl is not held. In that case the form shrinks by
            // 155 pixels, which cuts off the status label at y 175 and the text box at y 191 of
            // the 321-pixel client area. Holding Ctrl at startup keeps the status log visible.
            if (GetAsyncKeyState(Keys.ControlKey) == 0) this.Height -= 155;

            _MonitorGX = new UsbDeviceMonitor(GXGuid);
            _MonitorGX.IgnoreMutex = true;
            _MonitorGX.OnDeviceAdd += new DeviceEventDelegate(_MonitorGX_OnDeviceAdd);
            _MonitorGX.OnDeviceRemove += new DeviceEventDelegate(_MonitorGX_OnDeviceRemove);
            _MonitorGX.Start();

            _MonitorGX2 = new UsbDeviceMonitor(GX2Guid);
            _MonitorGX2.IgnoreMutex = true;
            _MonitorGX2.OnDeviceAdd += new DeviceEventDelegate(_MonitorGX2_OnDeviceAdd);
            _MonitorGX2.OnDeviceRemove += new DeviceEventDelegate(_MonitorGX2_OnDeviceRemove);
            _MonitorGX2.Start();

            _MonitorFW = new UsbDeviceMonitor(FWUGuid);
            _MonitorFW.IgnoreMutex = true;
            _MonitorFW.OnDeviceAdd += new DeviceEventDelegate(_MonitorFW_OnDeviceAdd);
            _MonitorFW.OnDeviceRemove += new DeviceEventDelegate(_MonitorFW_OnDeviceRemove);
            // The firmware monitor also listens for the path-string removal event; both of its
            // removal handlers only log.
            _MonitorFW.OnStringDeviceRemove += new StringDeviceEventDelegate(_MonitorFW_OnStringDeviceRemove);
            _MonitorFW.Start();

            // The third device kind is reported by path string instead of UsbDevice, so its list
            // entries are built from the path and matched by path on removal.
            _MonitorGX3 = new UsbDeviceMonitor(GX3Guid);
            _MonitorGX3.IgnoreMutex = true;
            _MonitorGX3.OnStringDeviceAdd += new StringDeviceEventDelegate(_MonitorGX3_OnStringDeviceAdd);
            _MonitorGX3.OnStringDeviceRemove += new StringDeviceEventDelegate(_MonitorGX3_OnStringDeviceRemove);
            _MonitorGX3.Start();

            // Upgrade stays disabled until the user selects a list entry.
            this.button1.Enabled = false;
        }

        void _MonitorFW_OnStringDeviceRemove(string path)
        {
            Console.WriteLine("FW string device remove");
        }

        void _MonitorFW_OnDeviceRemove(UsbDevice device)
        {
            Console.WriteLine("FW Remove device");
        }

        void _MonitorGX3_OnStringDeviceRemove(string path)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new StringDeviceEventDelegate(_MonitorGX3_OnStringDeviceRemove), new object[] { path });
            }
            else
            {
                Console.WriteLine("GX3 Remove :{0}", path);

                // The path comparison ignores case. The break right after Remove is needed because
                // changing Items inside foreach would invalidate the enumerator on the next step.
                foreach (object item in this.listBox1.Items)
                {
                    GX3Display t = item as GX3Display;
                    if (t != null && t.DevicePath.ToLower() == path.ToLower())
                    {
                        this.listBox1.Items.Remove(t);
                        break;
                    }
                }
            }
        }

        void _MonitorGX3_OnStringDeviceAdd(string path)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new StringDeviceEventDelegate(_MonitorGX3_OnStringDeviceAdd), new object[] { path });
            }
            else
            {

                GX3Display disp = new GX3Display(path);
                this.listBox1.Items.Add(disp);
            }
        }

        /// <summary>
        /// Runs after an upload finishes: it re-enables the list and disables Upgrade, so a fresh
        /// selection is needed before another attempt.
        /// </summary>
        void EnableButtons(object sender, EventArgs e)
        {
            this.listBox1.Enabled = true;
            this.button1.Enabled = false;
        }

        /// <summary>
        /// Calls itself through Invoke when raised off the UI thread. DoEvents lets the form paint
        /// before the caller goes on with the long upload.
        /// </summary>
        void ShowWaitScreen(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(ShowWaitScreen), new object[]{sender, e});
            }
            else
            {
                // A closed form is disposed, so a new one is built. canceled is reset so that a
                // cancel from an earlier run doesn't stop this one.
                if (wf.IsDisposed) wf = new WaitForm();
                wf.canceled = false;
                wf.Show();
                Application.DoEvents();
            }

        }

        /// <summary>
        /// Runs when the firmware upgrade device appears, normally after button1_Click has sent the
        /// switch command. The upload runs on the thread that raised the event, while status lines
        /// and EnableButtons are invoked on the UI thread.
        /// </summary>
        void _MonitorFW_OnDeviceAdd(UsbDevice device)
        {
            Console.WriteLine("FW ADD");

            ShowWaitScreen(null, null);

            GXFWDevice fwu = new GXFWDevice(device);
            fwu.OnStatusChange += new GXFWDevice.StatusDelegate(fwu_OnStatusChange);


            // First tries FWData.FWDataBlob with the flag set. Only if that is not OK does it
            // retry with FWDataNative.FWDataBlob and the flag cleared, repeating until the result
            // is OK or DeviceRemoved, or until the wait form's canceled flag is set. For example,
            // a first result other than OK followed by OK on the retry leaves res as OK.
            if ((res = fwu.FwUploadFirmware(FWData.FWDataBlob, true)) != GXFWDevice.UploadResult.OK)
            {
                while ((res = fwu.FwUploadFirmware(FWDataNative.FWDataBlob, false)) != GXFWDevice.UploadResult.DeviceRemoved)
                {
                    if (res == GXFWDevice.UploadResult.OK) break;
                    if (wf.canceled) break;
                }
            }

            // A new delegate over the same method and target compares equal, so this removes the
            // handler added above.
            fwu.OnStatusChange -= new GXFWDevice.StatusDelegate(fwu_OnStatusChange);

            // EnableButtons runs on the UI thread through Invoke; Done then posts the close that
            // shows the result.
            this.Invoke(new EventHandler(EnableButtons));
            wf.Done(res);            
        }

        /// <summary>
        /// Appends one status line and moves the caret to the end so the newest line scrolls into
        /// view.
        /// </summary>
        void fwu_OnStatusChange(string Status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new GXFWDevice.StatusDelegate(fwu_OnStatusChange), new object[] { Status });
            }
            else
            {
                this.textBox1.Text += Status + "\r\n";
                this.textBox1.SelectionStart = this.textBox1.Text.Length;
                this.textBox1.ScrollToCaret();
            }
        }

        /// <summary>
        /// Removes the matching GXDisplay entry. The type check is exact, so only GXDisplay items
        /// are compared, and the path comparison is case-sensitive, unlike the GX3 handler. After
        /// RemoveAt the loop breaks, Upgrade is disabled and the selection is cleared, since the
        /// removed entry may have been the selected one.
        /// </summary>
        void _MonitorGX_OnDeviceRemove(UsbDevice device)
        {
            Console.WriteLine("on device remove");

            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceEventDelegate(_MonitorGX_OnDeviceRemove), new object[] { device });
            }
            else
            {
                Console.WriteLine("I:{0}", device.DevicePath);
                for (int i = 0; i < this.listBox1.Items.Count; i++)
                {
                    if(this.listBox1.Items[i].GetType() == typeof(GXDisplay))
                    {
                        Console.WriteLine("O:{0}",((GXDisplay)this.listBox1.Items[i]).Device.DevicePath);

                        if (((GXDisplay)this.listBox1.Items[i]).Device.DevicePath == device.DevicePath)
                        {
                            Console.WriteLine("removed");
                            this.listBox1.Items.RemoveAt(i);
                            this.button1.Enabled = false;
                            this.listBox1.SelectedItem = null;
                            break;
                        }
                    }                                        
                }
            }
        }

        /// <summary>
        /// Same removal logic as the GX handler, applied to GX2Display entries only.
        /// </summary>
        void _MonitorGX2_OnDeviceRemove(UsbDevice device)
        {
            Console.WriteLine("on device remove");

            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceEventDelegate(_MonitorGX2_OnDeviceRemove), new object[] { device });
            }
            else
            {
                Console.WriteLine("I:{0}", device.DevicePath);
                for (int i = 0; i < this.listBox1.Items.Count; i++)
                {
                    if (this.listBox1.Items[i].GetType() == typeof(GX2Display))
                    {
                        Console.WriteLine("O:{0}", ((GX2Display)this.listBox1.Items[i]).Device.DevicePath);

                        if (((GX2Display)this.listBox1.Items[i]).Device.DevicePath == device.DevicePath)
                        {
                            Console.WriteLine("removed");
                            this.listBox1.Items.RemoveAt(i);
                            this.button1.Enabled = false;
                            this.listBox1.SelectedItem = null;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Building a GXDisplay talks to the device (flush, sync and property read), so that
        /// exchange runs here on the UI thread.
        /// </summary>
        void _MonitorGX_OnDeviceAdd(UsbDevice device)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceEventDelegate(_MonitorGX_OnDeviceAdd), new object[] { device });                
            }
            else
            {
                this.listBox1.Items.Add(new GXDisplay(device));
            }
        }
        void _MonitorGX2_OnDeviceAdd(UsbDevice device)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceEventDelegate(_MonitorGX2_OnDeviceAdd), new object[] { device });
            }
            else
            {
                this.listBox1.Items.Add(new GX2Display(device));
            }
        }

        /// <summary>
        /// Stops all four monitors before the base close logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _MonitorGX3.Stop();
            _MonitorGX2.Stop();
            _MonitorGX.Stop();
            _MonitorFW.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Sends the switch command chosen by the selected entry's exact type, and at most one of
        /// the three checks matches. The upgrade itself starts in _MonitorFW_OnDeviceAdd once the
        /// firmware device shows up, so this method only clears the log, writes the waiting line
        /// and shows the wait form.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                if (listBox1.SelectedItem.GetType() == typeof(GXDisplay)) ((GXDisplay)listBox1.SelectedItem).SwitchToFirmwareDevice();
                if (listBox1.SelectedItem.GetType() == typeof(GX2Display)) ((GX2Display)listBox1.SelectedItem).SwitchToFirmwareDevice();
                if (listBox1.SelectedItem.GetType() == typeof(GXDefaults.GX3Display)) ((GXDefaults.GX3Display)listBox1.SelectedItem).SwitchToFirmwareDevice();

                textBox1.Text = "";
                fwu_OnStatusChange("Waiting for Firmware Device to come online.");
                if (wf.IsDisposed) wf = new WaitForm();
                wf.canceled = false;
                wf.Show();
            }
        }

        /// <summary>
        /// This also fires when the selection is cleared, which enables Upgrade with nothing
        /// selected; the null check in button1_Click covers that case.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.button1.Enabled = true;
        }
    }
}
