/*
 * Packet type whose constructor presets the FB endpoint and GM command codes.
 */
namespace LibGX2.Endpoints.FB
{
    public class GM : GXPacket
    {
        public  GM()
        {
            EndPoint = (ushort)eEndpoints.FB;
            Command = (ushort)eFBCommand.GM;
        }
    }
}
