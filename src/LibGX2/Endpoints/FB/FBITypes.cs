/*
 * Defines GMResponse, whose payload is ASCII key and value strings each ended by a zero byte, and
 * FGResponse, which exposes the raw payload as a frame.
 */
using System;
using System.Collections.Generic;

using System.Text;

namespace LibGX2.Endpoints.FB
{
    public class GMResponse : GXPacket
    {
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        public GMResponse()
        {
            ReturnStatus = eReturnStatus.StatusOK;
        }

        public GMResponse(GXPacket packet)
        {
            packet.Copy(this);
            string str = ASCIIEncoding.ASCII.GetString(packet.Data);
            string[] vals = str.Split("\0".ToCharArray());

            // The final terminator leaves an empty last element, so a well-formed payload splits
            // into an odd count. For example, "W\0640\0H\0480\0" gives W, 640, H, 480 and an empty
            // string: five elements and two pairs. An even count means a missing terminator and
            // throws.
            if ((vals.Length % 2) != 1)
                throw new GXDeserialisationException();

            for (int i = 0; i < (vals.Length/2); i++)
            {
                // Pairs with an empty key are skipped, and a repeated key keeps its last value.
                if (vals[i * 2] != "")
                {
                    Fields[vals[i * 2]] = vals[(i * 2) + 1];
                }
            }
        }

        private byte[] GetAsciiString(string value)
        {
            return ASCIIEncoding.ASCII.GetBytes(value);
        }

        /// <summary>
        /// Writes every key and value followed by a zero byte, the layout the packet constructor
        /// parses.
        /// </summary>
        public override void PrepareData()
        {
            List<byte> data = new List<byte>();

            foreach(string key in Fields.Keys)
            {
                data.AddRange(GetAsciiString(key));
                data.Add(0);
                data.AddRange(GetAsciiString(Fields[key]));
                data.Add(0);
            }

            Data = data.ToArray();
        }
    }

    public class FGResponse : GXPacket
    {
        public byte[] Frame
        {
            get
            {
                return Data;
            }
        }

        public FGResponse()
        {
            ReturnStatus = eReturnStatus.StatusOK;
        }

        public FGResponse(GXPacket packet)
        {
            packet.Copy(this);
        }
    }

}
