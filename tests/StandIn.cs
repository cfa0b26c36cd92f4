using System;
using System.Diagnostics;
using System.Threading;
using WinUsbSharp;
using Xunit;

namespace GX_Firmware_Upgrade.Tests
{
    /// <summary>
    /// The tests that drive the stand-in's devices (stubs/): they share its state, so they run one at a time.
    /// </summary>
    [CollectionDefinition("stand-in", DisableParallelization = true)]
    public class StandInCollection
    {
    }

    static class StandIn
    {
        public static readonly Guid GX = new Guid("{E334284B-FAA2-4608-909a-5B90f39c5c10}");
        public static readonly Guid GX2 = new Guid("{E334284B-FAA2-4608-9A9A-5B90F39C5C10}");
        public static readonly Guid GX3 = new Guid("{2C9213E2-AC26-485c-8E26-0C3221353407}");
        public static readonly Guid FWU = new Guid("{B3B6E3D6-BE57-44f4-B0FC-51BC596E05F8}");

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives up after 20 seconds, polling every 100 ms; a condition already true
                // returns at once without sleeping.
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    throw new TimeoutException("Waited for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>The path of the one attached device of an interface, once it is there.</summary>
        public static string Path(Guid guid)
        {
            // Requires exactly one device, so a second attached device of the same interface also
            // ends in the timeout.
            WaitFor(() => GarleVio.Tools.UsbDeviceMonitor.ListDevices(guid).Count == 1, "one device of " + guid);
            // The list is read again here, so it may differ from the one the wait saw.
            return GarleVio.Tools.UsbDeviceMonitor.ListDevices(guid)[0];
        }

        public static UsbDevice Open(Guid guid)
        {
            var device = new UsbDevice(Path(guid), guid);
            Assert.True(device.Open());
            return device;
        }

        /// <summary>Waits until the firmware device has gone and the display it came from is back.</summary>
        public static void WaitForReturn(Guid display)
        {
            // Each wait has its own 20-second limit, so the whole return can take up to 40
            // seconds.
            WaitFor(() => GarleVio.Tools.UsbDeviceMonitor.ListDevices(FWU).Count == 0, "the firmware device to leave");
            Path(display);
        }
    }
}
