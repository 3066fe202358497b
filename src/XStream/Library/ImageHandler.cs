using System;
using System.Drawing;
using System.Drawing.Imaging;
using LordeVan.Utilities;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Thin wrappers over ImageUtility; each call creates and disposes its own ImageUtility, so no
    /// state is shared between conversions.
    /// </summary>
    public class ImageHandler
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ImageHandler));
        private static notLog4Net Log { get { return _log; } }


        #region Constructors

        public ImageHandler()
        {
            Initialize();
        }

        #endregion

        private void Initialize()
        {
        }
        

        #region New ImageUtility Methods

        /// <summary>
        /// Gets a Byte[] of the original image and converts the image to a bitmap (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="bytImageBytes">The byte array of the original image.</param>
        /// <param name="blnAllowTransparency">Indicates if transparency should be kept.</param>
        /// <returns>An array of bytes of the bmp image.</returns>
        public byte[] SVGtoBMP(byte[] bytImageBytes, bool blnAllowTransparency)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP(bytImageBytes, blnAllowTransparency);
            }
        }

        public string ConvertImage(string strImageTypeFrom, string strImageTypeTo, string strImagePath, string strImageName)
        {
            string sImageConvertPath = LordeVan.XStream.Library.Properties.Settings.Default.ImageConvertPath;
            // convert.exe must exist under ImageConvertPath; if it is missing, an error message is
            // returned instead of throwing.
            if (!System.IO.File.Exists(sImageConvertPath + System.IO.Path.DirectorySeparatorChar + "convert.exe"))
            {
                string message = "ImageMagik Not found at " + sImageConvertPath;
                _log.Error(message);
                return message;
            }
            try
            {
                // Paths are joined with a directory separator, so strImagePath must not end in one
                // and the type strings are used as file extensions without a dot.
                string imgPath = strImagePath + System.IO.Path.DirectorySeparatorChar + strImageName + "." + strImageTypeFrom;
                string strConvertedImagePath = strImagePath + System.IO.Path.DirectorySeparatorChar + strImageName + "." + strImageTypeTo;
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo.FileName = sImageConvertPath + System.IO.Path.DirectorySeparatorChar + "convert";
                    // The paths are wrapped in quotes so that paths containing spaces reach
                    // convert as single arguments.
                    proc.StartInfo.Arguments = "-type truecolor -quality 100 -colorspace rgb -density 72 \"" + imgPath + "\" \"" + strConvertedImagePath + "\"";
                    proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    // The wait has no timeout, so a hung convert blocks this thread; a non-zero exit
                    // code is a failed conversion.
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        throw new Exception("convert exited with code " + proc.ExitCode);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "Error in the Conversion Process";
                _log.Error(message, ex);
                return message;
            }
            return "Success";
        }

        /// <summary>
        /// Gets a Byte[] of the original image and converts the image to a bitmap (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="bytImageBytes">The byte array of the original image.</param>
        /// <returns>An array of bytes of the bmp image.</returns>
        public byte[] SVGtoBMP(byte[] bytImageBytes)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP(bytImageBytes);
            }
        }

        /// <summary>
        /// Gets a string of the original image and converts the image to a bitmap (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="strImageString">The string of the original image.</param>
        /// <returns>An array of bytes of the bmp image.</returns>
        public byte[] SVGtoBMP(string strImageString)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP(strImageString);
            }
        }

        /// <summary>
        /// Gets a string of the original image and converts the image to a bitmap (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="strImageString">The string of the original image.</param>
        /// <param name="blnTransparency">Indicates if transparency should be kept.</param>
        /// <returns>An array of bytes of the bmp image.</returns>
        public byte[] SVGtoBMP(string strImageString, bool blnTransparency)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP(strImageString, blnTransparency);
            }
        }

        /// <summary>
        /// Gets a Byte[] of the original image and converts the image to an jpg (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="bytImageBytes">The byte array of the original image.</param>
        /// <returns>An array of bytes of the jpg image.</returns>
        public byte[] SVGtoJPG(byte[] bytImageBytes)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoJPG(bytImageBytes);
            }
        }

        public byte[] BMPtoJPG(byte[] bytImageBytes)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.BMPtoJPG(bytImageBytes);
            }
        }

        /// <summary>
        /// Gets a string of the original image and converts the image to a jpg (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="strImageString">The string of the original image.</param>
        /// <returns>An array of bytes of the jpg image.</returns>
        public byte[] SVGtoJPG(string strImageString)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoJPG(strImageString);
            }
        }
        /// <summary>
        /// Gets a Byte[] of the original image and converts the image to a 1pp monochrome image.
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="bytImageBytes">The byte array of the original image.</param>
        /// <returns>An array of bytes of the monochrome bmp image.</returns>
        public byte[] SVGtoBMP1bpp(byte[] bytImageBytes)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP1bpp(bytImageBytes);
            }
        }

        /// <summary>
        /// Gets a string of the original image and converts the image to a 1pp monochrome image.
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="strImageString">The string of the original image.</param>
        /// <returns>An array of bytes of the monochrome bmp image.</returns>
        public byte[] SVGtoBMP1bpp(string strImageString)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoBMP1bpp(strImageString);
            }
        }

        private Bitmap ConvertTo1Bpp(Bitmap img)
        {
            using (ImageUtility utility = new ImageUtility())
            {
                // The returned Bitmap is created before the utility is disposed and is owned by
                // the caller.
                return utility.ConvertTo1Bpp(img);
            }
        }

        private void SetIndexedPixel(int x, int y, BitmapData bmpData, bool blnPixel)
        {
            using (ImageUtility utility = new ImageUtility())
            {
                utility.SetIndexedPixel(x, y, bmpData, blnPixel);
            }
        }

        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            using (ImageUtility utility = new ImageUtility())
            {
                return utility.GetEncoderInfo(mimeType);
            }
        }

        /// <summary>
        /// Gets a Byte[] of the original image and converts the image to a jpg (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="bytImageBytes">The byte array of the original image.</param>
        /// <returns>An array of bytes of the jpg image.</returns>
        public byte[] SVGtoJPG1bpp(byte[] bytImageBytes)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoJPG1bpp(bytImageBytes);
            }
        }

        /// <summary>
        /// Gets a string of the original image and converts the image to a jpg (lossy regardless) 
        /// and will return Byte[] of the new image. 
        /// </summary>
        /// <param name="strImageString">The string of the original image.</param>
        /// <returns>An array of bytes of the jpg image.</returns>
        public byte[] SVGtoJPG1bpp(string strImageString)
        {
            using (ImageUtility img = new ImageUtility())
            {
                return img.SVGtoJPG1bpp(strImageString);
            }
        }

        #endregion
    }
}
