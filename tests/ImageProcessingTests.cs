/*
 * Tests ImageProcessing on images that MakeImage draws in memory. They check three things: Resize
 * fits a larger picture into the box while keeping its aspect ratio and leaves a smaller one
 * alone, ChangeQuality gives back a new JPEG stream for a JPEG and the same stream for a PNG, and
 * GetImageFormat reads a file's format or returns null for a file that is no image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class ImageProcessingTests
{
    public static MemoryStream MakeImage(int width, int height, ImageFormat format)
    {
        var stream = new MemoryStream();
        using (var bitmap = new Bitmap(width, height)) bitmap.Save(stream, format);
        // Rewinds the stream so the reader starts at the first byte rather than at the end where
        // Save left it.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Each row gives the source size, the box and the expected size: 800x600 in 200x200 scales by
    /// 200/800 to 200x150, 400x400 in 200x100 scales by 100/400 to 100x100, and 150x100 already
    /// fits, so it stays as it is.
    /// </summary>
    [Theory]
    [InlineData(800, 600, 200, 200, 200, 150)]
    [InlineData(300, 600, 200, 200, 100, 200)]
    [InlineData(400, 400, 200, 100, 100, 100)]
    [InlineData(150, 100, 200, 200, 150, 100)]
    public void ResizeFitsALargerImageIntoTheBoxAndKeepsASmallerOne(int width, int height, int boxWidth, int boxHeight, int newWidth, int newHeight)
    {
        var resized = new ImageProcessing().Resize(MakeImage(width, height, ImageFormat.Jpeg), new Size(boxWidth, boxHeight));
        using (var image = Image.FromStream(resized))
        {
            Assert.Equal(new Size(newWidth, newHeight), image.Size);
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        }
    }

    [Fact]
    public void ChangeQualityReencodesAJpegAndHandsBackAnyOtherImage()
    {
        var jpeg = MakeImage(300, 200, ImageFormat.Jpeg);
        var recompressed = new ImageProcessing().ChangeQuality(jpeg);
        Assert.NotSame(jpeg, recompressed);
        using (var image = Image.FromStream(recompressed))
        {
            Assert.Equal(new Size(300, 200), image.Size);
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        }
        var png = MakeImage(300, 200, ImageFormat.Png);
        // Assert.Same requires the very same stream object to come back, not an equal copy.
        Assert.Same(png, new ImageProcessing().ChangeQuality(png));
    }

    [Fact]
    public void GetImageFormatTellsPngFromJpegAndNoImage()
    {
        // A temp file is needed because GetImageFormat takes a path; finally removes it even when
        // an assertion fails.
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, MakeImage(10, 10, ImageFormat.Png).ToArray());
            Assert.Equal(ImageFormat.Png, new ImageProcessing().GetImageFormat(file));
            File.WriteAllBytes(file, MakeImage(10, 10, ImageFormat.Jpeg).ToArray());
            Assert.Equal(ImageFormat.Jpeg, new ImageProcessing().GetImageFormat(file));
            File.WriteAllText(file, "no image");
            Assert.Null(new ImageProcessing().GetImageFormat(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
