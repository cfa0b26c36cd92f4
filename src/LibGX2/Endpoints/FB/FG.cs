/*
 * A packet preset with the FB endpoint and its FG command codes.
 */
namespace LibGX2.Endpoints.FB
{
	public class FG : GXPacket
	{
		public FG()
		{
			this.EndPoint = (ushort)eEndpoints.FB;
			this.Command = (ushort)eFBCommand.FG;
		}
	}
}
