/*
 * Defines the GM and FW request packets with fixed endpoint and command numbers. The parameterless
 * constructors build an outgoing request. The packet constructors check the identifiers with
 * CheckID and then copy the packet's contents into the new object.
 */
namespace LibGX2
{
    namespace Endpoints
    {
        namespace FB
        {
            #region Transactional
            /// <summary>
            /// GXDisplay.ReadProps sends this request and parses its reply with GMResponse.
            /// </summary>
            public class GM : GXPacket
            {
                public GM()
                {
                    EndPoint = 0xC0C0;
                    Command = 0xbdb3;
                }

                public GM(GXPacket packet)
                {
                    packet.CheckID(0xC0C0, 0xbdb3);
                    packet.Copy(this);
                }
            }

            public class FW : GXPacket
            {
                public FW()
                {
                    EndPoint = 0xC0C0;
                    Command = 0xAA9D;
                }

                public FW(GXPacket packet)
                {
                    packet.CheckID(0xC0C0, 0xAA9D);
                    packet.Copy(this);
                }
            }
            #endregion

            #region Response Packing

            #endregion
        }
    }
}
