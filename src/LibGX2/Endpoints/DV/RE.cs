/*
 * A packet preset with the DV endpoint and its RE command codes.
 */
namespace LibGX2.Endpoints.DV
{
	public class RE : GXPacket
	{
		public RE()
		{
			this.EndPoint = (ushort)eEndpoints.DV;
			this.Command = (ushort)eDVCommand.RE;
		}
	}
}
