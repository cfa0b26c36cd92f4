/*
 * Encodes and decodes the endpoint list reply: a UInt16 count followed by that many entries, each
 * a UInt16 ID, a UInt16 version and a zero-terminated ASCII name. EndpointDefinition reads one
 * entry at an offset and reports its encoded length, so ELResponse can advance to the next entry.
 * PrepareData and GetByteStream write the same layout, and EL is the matching request packet.
 */
using System;
using System.Text;
using System.Collections.Generic;
using LibGX2;

namespace LibGX2.Endpoints
{
    namespace GX
    {
        public class ELResponse : GXPacket
        {
            public class EndpointDefinition
            {
                public UInt16 EndpointID;
                public UInt16 Version;
                public string EndpointName;

                /// <summary>
                /// Encoded size of this entry; it is set only by the parsing constructor.
                /// </summary>
                internal int ByteLength;

                public EndpointDefinition()
                {
                }

                /// <summary>
                /// Scans from idx+4 for the terminator. For example, an entry at idx 2 named "GX"
                /// has its ID at bytes 2-3, version at 4-5, name at 6-7 and zero at 8, so len is
                /// 8-2-4 = 2 and ByteLength is 7, which places the next entry at 9. With no zero
                /// byte, the name runs to the end of the data and ByteLength still counts one
                /// terminator.
                /// </summary>
                public EndpointDefinition(byte[] data, int idx)
                {
                    EndpointID = BitTools.ArrayToUInt16(data, idx);
                    Version = BitTools.ArrayToUInt16(data, idx + 2);

                    int i;

                    for (i = idx + 4; i < data.Length; i++)
                    {
                        if (data[i] == 0) 
                        { 
                            break; 
                        }
                    }

                    int len = i - idx - 4;
                    ByteLength = len + 4 + 1;

                    EndpointName = ASCIIEncoding.ASCII.GetString(data, idx + 4, len);
                }

                public byte[] GetByteStream()
                {
                    List<byte> OutData = new List<byte>();

                    byte[] nameBytes;
                    // A null name is written as just the terminator.
                    if (EndpointName == null) nameBytes = new byte[0];
                    else nameBytes = ASCIIEncoding.ASCII.GetBytes(EndpointName);

                    OutData.AddRange(BitTools.UInt16ToArray(EndpointID));
                    OutData.AddRange(BitTools.UInt16ToArray(Version));
                    OutData.AddRange(nameBytes);
                    OutData.Add(0);

                    return OutData.ToArray();
                }
            }

            public List<EndpointDefinition> Endpoints = new List<EndpointDefinition>();

            public ELResponse()
            {
                ReturnStatus = eReturnStatus.StatusOK;
            }
            public ELResponse(GXPacket Data)
            {
                // At least the two count bytes must be present; otherwise
                // GXDeserialisationException is thrown before anything is copied.
                if (Data.Data.Length >= 2)
                {
                    Data.Copy(this);
                    UInt16 numEps = BitTools.ArrayToUInt16(Data.Data, 0);
                    int idx = 2;
                    for (int i = 0; i < numEps; i++)
                    {
                        // Each entry needs 5 bytes from idx, four header bytes plus the
                        // terminator. A count larger than the data can hold therefore throws
                        // instead of reading past the end.
                        if (idx <= (Data.Data.Length - 5))
                        {
                            EndpointDefinition NewDef = new EndpointDefinition(Data.Data, idx);
                            idx += NewDef.ByteLength;
                            Endpoints.Add(NewDef);
                        }
                        else
                            throw new GXDeserialisationException();
                    }
                }
                else
                    throw new GXDeserialisationException();
            }

            /// <summary>
            /// The count is written from Endpoints.Count, so it always matches the entries that
            /// follow.
            /// </summary>
            public override void PrepareData()
            {
                List<byte> OutData = new List<byte>();

                OutData.AddRange(BitTools.UInt16ToArray((UInt16)Endpoints.Count));
                for (int i = 0; i < Endpoints.Count; i++)
                {
                    OutData.AddRange(Endpoints[i].GetByteStream());
                }

                Data = OutData.ToArray();
            }
        }
        public class EL : GXPacket
        {
            public EL()
            {
                EndPoint = (ushort)eEndpoints.GX;
                Command = (ushort)eGXCommands.EL;
            }

            public EL(GXPacket packet)
            {
                packet.CheckID((ushort)eEndpoints.GX, (ushort)eGXCommands.EL);
                packet.Copy(this);
            }
        }
    }
}
