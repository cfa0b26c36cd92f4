using System;
using System.Collections.Generic;
using System.Linq;
using GXDefaults;
using LibGX;
using Xunit;

namespace GX_Firmware_Upgrade.Tests
{
    [Collection("stand-in")]
    public class DeviceTests
    {
        static byte[] Pixels(int seed)
        {
            // One byte a pixel for 240×64 = 15360 pixels, set to 1 where i × seed is a multiple of
            // 7, so each seed gives a different frame.
            return Enumerable.Range(0, 240 * 64).Select(i => (byte)((i * seed) % 7 == 0 ? 1 : 0)).ToArray();
        }

        /// <summary>The display's own form of a frame: a bit a pixel, the first pixel in the top bit.</summary>
        static byte[] Packed(byte[] pixels)
        {
            // The 15360 pixels pack into 1920 bytes; for example, pixel 9 sets 0x80 >> 1 = 0x40 in
            // byte 1.
            byte[] packed = new byte[pixels.Length / 8];
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i] != 0)
                    packed[i / 8] |= (byte)(0x80 >> (i % 8));
            return packed;
        }

        [Fact]
        public void GXDisplayKeepsBacklightAndContrastAndRestoresTheSavedOnes()
        {
            using (var device = StandIn.Open(StandIn.GX))
            {
                var display = new GXDisplay(device);
                Assert.Equal(240, display.Width);
                Assert.Equal(64, display.Height);
                Assert.Equal(eBacklightType.RGB, display.Props.BackLight);

                display.SetBacklight(9, 8, 7, true);
                display.SetBacklight(1, 2, 3);
                // Only the call with true keeps its values as the ones to restore. The colour
                // reads back as 0xRRGGBB, so 1, 2, 3 gives 0x010203.
                Assert.Equal(0x010203, display.GetBacklight());
                display.RestoreBacklight();
                Assert.Equal(0x090807, display.GetBacklight());

                display.SetContrast(40, true);
                display.SetContrast(90);
                Assert.Equal(90, display.GetContrast());
                display.RestoreContrast();
                Assert.Equal(40, display.GetContrast());
            }
        }

        [Fact]
        public void GXDisplayGrabsTheFrameAndTheBootScreenItWasSent()
        {
            using (var device = StandIn.Open(StandIn.GX))
            {
                var display = new GXDisplay(device);
                display.SendFrame(Pixels(3));
                // The frame reads back in the packed form, not in the form it was sent.
                Assert.Equal(Packed(Pixels(3)), display.GrabImage());

                display.UploadBootScreen(Pixels(5));
                Assert.Equal(Packed(Pixels(5)), display.GetBootScreen());
            }
        }

        [Fact]
        public void GX3DisplayKeepsItsDefaultsAndIrModeInTheDriver()
        {
            IGXDisplay display = new GX3Display(StandIn.Path(StandIn.GX3));
            display.SetBacklight(10, 20, 30, true);
            Assert.Equal(new byte[] { 10, 20, 30 }, display.GetDefaultBacklight());

            display.SetIrMode(true);
            Assert.True(((GX3Display)display).IRState);
            display.SetIrMode(false);
            Assert.False(((GX3Display)display).IRState);

            // The boot screen reads back as 4096 bytes.
            Assert.Equal(4096, display.GetBootScreen().Length);
            Assert.Equal("GX3-0003", ((GX3Display)display).Serial);
            Assert.Equal("GX 240x64 FW:1.00 Serial:GX3-0003", display.ToString());

            var driver = new DriverTest.GXDriver(StandIn.Path(StandIn.GX3));
            driver.Close();
            // Close is called before GetSerial, and the serial must still come back.
            Assert.Equal("GX3-0003", driver.GetSerial());

            display.SwitchToFirmwareDevice();
            using (var device = StandIn.Open(StandIn.FWU))
            {
                // Once switched to the firmware device, the firmware and serial fields print
                // empty.
                Assert.Equal("GX 240x64 FW: Serial:", display.ToString());
                new GXFWDevice(device).ResetDevice();
            }
            // Each test that leaves a display as the firmware device waits for it to come back, so
            // the next test finds it.
            StandIn.WaitForReturn(StandIn.GX3);
        }

        [Fact]
        public void FirmwareDeviceTakesABootScreen()
        {
            using (var device = StandIn.Open(StandIn.GX))
                new GXDisplay(device).SwitchToFirmwareDevice();
            using (var device = StandIn.Open(StandIn.FWU))
            {
                var firmware = new GXFWDevice(device);
                Assert.True(firmware.FwUploadBootScreen(new byte[4096]));
                Assert.Equal("Upload successfull", firmware.Status);
            }
            StandIn.WaitForReturn(StandIn.GX);
        }

        [Fact]
        public void EncryptedImageWithABadTrailerIsRefusedAndTheSameImageUploadsAsNative()
        {
            using (var device = StandIn.Open(StandIn.GX2))
                new GX2Display(device).SwitchToFirmwareDevice();
            using (var device = StandIn.Open(StandIn.FWU))
            {
                var firmware = new GXFWDevice(device);
                byte[] image = (byte[])FWData.FWDataBlob.Clone();
                // Flipping the last byte spoils the image's trailer, so the checked upload must
                // fail. Without its four trailing bytes, the same image uploads as native.
                image[image.Length - 1] ^= 0xFF;

                Assert.Equal(GXFWDevice.UploadResult.Failed, firmware.FwUploadFirmware(image, true));
                Assert.Equal("CRC Mismatch, upload failed", firmware.Status);
                Assert.Equal(GXFWDevice.UploadResult.OK, firmware.FwUploadFirmware(image.Take(image.Length - 4).ToArray(), false));
                Assert.Equal("Success,Starting firmware", firmware.Status);
            }
            StandIn.WaitForReturn(StandIn.GX2);
        }

        [Fact]
        public void UsbDeviceMonitorReportsPathsAsTheyComeAndGo()
        {
            var monitor = new GarleVio.Tools.UsbDeviceMonitor(StandIn.GX3);
            var events = new List<string>();
            monitor.OnDeviceAdd += path => { lock (events) events.Add("+" + path); };
            monitor.OnDeviceRemove += path => { lock (events) events.Add("-" + path); };
            monitor.Start();
            try
            {
                string gx3 = StandIn.Path(StandIn.GX3);
                StandIn.WaitFor(() => { lock (events) return events.Count == 1; }, "the present GX3");

                new GX3Display(gx3).SwitchToFirmwareDevice();
                using (var device = StandIn.Open(StandIn.FWU))
                    new GXFWDevice(device).ResetDevice();
                StandIn.WaitForReturn(StandIn.GX3);

                // Three events are expected: the GX3 present at start, its leaving for the
                // firmware device, and its return.
                StandIn.WaitFor(() => { lock (events) return events.Count == 3; }, "the GX3 to leave and come back");
                Assert.Equal(new[] { "+" + gx3, "-" + gx3, "+" + gx3 }, events);
            }
            finally
            {
                monitor.Stop();
            }
        }
    }
}
