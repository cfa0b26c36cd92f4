namespace LibGX2.Endpoints.DV
{
    public class XX : GXPacket
    {
        public XX()
        {
            EndPoint = (ushort)0x4456;
            Command = (ushort)0x5858;
        }
    }
}
