/*
 * Defines the DV endpoint's XX packet, whose constructor presets its endpoint and command codes.
 */
namespace LibGX2.Endpoints.DV
{
    public class XX : GXPacket
    {
        public XX()
        {
            EndPoint = (ushort)eEndpoints.DV;
            Command = (ushort)eDVCommand.XX;
        }
    }
}
