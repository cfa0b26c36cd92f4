/*
 * Parses the property reply only when byte 0 is 0x01. Width comes big-endian from bytes 1–2 and
 * height from bytes 3–4, so 0x00, 0xF0 gives 240, and byte 7 is the backlight type. Otherwise
 * every value stays zero.
 */
namespace LibGX
{
	public class LcdProps
	{
		#region Private Members
		private int _Width;
		private int _Height;
		private eBacklightType _BackLight;
		#endregion
		#region Public Members
		public eBacklightType BackLight { get { return _BackLight; } }
		public int Width { get { return _Width; } }
		public int Height { get { return _Height; } }
		#endregion
		#region Constructors
		public LcdProps(byte[] PropsArray)
		{
			if (PropsArray[0] == 0x01)
			{
				_Width = (PropsArray[1] << 8) | (PropsArray[2]);
				_Height = (PropsArray[3] << 8) | (PropsArray[4]);
				_BackLight = (eBacklightType)PropsArray[7];
			}
		}
		#endregion
	}
}
