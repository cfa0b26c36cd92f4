namespace LibGX2.Endpoints.FB
{
    public class GM : GXPacket
    {
        public  GM()
        {
            EndPoint = 0x4642;
            Command = 0x474D;
        }
    }
}
