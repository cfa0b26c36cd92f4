using System;
using System.Collections.Generic;
using System.Text;

namespace LibGX2
{
    /// <summary>
    /// Methods to convert basic types to and from byte arrays
    /// </summary>
    public class BitTools
    {
        // Outputs array as hex and ascii to console.

        /// <summary>
        /// Dump bytes in the style of: 
        /// 0000: 00 00 00 1d 66 74 79 70 6d 70 34 32 00 00 02 00 ....ftypmp42....
        /// </summary>
        /// <param name="Data"></param>
        public static void HexDump(byte[] Data)
        {
            // Arrays of 512 bytes or more print nothing.
            if (Data.Length >= 512)
                return;

            StringBuilder ascii = new StringBuilder();
            int i = 0;
            for (; i < Data.Length; i++)
            {
                // At i == 0 this prints an empty line before the first offset.
                if (i % 16 == 0)
                {
                    Console.WriteLine(ascii.ToString());
                    Console.Write("{0:x4}: ", i);
                    ascii = new StringBuilder();
                }
                Console.Write("{0:x2} ", Data[i]);
                // Only bytes 33 to 127 show as characters. Space and control bytes show as '.'.
                if (Data[i] > 32 && Data[i] < 128)
                {
                    ascii.Append((char)Data[i]);
                }
                else
                    ascii.Append(".");
            }
            // pad out any empty space on the last line
            i = Data.Length % 16;
            // With 20 bytes, 4 sit on the last line and this writes 12 three-space blanks. A full
            // last line gets none.
            for (; i % 16 != 0; i++)
            {
                Console.Write("   ");
            }
            Console.WriteLine(ascii.ToString());
        }

        /// <summary>
        ///  Takes a UInt64 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt64ToArray(UInt64? data)
        {
            // A null value gives an empty array, which is how Serialize leaves an absent field out
            // of the packet.
            if (!data.HasValue) return new byte[0];
            byte[] output = new byte[8];
            output[0] = (byte)((data & 0xff00000000000000) >> 56);
            output[1] = (byte)((data & 0x00ff000000000000) >> 48);
            output[2] = (byte)((data & 0x0000ff0000000000) >> 40);
            output[3] = (byte)((data & 0x000000ff00000000) >> 32);
            output[4] = (byte)((data & 0x00000000ff000000) >> 24);
            output[5] = (byte)((data & 0x0000000000ff0000) >> 16);
            output[6] = (byte)((data & 0x000000000000ff00) >> 8);
            output[7] = (byte)((data & 0x00000000000000ff));
            return output;
        }

        /// <summary>
        ///  Takes a UInt64 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt64ToArray(UInt64 data)
        {
            // 0x0102030405060708 gives 01 02 03 04 05 06 07 08.
            byte[] output = new byte[8];
            output[0] = (byte)((data & 0xff00000000000000) >> 56);
            output[1] = (byte)((data & 0x00ff000000000000) >> 48);
            output[2] = (byte)((data & 0x0000ff0000000000) >> 40);
            output[3] = (byte)((data & 0x000000ff00000000) >> 32);
            output[4] = (byte)((data & 0x00000000ff000000) >> 24);
            output[5] = (byte)((data & 0x0000000000ff0000) >> 16);
            output[6] = (byte)((data & 0x000000000000ff00) >> 8);
            output[7] = (byte)((data & 0x00000000000000ff));
            return output;
        }

        /// <summary>
        ///  Takes a UInt32 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt32ToArray(UInt32? data)
        {
            // Null gives an empty array, as in UInt64ToArray.
            if (!data.HasValue) return new byte[0];
            byte[] output = new byte[4];
            output[0] = (byte)((data & 0xff000000) >> 24);
            output[1] = (byte)((data & 0x00ff0000) >> 16);
            output[2] = (byte)((data & 0x0000ff00) >> 8);
            output[3] = (byte)((data & 0x000000ff));
            return output;
        }

        /// <summary>
        ///  Takes a UInt32 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt32ToArray(UInt32 data)
        {
            // 0x12345678 gives 12 34 56 78.
            byte[] output = new byte[4];
            output[0] = (byte)((data & 0xff000000) >> 24);
            output[1] = (byte)((data & 0x00ff0000) >> 16);
            output[2] = (byte)((data & 0x0000ff00) >> 8);
            output[3] = (byte)((data & 0x000000ff));
            return output;
        }

        /// <summary>
        /// Takes a UInt16 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt16ToArray(UInt16? data)
        {
            // Null gives an empty array, as in UInt64ToArray.
            if (!data.HasValue) return new byte[0];
            byte[] output = new byte[2];
            output[0] = (byte)((data & 0xff00) >> 8);
            output[1] = (byte)((data & 0x00ff));
            return output;
        }

        /// <summary>
        ///  Takes a UInt16 and outputs to a byte array, MSB first, LSB last.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] UInt16ToArray(UInt16 data)
        {
            byte[] output = new byte[2];
            output[0] = (byte)((data & 0xff00) >> 8);
            output[1] = (byte)((data & 0x00ff));
            return output;
        }

        /// <summary>
        /// Takes a byte and outputs to a byte array
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] ByteToArray(byte? data)
        {
            // Null gives an empty array, as in UInt64ToArray.
            if (!data.HasValue) return new byte[0];
            byte[] output = new byte[1];
            output[0] = (byte)data;
            return output;
        }

        /// <summary>
        ///  Takes a byte and outputs to a byte array
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] ByteToArray(byte data)
        {
            byte[] output = new byte[1];
            output[0] = data;
            return output;
        }


        /// <summary>
        /// Appends size bytes MSB first by recursion: {0x12, 0x34} with size 2 gives 0x1234.
        /// Reading past the end throws IndexOutOfRangeException. Callers pass a size of 1 or more,
        /// since 0 still reads one byte.
        /// </summary>
        private static long ReadAndShift(byte[] array, int index, int size, long input)
        {
            input <<= 8;
            input |= array[index];
            size--;
            if (size > 0)
            {
                return ReadAndShift(array, index + 1, size, input);
            }
            else
                return input;
        }

        private static long ReadAndShift(byte[] array, int index, int size)
        {
            return ReadAndShift(array, index, size, 0);
        }


        /// <summary>
        /// Read a UInt16 from an array of bytes ordered MSB first, LSB last.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static UInt16 ArrayToUInt16(byte[] array, int index)
        {
            return (UInt16)ReadAndShift(array, index, 2);
        }

        /// <summary>
        /// Read a UInt64 from an array of bytes. ordered MSB first, LSB last.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static UInt64 ArrayToUInt64(byte[] array, int index)
        {
            // Eight bytes with the top bit set make a negative long. The unchecked cast restores
            // the same 64 bits.
            return (UInt64)ReadAndShift(array, index, 8);
        }

        /// <summary>
        /// Read a UInt32 from an array of bytes. ordered MSB first, LSB last.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static UInt32 ArrayToUInt32(byte[] array, int index)
        {
            return (UInt32)ReadAndShift(array, index, 4);
        }

        /// <summary>
        /// Read a byte from an array of bytes.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static Byte ArrayToByte(byte[] array, int index)
        {
            return array[index];
        }

        /// <summary>
        /// Inspect all the fields of EnumType, gather the values, convert to UInt16 array
        /// </summary>
        /// <param name="enumType"></param>
        /// <returns></returns>
        public static UInt16[] EnumToUInt16Array(Type enumType)
        {
            List<UInt16> l_values = new List<UInt16>();
            foreach (System.Reflection.FieldInfo field in enumType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
            {
                // Convert.ToInt32 throws OverflowException for values outside the int range. The
                // cast then keeps the low 16 bits, so -1 becomes 65535 and 65536 becomes 0.
                int value = Convert.ToInt32(field.GetRawConstantValue());
                l_values.Add((UInt16)value);
            }
            return l_values.ToArray();
        }

    }
}
