/*
 * Defines the operations a display device offers: backlight and contrast setting, with an optional
 * save as default, frame sending, boot screen reading, switching to the firmware device, IR mode,
 * and its pixel size and device path.
 */
namespace GXDefaults
{
    public interface IGXDisplay
    {
        void SetBacklight(byte r, byte g, byte b);

        void SetBacklight(byte r, byte g, byte b, bool perm);

        void SendFrame(byte[] Data);

        void SetContrast(byte c);

        void SetContrast(byte c, bool save);

        byte GetDefaultContrast();

        byte[] GetDefaultBacklight();

        void RestoreBacklight();

        void RestoreContrast();

        byte[] GetBootScreen();

        void SwitchToFirmwareDevice();

        int Width { get; }
        int Height { get; }

        string DevicePath { get; }

        void SetIrMode(bool p);
    }
}
