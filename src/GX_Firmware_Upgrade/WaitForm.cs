/*
 * Shows a borderless, topmost wait screen during a firmware upgrade and then shows the upgrade's
 * outcome. A 500 ms timer replaces the hint text with "Still waiting..." about every half minute.
 * Done can be called from another thread: it stores the result, sets exit and posts Close. The
 * first close is then intercepted to show the result and an OK button, and the second close, from
 * that button, goes through.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GX_Firmware_Upgrade
{
    public class WaitForm : Form
    {
        /// <summary>
        /// Set by Done on the calling thread and read by OnFormClosing on the UI thread, hence
        /// volatile. When true, the next close shows the result instead of closing the form.
        /// </summary>
        volatile bool exit = false;
        int tmr = 0;
        /// <summary>
        /// Form1 resets this before each Show, and its upload retry loop stops when it is true.
        /// </summary>
        public bool canceled = false;
        LibGX.GXFWDevice.UploadResult res;

        IContainer components;
        Label label1;
        Label label2;
        System.Windows.Forms.Timer timer1;

        public WaitForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(479, 82);
            this.label1.TabIndex = 0;
            this.label1.Text = "Please wait...";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 121);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(438, 34);
            this.label2.TabIndex = 0;
            this.label2.Text = "A firmware upgrade device will appear shortly, do not disconnect or power off the" +
                " device.";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // WaitForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(479, 179);
            this.ControlBox = false;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Location = new System.Drawing.Point(200, 200);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "WaitForm";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
            this.ControlBox = false;

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both focus-loss overrides call Show again and skip the base handlers, which keeps the
        /// form visible when another window is activated.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            this.Show();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            this.Show();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // With a 500 ms interval the text changes on the 61st tick, about 30.5 seconds after
            // the form is shown; tmr then starts again from 0.
            tmr++;
            if (tmr > 60)
            {
                tmr = 0;
                this.label2.Text = "Still waiting...";
            }
            
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The counter and message are reset here so that a reused instance starts its wait
            // afresh.
            timer1.Enabled = true;
            tmr = 0;
            this.label2.Text = "A firmware upgrade device will appear shortly,\r\ndo not disconnect or power off the device.";
           
     
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
        }

        /// <summary>
        /// res is written before exit, so OnFormClosing sees the result once exit is true.
        /// BeginInvoke posts Close to the UI thread and returns without waiting.
        /// </summary>
        public void Done(LibGX.GXFWDevice.UploadResult res)
        {
            this.res = res;        
            this.exit = true;
            this.BeginInvoke(new MethodInvoker(Close));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            // Results not listed in the switch leave the labels unchanged but still get the OK
            // button.
            if(exit)
            {
                switch (res)
                {
                    case LibGX.GXFWDevice.UploadResult.OK:
                        label1.Text = "Done.";
                        label2.Text = "Please restart the device and check you are running \r\nthe latest firmware.";
                        break;
                    case LibGX.GXFWDevice.UploadResult.ProtocolExceptionFail:
                    case LibGX.GXFWDevice.UploadResult.FirmwareMissing:
                        label1.Text = "Firmware Update Failed.";
                        label2.Text = "Please close this window, restart the device and try again.";
                        break;
                    case LibGX.GXFWDevice.UploadResult.TimeOutDevice:
                        label1.Text = "Device Error";
                        label2.Text = "No Firmware Upgrade Device Found.";
                        break;
                    case LibGX.GXFWDevice.UploadResult.TimeoutCommand:
                        label1.Text = "Device Error Timed Out";
                        label2.Text = "The device didn't respond in time.";
                        break;
                }

                Button okButton = new Button();
                okButton.DialogResult = this.DialogResult = DialogResult.OK;
                okButton.Text = "OK";
                okButton.Location = new Point(202, 155);
                okButton.Click += delegate { Close(); };

                this.Controls.Add(okButton);
                // Cancelling keeps the form open. Clearing exit lets the OK button's Close finish
                // normally, with DialogResult already set to OK.
                e.Cancel = true;
                exit = false;
            }           
        }
    }
}
