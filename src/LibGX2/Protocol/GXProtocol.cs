/*
 * Sends and receives GXPackets over a stream through a SlipStream wrapper. WritePacket serializes
 * a packet, writes it and flushes. ReadPacket collects bytes until SlipStream.ReadByte returns a
 * negative value, which ends the packet, then deserializes them.
 */
using System;
using System.IO;

namespace LibGX2
{
    public class GXProtocol
    {
        Stream _Stream;
        SlipStream _SlipStream;
        byte[] EOP = new byte[] { 0xC0 };
        GXPacketSerializer _Serializer;

        public GXProtocol(Stream stream)
        {
            _Stream = stream;
            _SlipStream = new SlipStream(_Stream);

            _Serializer = new GXPacketSerializer();
            
        }

        public void WritePacket(GXPacket packet)
        {
            byte[] d = _Serializer.Serialize(packet);
            _SlipStream.Write(d,0,d.Length);
            _SlipStream.Flush();
        }


        Random R = new Random();
        
        public Object Parent = null;
        private bool _Disconnected = false;

        /// <summary>
        /// Reflects only the last ReadByte result; because a read ends on -1, it reads true after
        /// every ReadPacket call.
        /// </summary>
        public bool Disconnected
        {
            get { return _Disconnected; }
        }

        
        public GXPacket ReadPacket()
        {

            // Packets up to 51200 bytes are kept. Extra bytes are still read and dropped until the
            // packet ends, then GXDeserialisationException is thrown.
            byte[] Buf = new byte[51200];

            int n;

            int ptr = 0;
            bool overflow = false;
            do
            {
               n = _SlipStream.ReadByte();
                
                if (n == -1)
                    _Disconnected = true;
                else
                    _Disconnected = false;

                if (n >= 0)
                {
                    if (ptr < Buf.Length)
                        Buf[ptr++] = (byte)n;
                    else
                        overflow = true;
                }
            }
            while (n >= 0);

            if (overflow)
                throw new GXDeserialisationException();
                        
            byte[] Data = new byte[ptr];
            Array.Copy(Buf, Data, Data.Length);
            
             
            // An empty read returns null rather than calling Deserialize.
            if (Data.Length > 0)
            {
                return _Serializer.Deserialize(Data);
            }
            return null;
        }

    }
}
