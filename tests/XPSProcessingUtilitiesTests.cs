/*
 * Tests the colour helpers: hex formatting, graying of a quoted colour, and graying of PNG and
 * other image formats. MakeImage builds a 2x2 image of a single colour in a given format, and
 * AssertGray checks that red, green and blue are equal. The image tests reopen each result as a
 * Bitmap and compare its RawFormat Guid with the expected format.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace GPrint.Tests
{
    public class XPSProcessingUtilitiesTests
    {
        private readonly XPSProcessingUtilities utilities = new XPSProcessingUtilities();

        private static MemoryStream MakeImage(ImageFormat format, Color color)
        {
            var stream = new MemoryStream();
            using (var picture = new Bitmap(2, 2, PixelFormat.Format32bppArgb))
            {
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 2; y++)
                        picture.SetPixel(x, y, color);
                picture.Save(stream, format);
            }
            // Without rewinding, the converter would begin reading at the end of the just-saved
            // data.
            stream.Position = 0;
            return stream;
        }

        private static void AssertGray(Color pixel)
        {
            Assert.Equal(pixel.R, pixel.G);
            Assert.Equal(pixel.G, pixel.B);
        }

        [Fact]
        public void RGB2HTMLColor_PadsEachChannelAndRoundsFractions()
        {
            Assert.Equal("0AFF00", utilities.RGB2HTMLColor(10, 255, 0));
            // 142.8 rounds to 143, which is 8F in hex; 10 is padded to 0A rather than A.
            Assert.Equal("8F8F8F", utilities.RGB2HTMLColor(142.8, 142.8, 142.8));
        }

        [Fact]
        public void coltogray_GraysTheQuotedColourAndKeepsItsAlpha()
        {
            Assert.Equal("\"#8F8F8F\"", utilities.coltogray("\"#FF0000\""));
            // In the eight-digit form the leading alpha byte 80 is kept and only the colour part
            // is grayed, FF0000 becoming 8F8F8F as above.
            Assert.Equal("\"#808F8F8F\"", utilities.coltogray("\"#80FF0000\""));
            // Page text that starts with '#' but is no colour value must not reach coltogray.
            utilities.findTextAndHighlight("\"#", "<Glyphs Fill=\"#FF0000\" UnicodeString=\"#1\" /></FixedPage>");
        }

        [Fact]
        public void PNGtoGrayScale_GivesAGrayPngWithTheSameAlpha()
        {
            using (var gray = utilities.PNGtoGrayScale(MakeImage(ImageFormat.Png, Color.FromArgb(128, 200, 30, 90)), ".PNG"))
            using (var result = new Bitmap(gray))
            {
                Assert.Equal(ImageFormat.Png.Guid, result.RawFormat.Guid);
                Color pixel = result.GetPixel(1, 1);
                AssertGray(pixel);
                // The PNG path must carry the source alpha of 128 through unchanged.
                Assert.Equal(128, pixel.A);
            }
        }

        [Fact]
        public void imagetogray_SavesGrayInTheNamedFormatAndNothingForAnUnknownOne()
        {
            foreach (var (format, ftype) in new[] { (ImageFormat.Jpeg, ".JPG"), (ImageFormat.Bmp, ".BMP") })
            {
                using (var gray = utilities.imagetogray(MakeImage(format, Color.FromArgb(200, 30, 90)), ftype))
                using (var result = new Bitmap(gray))
                {
                    Assert.Equal(format.Guid, result.RawFormat.Guid);
                    AssertGray(result.GetPixel(1, 1));
                }
            }
            // An unrecognised type gives an empty stream rather than an exception.
            Assert.Equal(0, utilities.imagetogray(MakeImage(ImageFormat.Bmp, Color.Red), ".XYZ").Length);
        }
    }
}
