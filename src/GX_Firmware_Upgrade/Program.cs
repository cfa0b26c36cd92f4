/*
 * Runs the upgrade form with the DriverCore Windows service stopped if it was running, and holds a
 * named mutex until the form closes. Afterwards the mutex is closed and the service is restarted
 * only if this process stopped it. Service errors are ignored, and any other exception is shown in
 * a Fatal Error box.
 */
using System;
using System.Threading;
using System.ServiceProcess;
using System.Windows.Forms;

using LibGX;

namespace GX_Firmware_Upgrade
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			try
			{
				bool serviceStopped = false;
				ServiceController service;
				try
				{
					service = new ServiceController("DriverCore");
					if (service.Status == ServiceControllerStatus.Running)
					{
						service.Stop();
						serviceStopped = true;
					}
				}
				catch { }

				Mutex MutexObj = new Mutex(true, "WinUsbSharpReleaseAllDevices");
				Thread.Sleep(750);

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				try
				{
					Application.Run(new Form1());
				}
				finally
				{
					MutexObj.Close();

					try
					{
						service = new ServiceController("DriverCore");
						if (serviceStopped)
						{
							service.Start();
						}
					}
					catch { }
				}

			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}


		}
	}
}
