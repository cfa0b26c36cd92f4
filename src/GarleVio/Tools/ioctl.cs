/*
 * Builds Windows I/O control codes from a device type, function, transfer method and access.
 */
using System;


namespace GarleVio.Tools
{
    public static class ioctl
    {

        [Flags]
        public enum eFileAccess
        {
            FILE_ANY_ACCESS = 0x00,
            FILE_READ_ACCESS = 0x01,
            FILE_WRITE_ACCESS = 0x02
        }

        public enum eMethod
        {
            METHOD_BUFFERED = 0, METHOD_IN_DIRECT = 1,
            METHOD_OUT_DIRECT = 2, METHOD_NEITHER = 3
        }

        public static UInt32 CTL_CODE(uint deviceType, 
                                      uint function, 
                                      eMethod method, 
                                      eFileAccess access)
        {
            // Bits are laid out as type<<16, access<<14, function<<2 and method. For example, type
            // 0x22, function 0x800, buffered and any access give 0x220000 | 0x2000 = 0x222000.
            return (deviceType << 16) | (uint)access << 14 | function << 2 | (uint)method;
        }

    }
}
