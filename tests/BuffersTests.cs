using System.Drawing;
using Xunit;

namespace GX_Firmware_Upgrade.Tests
{
    public class BuffersTests
    {
        [Fact]
        public void MonochromeBufferHasOneByteAPixelOnWhereRedIsOff()
        {
            using (var picture = new Bitmap(3, 2))
            {
                using (Graphics g = Graphics.FromImage(picture))
                    g.Clear(Color.White);
                picture.SetPixel(1, 0, Color.Black);
                picture.SetPixel(2, 1, Color.Blue);
                picture.SetPixel(0, 1, Color.Red);

                // The 3×2 picture is read row by row. Black at (1,0) and blue at (2,1) have no red
                // and give 255; red and white give 0.
                Assert.Equal(new byte[] { 0, 255, 0, 0, 0, 255 }, FastBitmap.Buffers.GetMonochromeBuffer(picture));
            }
        }
    }
}
