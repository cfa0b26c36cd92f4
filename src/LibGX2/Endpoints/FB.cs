/*
 * Frame-buffer endpoint packets. FP carries a frame as raw data, either set from the constructor
 * argument in PrepareData or taken from a received packet's Data after its ids are checked. GS is
 * a request with no payload.
 */
namespace LibGX2.Endpoints.FB
{
    public class FP : GXPacket
    {
        private byte[] _Frame;

        public FP(byte[] frame)
        {
            EndPoint = (ushort)eEndpoints.FB;
            Command = (ushort)eFBCommand.FP;
            _Frame = frame;
        }

        public FP(GXPacket packet)
        {
            packet.CheckID((ushort)eEndpoints.FB, (ushort)eFBCommand.FP);
            packet.Copy(this);
            _Frame = Data;
        }

        public override void PrepareData()
        {
            Data = _Frame;
        }
    }
    public class GS : GXPacket
    {
        public GS()
            : base()
        {
            EndPoint = (ushort)eEndpoints.FB;
            Command = (ushort)eFBCommand.GS;
        }
    }
}
