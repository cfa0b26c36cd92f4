// Placeholder: the maker's native firmware image is not shipped with this source. This is a blank
// (all-zero) 64-byte image.

namespace GX_Firmware_Upgrade
{
    static class FWDataNative
    {
        /// <summary>
        /// Image the upload loop retries with when the first one fails.
        /// </summary>
        public static readonly byte[] FWDataBlob = new byte[64];
    }
}
