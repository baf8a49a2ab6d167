using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Provides utilities for working with images.
    /// </summary>
    public class ImageTools
    {
        #region Resize Image
        private static string _setupPath;

        /// <summary>
        /// Calculate the size an image fits into for a given height and width, while maintaining it's aspect ratio.
        /// </summary>
        /// <param name="img">Image to resize.</param>
        /// <param name="maxWidth">Target width of output image.</param>
        /// <param name="maxHeight">Target height of output image.</param>
        /// <returns>The size of the resized image</returns>
        private static Size ResizeWithAspectRatio(Image img, int maxWidth, int maxHeight)
        {
            // The smaller of the two scale factors is used so both sides fit. For a 1024x768 image
            // into 512x512 the factors are 0.5 and about 0.667, so 0.5 wins and the result is
            // 512x384.
            float ratio = new List<float>()
            {
                maxWidth/(float)img.Width,
                maxHeight/(float)img.Height,
            }.Min();

            // Floor keeps each side at or below the limit. For 1000x1 into 10x10 the ratio is
            // 0.01, giving 10x0, and a zero-sized Bitmap cannot be built later.
            Size fitSize = new Size((int)Math.Floor(img.Width * ratio), (int)Math.Floor(img.Height * ratio));
            return fitSize;
        }

        #endregion

        /// <summary>
        /// Generate a thumbnail image from another image, properly resizing the original.
        /// </summary>
        /// <param name="source">The original image</param>
        /// <param name="width">width of thumbnail</param>
        /// <param name="height">height of thumbnail</param>
        /// <returns>Base64String encoded thumbnail</returns>
        public static string GenerateThumbnailImageToSource(string source, int width, int height)
        {
            // GenerateThumbnailImage returns null when the source cannot be decoded or resized.
            var img = GenerateThumbnailImage(source, width, height);
            return DataCompression.ImageToCompressedBase64String(img);
        }

        /// <summary>
        /// Generate a thumbnail image from another image, properly resizing the original.
        /// </summary>
        /// <param name="source">The original image</param>
        /// <param name="size">size of thumbnail</param>
        /// <returns>Base64String encoded thumbnail</returns>
        public static string GenerateThumbnailImageToSource(string source, Size size)
        {
            return GenerateThumbnailImageToSource(source, size.Width, size.Height);
        }

        /// <summary>
        /// Resize an image to a requested size, and preserve it's Aspect Ratio.  This will produce an image with the 
        /// requested dimentions, but no more than that.
        /// </summary>
        /// <remarks>
        /// For example, resizing a 1024x768 image to a maxWidth and maxHeight of 512 will produce an image 512x384, 
        /// which will fit within a 512x512 image but no larger.
        /// </remarks>
        /// <param name="img">Image to resize.</param>
        /// <param name="maxWidth">Maximum Width of resulting image.</param>
        /// <param name="maxHeight">Maximum Height of resulting image.</param>
        /// <returns>An Image that fits within maxWidth and maxHeight</returns>
        public static Image ResizeImageAndPreserveAspectRatio(Image img, int maxWidth, int maxHeight)
        {
            var fitSize = ResizeWithAspectRatio(img, maxWidth, maxHeight);
            return ResizeImage(img, fitSize);
        }

        /// <summary>
        /// Resize an image to a requested size, and preserve it's Aspect Ratio.  This will produce an image with the 
        /// requested dimentions, but no more than that.
        /// </summary>
        /// <remarks>
        /// For example, resizing a 1024x768 image to a maxWidth and maxHeight of 512 will produce an image 512x384, 
        /// which will fit within a 512x512 image but no larger.
        /// </remarks>
        /// <param name="img">Image to resize.</param>
        /// <param name="size">Maximum Size of resulting image.</param>
        /// <returns>An Image that fits within maxWidith and maxHeight</returns>
        public static Image ResizeImageAndPreserveAspectRatio(Image img, Size size)
        {
            return ResizeImageAndPreserveAspectRatio(img, size.Width, size.Height);
        }

        /// <summary>
        /// Resize and Reformat an image
        /// </summary>
        /// <param name="image">Image to resize/reformat</param>
        /// <param name="width">New image width</param>
        /// <param name="height">New image height</param>
        /// <returns>formatted image</returns>
        public static Image ResizeImage(Image image, int width, int height)
        {
            // The whole source is drawn into this rectangle, so it is stretched to exactly width x
            // height whatever its aspect ratio.
            var rect = new Rectangle(0, 0, width, height);
            var newImage = new Bitmap(width, height);

            // Set the resolutions
            newImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var g = Graphics.FromImage(newImage))
            {
                // Set the smoothing mode
                g.CompositingMode = CompositingMode.SourceCopy;
                // SourceCopy plus high quality settings give the best resampling; alpha is copied
                // rather than blended over the empty bitmap.
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Wrap the image and draw a rectangle into graphics
                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors edge pixels when bicubic sampling reaches past the
                    // border, which avoids a faint halo along the edges of the result.
                    wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            // Make a rotable image
            var memoryStream = new MemoryStream();
            {
                // Re-encoding in the source's format and reloading gives the result the original
                // RawFormat instead of MemoryBmp, so GetImageFormat and SaveImage treat it as the
                // same kind of image.
                newImage.Save(memoryStream, image.RawFormat);

                // return a new image
                return Image.FromStream(memoryStream);
            }
        }

        /// <summary>
        /// Resize an image to a requested size.
        /// </summary>
        /// <remarks>This will not preserve an image's aspect ratio.</remarks>
        /// <param name="image">Image to resize</param>
        /// <param name="size">Dimensions of output image.</param>
        /// <returns>Resized image</returns>
        public static Image ResizeImage(Image image, Size size)
        {
            return ResizeImage(image, size.Width, size.Height);
        }

        /// <summary>
        /// Convert a base64 encoded string into an image, and resize it to fit within specified width/height
        /// image will not be resized larger than it's orignial size.
        /// </summary>
        /// <param name="source">base64 encoded image</param>
        /// <param name="width">requested image width</param>
        /// <param name="height">requested height width</param>
        /// <returns>System.Drawing.Image</returns>
        public static Image GenerateThumbnailImage(string source, int width, int height)
        {
            try
            {
                var img = DataCompression.ImageFromCompressedBase64String(source);

                // don't make the image bigger, only smaller
                if (img.Width <= width && img.Height <= height) return img;

                return ResizeImageAndPreserveAspectRatio(img, width, height);
            }
            catch (Exception)
            {
                // Any decode or resize failure yields null, so callers must check the result.
                return null;
            }
        }

        /// <summary>
        /// Convert a base64 encoded string into an image, and resize it to fit within specified width/height
        /// image will not be resized larger than it's orignial size.
        /// </summary>
        /// <param name="source">base64 encoded image</param>
        /// <param name="size">requested image width</param>
        /// <returns>System.Drawing.Image</returns>
        public static Image GenerateThumbnailImage(string source, Size size)
        {
            return GenerateThumbnailImage(source, size.Width, size.Height);
        }

        /// <summary>
        /// Helper function to find image encoding information
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Returns null when no installed encoder has this MIME type.
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(encoder => encoder.MimeType == mimeType);
        }

        /// <summary>
        /// Retrieves an image's format.
        /// This also provides a work around for anonymous funkyness in .net administration
        /// ImageFormat comparisons were silently failing in 1.1, but not 2.0
        /// </summary>
        /// <param name="img">Image to test for format</param>
        /// <returns>ImageFormat matching the format of an image</returns>
        public static ImageFormat GetImageFormat(Image img)
        {
            if (img == null)
                return null;

            // Maps RawFormat back to the shared static ImageFormat instances, so callers can
            // compare the result with == by reference. Unknown formats fall through and are
            // returned as is.
            if (ImageFormat.Jpeg.Equals(img.RawFormat)) return ImageFormat.Jpeg;
            if (ImageFormat.Png.Equals(img.RawFormat)) return ImageFormat.Png;
            if (ImageFormat.Gif.Equals(img.RawFormat)) return ImageFormat.Gif;
            if (ImageFormat.Tiff.Equals(img.RawFormat)) return ImageFormat.Tiff;
            if (ImageFormat.Bmp.Equals(img.RawFormat)) return ImageFormat.Bmp;
            if (ImageFormat.Icon.Equals(img.RawFormat)) return ImageFormat.Icon;
            if (ImageFormat.MemoryBmp.Equals(img.RawFormat)) return ImageFormat.MemoryBmp;
            if (ImageFormat.Emf.Equals(img.RawFormat)) return ImageFormat.Emf;
            if (ImageFormat.Exif.Equals(img.RawFormat)) return ImageFormat.Exif;
            if (ImageFormat.Wmf.Equals(img.RawFormat)) return ImageFormat.Wmf;

            return img.RawFormat;
        }

        private static string CoreSetupPath
        {
            get
            {
                // The path is cached only once it has been found. While the registry key or value
                // is missing this stays null, and the registry is read again on the next call.
                if (string.IsNullOrEmpty(_setupPath))
                {
                    var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup");
                    object path = null;
                    if (rk != null)
                    {
                        path = rk.GetValue("LdmainPath");
                    }
                    if (path != null)
                    {
                        _setupPath = path.ToString();
                    }
                }

                return _setupPath;
            }
        }

        private static bool SaveJpeg(string imagePath, Image img)
        {
            // EncodeJpeg returns a JPEG re-encoded at quality 100. For a non-JPEG image it returns
            // null.
            var encimage = EncodeJpeg(img);

            try
            {
                using (var bmp1 = new Bitmap(encimage))
                {
                    bmp1.Save(imagePath, ImageFormat.Jpeg);
                }
            }
            catch (Exception e)
            {
                var error = e.Message;
                // The fallback runs only for GDI+ errors. The file name (the text after the last
                // backslash) is written under the setup path, in the HighRes subfolder when the
                // original path contains "HighRes".
                if (error.Contains("GDI+"))
                {
                    var currentImageName = imagePath.Substring(imagePath.LastIndexOf("\\") + 1);
                    var ldmainPath = CoreSetupPath;
                    var ldPath = string.Empty;
                    if (imagePath.Contains(@"HighRes"))
                        ldPath = Path.Combine(ldmainPath, @"CyviVia\files\SWDPolicyImages\HighRes");
                    else
                        ldPath = Path.Combine(ldmainPath, @"CyviVia\files\SWDPolicyImages");

                    var savePath = string.Empty;
                    try
                    {
                        savePath = Path.Combine(ldPath, currentImageName);

                        // An existing file in the fallback folder is kept, and the call still
                        // reports success.
                        if (!File.Exists(savePath))
                        {
                            using (var bmp1 = new Bitmap(encimage))
                            {
                                bmp1.Save(savePath, ImageFormat.Jpeg);
                            }
                        }
                    }
                    catch (Exception fileEx)
                    {
                        var error1 = fileEx.Message;
                        return false;
                    }

                    return true;
                }
                return false;
            }

            return true;
        }

        private static Image EncodeJpeg(Image img)
        {
            if (img == null || ImageFormat.Jpeg != GetImageFormat(img))
                return null;

            var codec = GetEncoderInfo("image/jpeg");
            // Quality 100 requests the least lossy JPEG encoding.
            var parameter = new EncoderParameter(Encoder.Quality, 100L);
            var epar = new EncoderParameters(1) { Param = { [0] = parameter } };

            var memoryStream = new MemoryStream();
            {
                using (var bitmap = new Bitmap(img))
                {
                    bitmap.Save(memoryStream, codec, epar);
                    return Image.FromStream(memoryStream);
                }
            }
        }

        /// <summary>
        /// Saves an Image to disk
        /// </summary>
        /// <param name="imagePath">Disk path to write the image to</param>
        /// <param name="img">Image to save</param>
        /// <returns>true if saved, false otherwise</returns>
        public static bool SaveImage(string imagePath, Image img)
        {
            if (img == null || String.IsNullOrEmpty(imagePath)) return false;

            try
            {
                // JPEGs are re-encoded through SaveJpeg. Other formats are saved in their own
                // RawFormat through a Bitmap copy.
                if (ImageFormat.Jpeg == GetImageFormat(img))
                {
                    if (!SaveJpeg(imagePath, img)) return false;
                }
                else
                {
                    using (Bitmap bmp1 = new Bitmap(img))
                    {
                        bmp1.Save(imagePath, img.RawFormat);
                    }
                }
            }
            catch (Exception e)
            {
                var error = e.Message;
                if (error.Contains("GDI+"))
                {
                    var currentImageName = imagePath.Substring(imagePath.LastIndexOf("\\") + 1);
                    var ldmainPath = CoreSetupPath;
                    // The fallback writes to SWDPolicyImages and also to its HighRes subfolder.
                    // The base copy is overwritten, but the HighRes copy is written only when
                    // absent.
                    var ldPath = Path.Combine(ldmainPath, @"CyviVia\files\SWDPolicyImages");

                    var savePath = string.Empty;
                    try
                    {
                        savePath = Path.Combine(ldPath, currentImageName);

                        if (ImageFormat.Jpeg == GetImageFormat(img))
                        {
                            SaveJpeg(savePath, img);

                            savePath = Path.Combine(ldPath, @"HighRes", currentImageName);

                            if (!File.Exists(savePath))
                            {
                                SaveJpeg(savePath, img);
                            }
                        }
                        else
                        {
                            using (var bmp1 = new Bitmap(img))
                            {
                                bmp1.Save(savePath, img.RawFormat);

                                savePath = Path.Combine(ldPath, @"HighRes", currentImageName);

                                if (!File.Exists(savePath))
                                {
                                    bmp1.Save(savePath, img.RawFormat);
                                }
                            }
                        }

                    }
                    catch (Exception fileEx)
                    {
                        var error1 = fileEx.Message;
                        return false;
                    }

                    return true;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads in Image from disk
        /// </summary>
        /// <param name="imagePath">Path of image on disk</param>
        /// <returns>Image if loadable, null if not</returns>
        public static Image LoadImage(string imagePath)
        {
            if (String.IsNullOrEmpty(imagePath)) return null;

            try
            {
                // The second parameter forces image to load without caching the underlying file handle
                // this is important if one wants to write back to that same file.
                return Image.FromFile(imagePath, true);
            }
            catch (Exception e)
            {
                var error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// encode an image as a byte array
        /// </summary>
        /// <param name="img">Image to encode in bytes</param>
        /// <returns>binary byte array of image</returns>
        public static byte[] ImageBytes(Image img)
        {
            if (img == null) return null;

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {

                    // Saving a Bitmap copy avoids saving the source image directly.
                    Bitmap bmp = new Bitmap(img);

                    // Good for snaphots, but some formats might not be supported on saving
                    // Fall back to bitmap
                    try
                    {
                        // Some formats from GetImageFormat, such as MemoryBmp, have no encoder. In
                        // that case the bytes are written as BMP instead.
                        bmp.Save(ms, GetImageFormat(img));
                    }
                    catch (Exception)
                    {
                        bmp.Save(ms, ImageFormat.Bmp);
                    }

                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Convert binary image into image
        /// </summary>
        /// <param name="imageBytes">Binary image as array of bytes</param>
        /// <returns>Image extracted from bytes</returns>
        public static Image ImageFromBytes(byte[] imageBytes)
        {
            if (imageBytes == null) return null;

            try
            {
                MemoryStream ms = new MemoryStream(imageBytes);
                {
                    // The second argument asks GDI+ to validate the image data while loading.
                    return Image.FromStream(ms, true);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Convert an Image into a Base64String.  Base 64 strings can be placed within XML documents, 
        /// or stored as simple strings in a SQL database.
        /// </summary>
        /// <remarks>
        /// Follow this pattern when referencing 64 encoded image in HTML.
        /// strResult & "src=""data:image/png;base64," & strImgBase64toString & """
        /// Legacy versions of IE (earlier than 7.0) do NOT support Base64 encoding.
        /// </remarks>
        /// <param name="img">Image to convert to Base64 string</param>
        /// <returns>A base64 string as a valid image.</returns>
        public static string ToBase64String(Image img)
        {
            // A null image, and any failure below, both yield an empty string rather than null.
            if (img == null) return string.Empty;

            try
            {
                string resultStr = string.Empty;

                Bitmap b = new Bitmap(img);
                MemoryStream ms = new MemoryStream();

                b.Save(ms, GetImageFormat(img));
                ms.Position = 0;
                byte[] bmpBytes = ms.ToArray();
                ms.Close();
                resultStr = Convert.ToBase64String(bmpBytes);
                bmpBytes = null;

                return resultStr;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Convert a BASE64 encoded string into an Image
        /// </summary>
        /// <param name="encodedImage">BASE64 encoded image</param>
        /// <returns>Image</returns>
        public static Image FromBase64String(string encodedImage)
        {
            if (String.IsNullOrEmpty(encodedImage)) return null;

            try
            {
                Image imgResult = null;

                byte[] imgBytes = Convert.FromBase64String(encodedImage);
                MemoryStream memStream = new MemoryStream(imgBytes);
                {
                    imgResult = Image.FromStream(memStream);
                }
                return imgResult;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        ///  Convert a byte array to an Image
        /// </summary>
        /// <param name="imageBytes">Starting byte array</param>
        /// <returns>Image</returns>
        private static Image ByteArrayToImage(byte[] imageBytes)
        {
            MemoryStream ms = new MemoryStream(imageBytes);
            {
                return Image.FromStream(ms);
            }
        }

        /// <summary>
        /// Creates a plain 56x56 white image to use as a default return value
        /// </summary>
        /// <returns>56x56 white image</returns>
        private static Image BlankWhiteImage()
        {
            // SetPixel is called once per pixel, 56 x 56 = 3136 calls.
            var img = new Bitmap(56, 56);
            for (int i = 0; i < 56; i++)
            {
                for (int j = 0; j < 56; j++)
                {
                    img.SetPixel(i, j, Color.White);
                }
            }

            return img;
        }

        /// <summary>
        /// Retrieve an image from the provider URL
        /// </summary>
        /// <param name="url">The URL of the image we are trying to retrieve</param>
        /// <param name="bReturnNullOnException">Will return NULL if image can't be found, otherwise will return a 56x56 blank white image</param>
        /// <returns>Image if successful, white image or null if not</returns>
        public static Image GetImageFromImageURL(string url, bool bReturnNullOnException = false)
        {
            if (!String.IsNullOrEmpty(url))
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        // Sends the current Windows credentials, for servers that need integrated
                        // authentication.
                        wc.UseDefaultCredentials = true;
                        return ByteArrayToImage(wc.DownloadData(url));
                    }
                    catch (Exception)
                    {
                        // The flag applies only to download or decode failures.
                        return ((bReturnNullOnException) ? null : BlankWhiteImage());
                    }
                }
            }

            // An empty URL always yields the blank white image, whatever the flag says.
            return BlankWhiteImage();
        }
    }
}
