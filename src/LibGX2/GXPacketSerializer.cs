/*
 * Converts GX packets between objects and byte frames and supplies two checksum helpers. A frame
 * starts with flag bytes chained by their top bit. The first flag byte marks which optional fields
 * follow, in a fixed order, and the second marks a header checksum and a trailing data checksum.
 * Deserialize parses through BaseDeserializer and then, for GX-endpoint packets, wraps the result
 * in a command-specific type. Serialize writes the same layout after calling the packet's
 * PrepareData. Short or mis-sized input yields null, while a checksum mismatch throws
 * GXDeserialisationException.
 */
using System;
using System.Collections.Generic;

using LibGX2.Endpoints.GX;

namespace LibGX2
{
    /// <summary>
    /// Provides mechanism to Serialize and Deserialize GXPackets.
    /// </summary>
    public class GXPacketSerializer
    {
        /// <summary>
        /// Flags in the first header byte: each marks one optional field as present, and
        /// ContinueBit marks that another flag byte follows.
        /// </summary>
        private const byte VersionBit = 0x01;
        private const byte SourceAddressBit = 0x02;
        private const byte DestinationAddressBit = 0x04;
        private const byte EndPointCommandAddressBit = 0x08;
        private const byte DataLengthBit = 0x10;
        private const byte TransactionIDBit = 0x20;
        private const byte ReturnStatusBit = 0x40;
        private const byte ContinueBit = 0x80;

        /// <summary>
        /// Flags in the second header byte, which is only read when ContinueBit is set in the
        /// first.
        /// </summary>
        private const byte DataChecksumBit = 0x01;
        private const byte HeaderChecksumBit = 0x02;

        /// <summary>
        /// Folds one byte into a running CRC8, least significant bit first: when the low bits of
        /// data and the register differ, the shifted register is XORed with 0x8C. The loop reuses
        /// result as its counter, so it runs exactly 8 times.
        /// </summary>
        public static byte CRC8(byte data, byte last)
        {
            byte exor;
            byte result = 0;

            for (; result < 8; result++)
            {
                exor = (byte)((data ^ last) & 0x01);
                last = (byte)(last >> 1);
                data = (byte)(data >> 1);

                if (exor != 0) last = (byte)(last ^ 0x8C);
            }
            return (last);
        }

        /// <summary>
        /// Runs the single-byte CRC8 over the array from a register of 0, so an empty array gives
        /// 0.
        /// </summary>
        public static byte CRC8(byte[] Arr)
        {
            byte d = 0;
            for (int i = 0; i < Arr.Length; i++)
                d = CRC8(Arr[i], d);
            return d;
        }

        /// <summary>
        /// Calculates the GX (non standard) CRC16 value.
        /// </summary>
        /// <param name="data">Data used to calculate the misnomer "CRC".</param>
        public static ushort CalcCrc(byte[] data, int index, int length)
        {
            // Null input gives 0 rather than throwing.
            if (data == null) return 0;
            // sumL is a running sum of the first length bytes of data, and sumH sums the
            // successive values of sumL; both wrap modulo 256 because they are bytes.
            byte sumL = 0;
            byte sumH = 0;

            for (int i = 0; i < length; i++)
            {
                sumL += data[i];
                sumH += sumL;
            }

            // sumL and sumH are each at most 255, so 0x200 minus both stays positive and the
            // remainder is a byte. Example: data {1, 2} gives sumL 3 and sumH 4, so bSum1 = 505 %
            // 256 = 0xF9 and the result is 0xF904.
            int bSum1 = (0x200 - (sumL) - (sumH)) % 0x100;
            ushort bCRC = (ushort)((bSum1 << 8) + sumH);
            return bCRC;

        }

        /// <summary>
        /// Parses a raw frame into a plain GXPacket, returning null when bytes run out before a
        /// flagged field or the payload size is wrong, and throwing when a present checksum
        /// disagrees.
        /// </summary>
        private GXPacket BaseDeserializer(byte[] data)
        {
            int tIndex;
            GXPacket Result = new GXPacket();
            int tLastIndex;

            #region Find End of Header Sequence
            // Finds the first flag byte whose ContinueBit is clear, which ends the flag sequence;
            // if every byte has the bit set, the frame is rejected. Example: 0x89 then 0x03 stops
            // at index 1, so fields start at index 2.
            for (tLastIndex = 0; ; tLastIndex++)
            {
                if (data.Length <= tLastIndex) return null;

                if ((data[tLastIndex] & ContinueBit) != ContinueBit)
                    break;

            }
            #endregion

            #region Parse Header 1 & 2

            tIndex = tLastIndex + 1;


            // Fields are read in the fixed order version, source, destination, endpoint plus
            // command, data length, transaction ID, return status, each only when its bit is set
            // in data[0]. Each read first checks that enough bytes remain, and the order must
            // match Serialize.
            if ((data[0] & VersionBit) == VersionBit)
            {
                if (data.Length < tIndex + 1) return null;

                Result.Version = BitTools.ArrayToByte(data, tIndex);
                tIndex += 1;
            }

            if ((data[0] & SourceAddressBit) == SourceAddressBit)
            {
                if (data.Length < tIndex + 8) return null;

                Result.SourceAddress = BitTools.ArrayToUInt64(data, tIndex);
                tIndex += 8;
            }

            if ((data[0] & DestinationAddressBit) == DestinationAddressBit)
            {
                if (data.Length < tIndex + 8) return null;

                Result.DestinationAddress = BitTools.ArrayToUInt64(data, tIndex);
                tIndex += 8;
            }

            if ((data[0] & EndPointCommandAddressBit) == EndPointCommandAddressBit)
            {
                if (data.Length < tIndex + 4) return null;

                Result.EndPoint = BitTools.ArrayToUInt16(data, tIndex);
                tIndex += 2;
                Result.Command = BitTools.ArrayToUInt16(data, tIndex);
                tIndex += 2;
            }

            if ((data[0] & DataLengthBit) == DataLengthBit)
            {
                if (data.Length < tIndex + 4) return null;

                Result.DataLength = BitTools.ArrayToUInt32(data, tIndex);
                tIndex += 4;
            }

            if ((data[0] & TransactionIDBit) == TransactionIDBit)
            {
                if (data.Length < tIndex + 2) return null;

                Result.TransactionID = BitTools.ArrayToUInt16(data, tIndex);
                tIndex += 2;
            }

            if ((data[0] & ReturnStatusBit) == ReturnStatusBit)
            {
                if (data.Length < tIndex + 2) return null;

                Result.RecievedStatus = BitTools.ArrayToUInt16(data, tIndex);

                // The raw number stays in RecievedStatus, while a code not defined in
                // eReturnStatus still yields a usable ReturnStatus of Unknown.
                if (System.Enum.IsDefined(typeof(eReturnStatus), (int)Result.RecievedStatus.Value))
                    Result.ReturnStatus = (eReturnStatus)(int)Result.RecievedStatus.Value;
                else
                    Result.ReturnStatus = eReturnStatus.Unknown;

                tIndex += 2;
            }
            #endregion

            #region Turn Over
            int PreModifier = 0;

            if ((data[0] & ContinueBit) == ContinueBit)
            {
                if (data.Length < 1) return null;

                // Checksum flags are taken from data[1], the second flag byte.
                if ((data[1] & HeaderChecksumBit) == HeaderChecksumBit)
                {
                    if (data.Length < tIndex + 2) return null;

                    Result.HeaderChecksum = BitTools.ArrayToUInt16(data, tIndex);
                    tIndex += 2;
                }

                if ((data[1] & DataChecksumBit) == DataChecksumBit)
                {
                    // The data checksum occupies the last two bytes of the frame, so PreModifier
                    // reserves them when the payload length is checked below.
                    PreModifier = 2;
                    Result.DataChecksum = BitTools.ArrayToUInt16(data, data.Length - 2);
                }
            }

            if (Result.HeaderChecksum != null)
            {
                // Using tIndex - 2 leaves out the checksum field itself, so the value covers every
                // flag and field byte before it, as Serialize computes it.
                var CRC = CalcCrc(data, 0, tIndex - 2);
                if (Result.HeaderChecksum != CRC)
                    throw new GXDeserialisationException();

            }
            #endregion

            #region Data
            if (Result.DataLength > 0)
            {
                // The bytes after the header must equal the declared length, plus 2 when a data
                // checksum trails. For example, DataLength 4 with a data checksum needs 6
                // remaining bytes; any other count returns null.
                if (data.Length - tIndex == Result.DataLength + PreModifier)
                {
                    Result.Data = new byte[(int)Result.DataLength];
                    Array.Copy(data, tIndex, Result.Data, 0, (int)Result.DataLength);

                    if (Result.DataChecksum != null)
                    {
                        // The data checksum is computed over the copied payload only.
                        var CRC = CalcCrc(Result.Data, 0, Result.Data.Length);
                        if (Result.DataChecksum != CRC)
                            throw new GXDeserialisationException();

                    }
                }
                else
                    return null;
            }

            #endregion
            return Result;
        }

        /// <summary>
        /// Converts a serialised packet into a <see cref="GXPacket"/> object.
        /// </summary>
        /// <param name="data">Serialised packet.</param>
        /// <returns>If successful, a <see cref="GXPacket"/>, otherwise null.</returns>
        public GXPacket Deserialize(byte[] data)
        {
            GXPacket Result = BaseDeserializer(data);

            // Only packets on the GX endpoint with both endpoint and command present are
            // converted; any other result, including null, is returned unchanged.
            if(Result != null)
                if (Result.Command != null && Result.EndPoint != null)
                    if (Result.EndPoint == (ushort)eEndpoints.GX)
                        return GxEndPointCaster(Result);

            return Result;
        }

        private GXPacket GxEndPointCaster(GXPacket Result)
        {
            // Maps the GX commands IF, EL and DV to their own packet types, each built from the
            // parsed packet; any other command returns the base packet.
            switch (Result.Command)
            {
                case (ushort)eGXCommands.IF:
                    return new IF(Result);
                case (ushort)eGXCommands.EL:
                    return new EL(Result);
                case (ushort)eGXCommands.DV:
                    return new DV(Result);
            }

            return Result;
        }

        /// <summary>
        /// Serialises a GX message.
        /// </summary>
        /// <param name="data"><see cref="GXPacket"/> Containing all information.</param>
        /// <returns>If successful, a byte array containing the serialised packet, otherwise an empty array.</returns>
        public byte[] Serialize(GXPacket data)
        {
            List<byte> Result = new List<byte>();
            // PrepareData runs before any header byte is built, so the flags below read the packet
            // as it is after this call.
            data.PrepareData();

            Result.Add(PacketToHeader1(data));

            // The second flag byte is written only when HasSecondHeader is true, matching the
            // ContinueBit set in the first.
            if (data.HasSecondHeader)
                Result.Add(PacketToHeader2(data));

            if (data.Version != null)
                Result.Add((byte)data.Version);

            // Fields are appended in the same fixed order BaseDeserializer reads them.
            Result.AddRange(BitTools.UInt64ToArray(data.SourceAddress));

            Result.AddRange(BitTools.UInt64ToArray(data.DestinationAddress));

            Result.AddRange(BitTools.UInt16ToArray(data.EndPoint));

            Result.AddRange(BitTools.UInt16ToArray(data.Command));

            Result.AddRange(BitTools.UInt32ToArray(data.DataLength));

            Result.AddRange(BitTools.UInt16ToArray(data.TransactionID));

            if (data.ReturnStatus != null)
            {
                Result.AddRange(BitTools.UInt16ToArray((ushort)data.ReturnStatus));
            }

            // The header checksum covers every byte appended so far, the flag bytes and all
            // fields, and is stored back on the packet.
            if (data.WantHeaderCRC)
            {
                var header = Result.ToArray();
                data.HeaderChecksum = CalcCrc(header, 0, header.Length);
            }

            Result.AddRange(BitTools.UInt16ToArray(data.HeaderChecksum));

            if (data.Data != null)
            {
                Result.AddRange(data.Data);
            }

            // The data checksum covers only the payload and is written after it, or is 0 with no
            // payload; it is also stored back on the packet.
            if (data.WantDataCRC)
            {
                if (data.Data != null)
                    data.DataChecksum = CalcCrc(data.Data, 0, data.Data.Length);
                else
                    data.DataChecksum = 0;
            }

            Result.AddRange(BitTools.UInt16ToArray(data.DataChecksum));

            return Result.ToArray();
        }

        /// <summary>
        /// Sets one bit per non-null field; e.g. a packet with only Version and EndPoint set and a
        /// second header gives 0x01 | 0x08 | 0x80 = 0x89.
        /// </summary>
        private byte PacketToHeader1(GXPacket packet)
        {
            byte Result = 0x00;

            Result |= (byte)(packet.Version != null ? VersionBit : 0);
            Result |= (byte)(packet.SourceAddress != null ? SourceAddressBit : 0);
            Result |= (byte)(packet.DestinationAddress != null ? DestinationAddressBit : 0);
            Result |= (byte)(packet.EndPoint != null ? EndPointCommandAddressBit : 0);
            Result |= (byte)(packet.DataLength != null ? DataLengthBit : 0);
            Result |= (byte)(packet.TransactionID != null ? TransactionIDBit : 0);
            Result |= (byte)(packet.ReturnStatus != null ? ReturnStatusBit : 0);
            Result |= (byte)(packet.HasSecondHeader ? ContinueBit : 0);

            return Result;
        }

        /// <summary>
        /// Builds the second flag byte from WantHeaderCRC and WantDataCRC; requesting both gives
        /// 0x03.
        /// </summary>
        private byte PacketToHeader2(GXPacket packet)
        {
            byte Result = 0x00;
            Result |= (byte)(packet.WantHeaderCRC ? HeaderChecksumBit : 0);
            Result |= (byte)(packet.WantDataCRC ? DataChecksumBit : 0);
            return Result;
        }
    }
}
