using Force.Crc32;

namespace LibGX
{
    /// <summary>
    /// Standard CRC-32 of the firmware images and of the upload header.
    /// </summary>
    public static class crc32
    {
        /// <summary>
        /// CRC-32 of the bytes from 0 up to, not including, end.
        /// </summary>
        public static uint Calc_Crc(byte[] data, int end)
        {
            return Calc_Crc(data, 0, end);
        }

        /// <summary>
        /// CRC-32 of the bytes from start up to, not including, end.
        /// </summary>
        public static uint Calc_Crc(byte[] data, int start, int end)
        {
            // The count passed on is end minus start, so end must not be below start. Equal values
            // give the CRC of no bytes.
            return Crc32Algorithm.Compute(data, start, end - start);
        }
    }
}
