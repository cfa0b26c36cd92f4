namespace LibGX2.Endpoints.DV
{
	public class RE : GXPacket
	{
		public RE()
		{
			this.EndPoint = 0x4456;
			this.Command = 0x5245;
		}
	}
}
