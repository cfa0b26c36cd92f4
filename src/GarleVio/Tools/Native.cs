namespace GarleVio.Tools
{
    /// <summary>
    /// The native declarations of WinUsbSharp, as GarleVio.Tools names them.
    /// </summary>
    internal class Native : WinUsbSharp.Native
    {
    }
}
