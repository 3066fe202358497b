/*
 * Turns SVG signatures into BMP or JPG bytes, optionally reduced to black and white. Render draws
 * the SVG and, unless transparency is kept, flattens it onto white. ConvertTo1Bpp thresholds each
 * pixel into a 1-bit bitmap through SetIndexedPixel. Save encodes any of these bitmaps to a byte
 * array. The byte-array overloads decode UTF-8 and pass the text to the string versions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Svg;

namespace LordeVan.Utilities
{
    /// <summary>
    /// Signature image conversions: SVG drawn (Svg library, System.Drawing) to BMP or JPG, on white
    /// unless transparency is kept, and black and white (1 bit per pixel) versions.
    /// </summary>
    public class ImageUtility : IDisposable
    {
        private static Bitmap Render(string svg, bool allowTransparency)
        {
            // The bitmap takes its size from the SVG document.
            Bitmap drawn = SvgDocument.FromSvg<SvgDocument>(svg).Draw();
            if (allowTransparency) return drawn;
            // Drawing onto a 24-bit bitmap cleared to white removes the alpha channel, so
            // transparent areas come out white.
            var flat = new Bitmap(drawn.Width, drawn.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(flat))
            {
                g.Clear(Color.White);
                g.DrawImage(drawn, 0, 0, drawn.Width, drawn.Height);
            }
            // The drawn bitmap is disposed here because only the flattened copy is returned.
            drawn.Dispose();
            return flat;
        }

        private static byte[] Save(Image image, ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, format);
                return stream.ToArray();
            }
        }

        public byte[] SVGtoBMP(string svg, bool allowTransparency)
        {
            // The bitmap is disposed once it has been encoded; the caller gets only the bytes.
            using (Bitmap bitmap = Render(svg, allowTransparency)) return Save(bitmap, ImageFormat.Bmp);
        }

        public byte[] SVGtoBMP(string svg) { return SVGtoBMP(svg, false); }
        public byte[] SVGtoBMP(byte[] svg, bool allowTransparency) { return SVGtoBMP(Encoding.UTF8.GetString(svg), allowTransparency); }
        public byte[] SVGtoBMP(byte[] svg) { return SVGtoBMP(svg, false); }

        public byte[] SVGtoJPG(string svg)
        {
            using (Bitmap bitmap = Render(svg, false)) return Save(bitmap, ImageFormat.Jpeg);
        }

        public byte[] SVGtoJPG(byte[] svg) { return SVGtoJPG(Encoding.UTF8.GetString(svg)); }

        public byte[] BMPtoJPG(byte[] bmp)
        {
            // GDI+ needs the source stream to stay open for the bitmap's lifetime, so the stream
            // is disposed after the bitmap.
            using (var stream = new MemoryStream(bmp))
            using (var bitmap = new Bitmap(stream)) return Save(bitmap, ImageFormat.Jpeg);
        }

        public byte[] SVGtoBMP1bpp(string svg)
        {
            using (Bitmap bitmap = Render(svg, false))
            using (Bitmap mono = ConvertTo1Bpp(bitmap)) return Save(mono, ImageFormat.Bmp);
        }

        public byte[] SVGtoBMP1bpp(byte[] svg) { return SVGtoBMP1bpp(Encoding.UTF8.GetString(svg)); }

        /// <summary>
        /// A JPG of the black and white image (JPG holds no 1 bit images, so it is saved in colour).
        /// </summary>
        public byte[] SVGtoJPG1bpp(string svg)
        {
            using (Bitmap bitmap = Render(svg, false))
            using (Bitmap mono = ConvertTo1Bpp(bitmap))
            using (var colour = new Bitmap(mono.Width, mono.Height, PixelFormat.Format24bppRgb))
            {
                // Drawing the 1-bit image onto a 24-bit bitmap gives the JPEG encoder a format it
                // accepts.
                using (Graphics g = Graphics.FromImage(colour)) g.DrawImage(mono, 0, 0, mono.Width, mono.Height);
                return Save(colour, ImageFormat.Jpeg);
            }
        }

        public byte[] SVGtoJPG1bpp(byte[] svg) { return SVGtoJPG1bpp(Encoding.UTF8.GetString(svg)); }

        /// <summary>Pixels darker than half brightness become black, the rest white.</summary>
        public Bitmap ConvertTo1Bpp(Bitmap img)
        {
            // A new 1-bit bitmap starts with all bits clear, which is palette entry 0.
            var result = new Bitmap(img.Width, img.Height, PixelFormat.Format1bppIndexed);
            BitmapData data = result.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
            try
            {
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = 0; x < img.Width; x++)
                    {
                        Color c = img.GetPixel(x, y);
                        // Alpha below 128 counts as white; otherwise the brightness threshold
                        // decides. Grey 128,128,128 has brightness of about 0.502 and becomes
                        // white, while 127,127,127 is about 0.498 and becomes black. Render
                        // already removes alpha, so the alpha test only matters for direct
                        // callers.
                        SetIndexedPixel(x, y, data, c.A < 128 || c.GetBrightness() >= 0.5f);
                    }
                }
            }
            finally
            {
                // Unlocking in finally releases the bits even when reading a pixel throws.
                result.UnlockBits(data);
            }
            return result;
        }

        /// <summary>Sets (true: palette entry 1, white) or clears one pixel of 1 bit image data.</summary>
        public void SetIndexedPixel(int x, int y, BitmapData bmpData, bool pixel)
        {
            // Eight pixels share a byte, and the leftmost pixel is in the high bit. For x = 13, y
            // = 2 and stride 4, the index is 2·4 + 1 = 9 and the mask is 0x80 >> 5 = 0x04.
            int index = y * bmpData.Stride + (x >> 3);
            byte value = Marshal.ReadByte(bmpData.Scan0, index);
            byte mask = (byte)(0x80 >> (x & 0x7));
            // Only the masked bit is changed, so the other seven pixels in the byte keep their
            // values.
            value = pixel ? (byte)(value | mask) : (byte)(value & (mask ^ 0xff));
            Marshal.WriteByte(bmpData.Scan0, index, value);
        }

        public ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // The MIME type must match exactly, case included. When no encoder matches, the result
            // is null.
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == mimeType);
        }

        public void Dispose()
        {
        }
    }
}
