using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace LordeVan.Utilities
{
    /// <summary>
    /// Signature image conversions: SVG to BMP and JPG, and 1 bit per pixel images.
    /// </summary>
    public class ImageUtility : IDisposable
    {
        private static Exception Later()
        {
            return new NotImplementedException("ImageUtility comes with issues #5, #8 and #12.");
        }

        public byte[] SVGtoBMP(byte[] svg, bool allowTransparency) { throw Later(); }
        public byte[] SVGtoBMP(byte[] svg) { throw Later(); }
        public byte[] SVGtoBMP(string svg) { throw Later(); }
        public byte[] SVGtoBMP(string svg, bool allowTransparency) { throw Later(); }
        public byte[] SVGtoJPG(byte[] svg) { throw Later(); }
        public byte[] SVGtoJPG(string svg) { throw Later(); }
        public byte[] BMPtoJPG(byte[] bmp) { throw Later(); }
        public byte[] SVGtoBMP1bpp(byte[] svg) { throw Later(); }
        public byte[] SVGtoBMP1bpp(string svg) { throw Later(); }
        public Bitmap ConvertTo1Bpp(Bitmap img) { throw Later(); }
        public void SetIndexedPixel(int x, int y, BitmapData bmpData, bool pixel) { throw Later(); }
        public ImageCodecInfo GetEncoderInfo(string mimeType) { throw Later(); }
        public byte[] SVGtoJPG1bpp(byte[] svg) { throw Later(); }
        public byte[] SVGtoJPG1bpp(string svg) { throw Later(); }

        public void Dispose()
        {
        }
    }
}
