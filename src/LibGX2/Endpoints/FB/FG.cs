namespace LibGX2.Endpoints.FB
{
	public class FG : GXPacket
	{
		public FG()
		{
			this.EndPoint = 0x4642;
			this.Command = 0x4647;
		}
	}
}
