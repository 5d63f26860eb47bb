using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Web.Mvc;
using Umbraco.Web;
using Umbraco.Web.WebApi;

/*Umbraco 7 HTML 5 Drag and Drop Uploader
 * 
 * ImageHelpers.cs
 * 
 * This class resizes and compresses images
 * 
 */

public class ImageProcessing
{
    /// <summary>
    /// Resizes an image stream and returns a new stream to the resized image.
    /// It uses the build in GDI+ library, very simple but keeps EXIF meta data.
    /// If the image is smaller than the supplied size it just returns the original file stream
    /// </summary>
    /// <param name="fileStream"></param>
    /// <param name="targetSize"></param>
    /// <returns></returns>
    public Stream Resize(Stream fileStream, Size targetSize)
    {
        Bitmap objBitmap = null;
        Graphics objGraphics = null;
        Image objImage = null;
        MemoryStream objStream = null;
        if (fileStream.CanSeek) fileStream.Seek(0, SeekOrigin.Begin);
        try
        {

            objImage = System.Drawing.Image.FromStream(fileStream);

            // An image already within both bounds is still redrawn at its own size and re-encoded.
            // A new stream is returned either way.
            if (objImage.Width <= targetSize.Width && objImage.Height <= targetSize.Height)
            {

                objBitmap = new System.Drawing.Bitmap(objImage.Width, objImage.Height);
                objGraphics = System.Drawing.Graphics.FromImage(objBitmap);

                objGraphics.DrawImage(objImage, new Rectangle(0, 0, objImage.Width, objImage.Height));

                objStream = new MemoryStream();
                // Saving with RawFormat keeps the uploaded format instead of switching to GDI+'s
                // default.
                objBitmap.Save(objStream, objImage.RawFormat);
            }
            else
            {
                var newSize = CalculateNewSize(objImage.Size, targetSize);

                objBitmap = new System.Drawing.Bitmap(newSize.Width, newSize.Height);
                objGraphics = System.Drawing.Graphics.FromImage(objBitmap);
                objGraphics.DrawImage(objImage, new Rectangle(0, 0, newSize.Width, newSize.Height));

                objStream = new MemoryStream();
                objBitmap.Save(objStream, objImage.RawFormat);
            }

        }
        finally
        {
            // Graphics is released before the bitmap it draws on, and the source image last. Each
            // is null-checked because the decode may have failed part way.
            if (objGraphics != null)
            {
                objGraphics.Dispose();
            }
            if (objBitmap != null)
            {
                objBitmap.Dispose();
            }
            if (objImage != null)
            {
                objImage.Dispose();
            }

        }

        // Rewinds so callers can read the result from the start.
        if(objStream != null) objStream.Seek(0, SeekOrigin.Begin);
        return objStream;
    }

    /// <summary>
    /// Changes the quality of a fil stream to maximum 95% of an jpeg image
    /// if any other image type just returns the original file stream
    /// </summary>
    /// <param name="fileStream"></param>
    /// <returns></returns>
    public Stream ChangeQuality(Stream fileStream)
    {

        Image objImage = null;

        ImageCodecInfo objCodecInfo = null;

        MemoryStream objStream = null;
        if (fileStream.CanSeek) fileStream.Seek(0, SeekOrigin.Begin);
        try
        {
            objImage = System.Drawing.Image.FromStream(fileStream);

            // Looks up the encoder matching the decoded format. Only the JPEG branch below uses
            // it.
            objCodecInfo = GetEncoder(objImage.RawFormat);

            // Only JPEG is re-encoded, at quality 95. For every other format the input stream is
            // returned unchanged.
            if ((objImage.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid))
            {

                EncoderParameters objEncoderParameters = new EncoderParameters(1);

                objEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 95L);

                objStream = new MemoryStream();

                objImage.Save(objStream, objCodecInfo, objEncoderParameters);

            }

        }

        finally
        {
            if (objImage != null)
            {
                objImage.Dispose();
            }

        }

        if (objStream != null) objStream.Seek(0, SeekOrigin.Begin);
        // The returned input stream is left positioned after the decode, so callers must rewind it
        // before reading.
        return objStream ?? fileStream;
    }

    /// <summary>
    /// Finds a ImageEncoder for the format, needed to keep EXIF metadata
    /// </summary>
    /// <param name="format"></param>
    /// <returns></returns>
    private ImageCodecInfo GetEncoder(ImageFormat format)
    {

        // Encoders are matched by FormatID against the format guid. The result is null when no
        // installed encoder matches.
        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();


        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
            {

                return codec;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the image format of an image file
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public ImageFormat GetImageFormat(string file)
    {


        Exception ex = new Exception("Unsupported file type. These files are supported (*.gif, *.jpg, *.png)");

        Image objImage = null;

        try
        {
            // Returns null both for a file that cannot be loaded and for any format other than the
            // five listed.
            objImage = Image.FromFile(file);

            if ((ImageFormat.Gif.Equals(objImage.RawFormat)))
            {

                return ImageFormat.Gif;

            }

            if ((ImageFormat.Jpeg.Equals(objImage.RawFormat)))
            {

                return ImageFormat.Jpeg;

            }

            if ((ImageFormat.Png.Equals(objImage.RawFormat)))
            {

                return ImageFormat.Png;

            }

            if ((ImageFormat.Tiff.Equals(objImage.RawFormat)))
            {

                return ImageFormat.Tiff;

            }

            if ((ImageFormat.Bmp.Equals(objImage.RawFormat)))
            {

                return ImageFormat.Bmp;

            }



            return null;

        }

        catch (Exception)
        {

            return null;

        }

        finally
        {
            if (objImage != null)
            {
                objImage.Dispose();
            }

        }


    }

    /// <summary>
    /// Calculates an target size by a source size and target size
    /// </summary>
    /// <param name="sourceSize"></param>
    /// <param name="targetSize"></param>
    /// <returns></returns>
    public Size CalculateNewSize(Size sourceSize, Size targetSize)
    {

        var o = new Size();

        // Scales along whichever axis needs the larger reduction, so the result fits both bounds
        // and keeps the aspect ratio. For example, 4000x3000 into 800x800 gives ratios of 0.2 and
        // 0.267, so width is chosen and the result is 800x600.
        if ((double)targetSize.Width / sourceSize.Width <= (double)targetSize.Height / sourceSize.Height)
        {

            // a is the percentage reduction, 80 in the example above. The other side shrinks by
            // the same percentage: 3000 - 30 * 80 = 600.
            var a = 100 - (double)targetSize.Width / sourceSize.Width * 100;
            o.Width = targetSize.Width;
            o.Height = (int)(sourceSize.Height - (sourceSize.Height / 100d * a));

        }
        else
        {

            var a = 100 - (double)targetSize.Height / sourceSize.Height * 100;
            o.Width = (int)(sourceSize.Width - (sourceSize.Width / 100d * a));
            o.Height = targetSize.Height;

        }


        return o;

    }

}
