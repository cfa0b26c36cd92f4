/*
 * Converts a bitmap into a flat monochrome buffer with one byte per pixel, row by row. A pixel
 * whose red channel is zero becomes 255, and any other pixel becomes 0. The bitmap is locked for
 * direct pixel access during the scan and unlocked afterwards.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace FastBitmap
{
    public static class Buffers
    {
        public static byte[] GetMonochromeBuffer(Bitmap bmp)
        {
            byte[] data = new byte[bmp.Width * bmp.Height];
            FastBitmap fb = new FastBitmap(bmp);
            fb.LockBitmap();

            int c = 0;

            int w = bmp.Width;
            int h = bmp.Height;
            unsafe
            {
                for (int r = 0; r < h; r++)
                {
                    for (int p = 0; p < w; p++)
                    {
                        PixelData* pd = fb[p, r];
                        data[c++] = (byte)((pd->red == 0) ? 255 : 0);
                    }
                }
            }
            fb.UnlockBitmap();

            return data;
        }
    }
}
