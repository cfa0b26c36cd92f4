using System.Drawing;
using System.Drawing.Imaging;

namespace FastBitmap
{
    /// <summary>
    /// One 24-bit pixel as it stands in a locked bitmap.
    /// </summary>
    public struct PixelData
    {
        /// <summary>
        /// Field order blue, green, red matches how a Format24bppRgb pixel is laid out in memory.
        /// </summary>
        public byte blue;
        public byte green;
        public byte red;
    }

    /// <summary>
    /// Direct access to the pixels of a bitmap, locked as 24 bits a pixel.
    /// </summary>
    public unsafe class FastBitmap
    {
        private Bitmap _Bitmap;
        private BitmapData _BitmapData;
        private byte* _Base;

        public FastBitmap(Bitmap bitmap)
        {
            _Bitmap = bitmap;
        }

        public void LockBitmap()
        {
            Rectangle bounds = new Rectangle(0, 0, _Bitmap.Width, _Bitmap.Height);
            _BitmapData = _Bitmap.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            _Base = (byte*)_BitmapData.Scan0.ToPointer();
        }

        public void UnlockBitmap()
        {
            _Bitmap.UnlockBits(_BitmapData);
            _BitmapData = null;
            _Base = null;
        }

        public PixelData* this[int x, int y]
        {
            // Rows step by Stride, not Width*3, because GDI+ pads rows to 4 bytes. Width 10 gives
            // 30 bytes, stride 32. Only valid between LockBitmap and UnlockBitmap.
            get { return (PixelData*)(_Base + y * _BitmapData.Stride + x * sizeof(PixelData)); }
        }
    }
}
