/*
 * Packet types for the GX endpoint. Each one either builds an outgoing packet, setting endpoint
 * and command in its constructor and filling Data in PrepareData, or parses a received GXPacket,
 * checking it and calling Copy to take over its header fields before reading Data. EC carries a
 * 32-bit value and IF names an endpoint to query. The responses return a 32-bit value,
 * NUL-separated key and value strings, or a count-prefixed list of 16-bit command ids.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LibGX2.Endpoints.GX
{
    public class DV : GXPacket
    {
        public DV()
            : base()
        {
            EndPoint = (ushort)eEndpoints.GX;
            Command = (ushort)eGXCommands.DV;
        }

        public DV(GXPacket packet)
        {
            packet.CheckID((ushort)eEndpoints.GX, (ushort)eGXCommands.DV);
            packet.Copy(this);

        }
    }
    public class ECResponse : GXPacket
    {
        private uint _Value;


        public uint Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        public ECResponse()
            : base()
        {
            ReturnStatus = eReturnStatus.StatusOK;
        }
        /// <summary>
        /// Accepts any endpoint and command but needs exactly 4 data bytes, else throws
        /// GXDeserialisationException.
        /// </summary>
        public ECResponse(GXPacket packet)
        {
            packet.Copy(this);
            if (Data.Length == 4)
            {
                _Value = BitTools.ArrayToUInt32(Data, 0);
            }
            else
                throw new GXDeserialisationException();
        }

        public override void PrepareData()
        {
            Data = BitTools.UInt32ToArray(_Value);
        }
    }
    public class DVResponse : GXPacket
    {
        /// <summary>
        /// On parsing, a repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> Fields = new Dictionary<string, string>();


        public DVResponse()
            : base()
        {
            ReturnStatus = eReturnStatus.StatusOK;
        }

        /// <summary>
        /// Data is split on NUL, and since PrepareData ends every string with NUL, the split yields
        /// pairs plus one trailing empty part, so an even count throws. Example: the strings A, 1,
        /// B, 2, each followed by NUL, split into A, 1, B, 2 and an empty string: five parts, read
        /// as two pairs. Empty data gives one empty part and no fields, and pairs with an empty key
        /// are skipped.
        /// </summary>
        public DVResponse(GXPacket packet)
        {
            packet.Copy(this);
            string s = Encoding.ASCII.GetString(packet.Data);

            string[] parts = s.Split("\x0".ToCharArray());

            if(!(parts.Length%2 == 1))
                throw new GXDeserialisationException();
            for (int i = 0; i < parts.Length / 2; i++)
            {
                if (parts[i * 2] != "")
                {
                    Fields[parts[i * 2]] = parts[i * 2 + 1];
                }
            }

        }
        private byte[] GetAsciiString(string value)
        {
            return Encoding.ASCII.GetBytes(value);
        }
        /// <summary>
        /// Pairs come out in dictionary enumeration order, each string followed by a NUL.
        /// </summary>
        public override void PrepareData()
        {
            List<byte> data = new List<byte>();
            foreach (string s in Fields.Keys)
            {
                data.AddRange(GetAsciiString(s));
                data.Add(0);
                data.AddRange(GetAsciiString(Fields[s]));
                data.Add(0);
            }
            Data = data.ToArray();
        }

        
    }
    public class EC : GXPacket
    {
        private uint _Value;

        public uint Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        public EC(uint value)
            : base()
        {
            EndPoint = (ushort)eEndpoints.GX;
            Command = (ushort)eGXCommands.EC;
            _Value = value;
        }

        

        public override void PrepareData()
        {
            Data = BitTools.UInt32ToArray(_Value);
        }
    }


    public class IF : GXPacket
    {
        private ushort _QueryEndpoint;

        public ushort QueryEndpoint
        {
            get { return _QueryEndpoint; }
            set { _QueryEndpoint = value; }
        }

        public IF(GXPacket packet)
        {
            packet.CheckID((ushort)eEndpoints.GX, (ushort)eGXCommands.IF);
            // At least two data bytes are needed; the first two are read as the queried endpoint
            // id.
            packet.CheckDataLengthAtleast(2);

            packet.Copy(this);
            _QueryEndpoint = BitTools.ArrayToUInt16(packet.Data, 0);
        }

        public IF(ushort QueryEndpoint)
            : this(QueryEndpoint,null)
        { }
        /// <summary>
        /// TransactionID is nullable; the one-argument constructor passes null.
        /// </summary>
        public IF(ushort QueryEndpoint, ushort? transactionID)
            : base()
        { 
            EndPoint = (ushort)eEndpoints.GX;
            Command = (ushort)eGXCommands.IF;
            TransactionID = transactionID;
            _QueryEndpoint = QueryEndpoint;
        }

        public override void PrepareData()
        {
            Data = BitTools.UInt16ToArray(QueryEndpoint);
        }
    }
    public class IFResponse : GXPacket
    {
        public List<ushort> SupportedCommands = new List<ushort>();

        public IFResponse()
            : base()
        {
            ReturnStatus = eReturnStatus.StatusOK;
        }
        /// <summary>
        /// Writes a 2-byte count and then 2 bytes per command, so three commands give 8 bytes.
        /// </summary>
        public override void PrepareData()
        {
            
            List<byte> data = new List<byte>();
            data.AddRange(BitTools.UInt16ToArray((ushort)SupportedCommands.Count));
            for (int i = 0; i < SupportedCommands.Count; i++)
            {
                data.AddRange(BitTools.UInt16ToArray(SupportedCommands[i]));
            }
            Data = data.ToArray();
        }

        /// <summary>
        /// Requires StatusOK and a data length of exactly 2 + 2 x count; Copy runs only after both
        /// checks pass. Example: a count of 3 needs 8 bytes, and 7 or 9 bytes throws.
        /// </summary>
        public IFResponse(GXPacket data)
        {
            if (data.ReturnStatus != eReturnStatus.StatusOK)
            {
                throw new Exception("Woops?");
            }

            if (data.DataLength >= 2)
            {
                int nSupportedCommands = BitTools.ArrayToUInt16(data.Data, 0); 

                if (data.DataLength == nSupportedCommands * 2 + 2)
                {
                    data.Copy(this);
                    for (int i = 0; i < nSupportedCommands; i++)
                    {
                        SupportedCommands.Add(BitTools.ArrayToUInt16(data.Data, 2 + i * 2));
                    }
                }
                else
                    throw new Exception("Whoops?");
            }
            else
                throw new Exception("Whoops?");
        }
    }
}
