/*
 * Tests BarReader on rendered Code 39 images. Most tests call the internal Read, which skips the
 * key check, and cover the pixel-format readers, a caller's own image source, scan direction, the
 * rect of interest, the count limit, checksum enforcement and a blank image. The last test calls
 * the public methods, which run the key check first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class BarReaderTests
    {
        private static Bitmap Code39(string text)
        {
            return Images.Render(BarcodeFormat.CODE_39, text);
        }

        [Fact]
        public void ReadsCode39From24bpp()
        {
            var codes = Images.Read(Code39("HELLO-39"), Symbologies.Code39);
            Assert.Single(codes);
            Assert.Equal("HELLO-39", codes[0].DataString);
            Assert.Equal(Symbologies.Code39, codes[0].Symbology);
            Assert.Equal(Directions.East, codes[0].ReadDirection);
            // The read direction is East (90, scanning +x), and the bounding rectangle must lie
            // inside x 15 to 285, y 0 to 80.
            Assert.True(new Rectangle(15, 0, 270, 80).Contains(codes[0].BoundingRect));
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format32bppRgb)]
        [InlineData(PixelFormat.Format8bppIndexed)]
        [InlineData(PixelFormat.Format1bppIndexed)]
        public void EachPixelFormatIsReadByItsReader(PixelFormat format)
        {
            // 8bpp and 1bpp images are built by Indexed and the others by Images.Convert, so each
            // case reaches a different branch of BarReader's pixel-format switch.
            Bitmap image = format == PixelFormat.Format8bppIndexed || format == PixelFormat.Format1bppIndexed
                ? Indexed(Code39("FORMAT"), format)
                : Images.Convert(Code39("FORMAT"), format);
            Assert.Equal("FORMAT", Assert.Single(Images.Read(image, Symbologies.Code39)).DataString);
        }

        /// <summary>A grey-level copy with a grey palette (8bpp) or the black and white one (1bpp).</summary>
        private static Bitmap Indexed(Bitmap source, PixelFormat format)
        {
            var indexed = new Bitmap(source.Width, source.Height, format);
            bool oneBit = format == PixelFormat.Format1bppIndexed;
            // The 1bpp bitmap keeps its own two-entry palette. The 8bpp one gets a grey ramp, so
            // byte value i shows grey i and the written bytes are the intensities.
            if (!oneBit)
            {
                ColorPalette palette = indexed.Palette;
                for (int i = 0; i < 256; ++i)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                indexed.Palette = palette;
            }
            BitmapData data = indexed.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, format);
            // The buffer covers the whole locked area, stride included, and is copied in one step.
            // Rows start at y * Stride because the stride can be wider than the pixel row.
            var bytes = new byte[data.Stride * source.Height];
            for (int y = 0; y < source.Height; ++y)
            {
                for (int x = 0; x < source.Width; ++x)
                {
                    // The source is grey, so its green channel serves as the intensity.
                    int grey = source.GetPixel(x, y).G;
                    if (!oneBit)
                        bytes[y * data.Stride + x] = (byte)grey;
                    else if (grey > 127)
                        bytes[y * data.Stride + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            indexed.UnlockBits(data);
            return indexed;
        }

        /// <summary>A caller's own image source.</summary>
        private class GreyImage : BarImageable
        {
            /// <summary>
            /// The array is indexed [x, y], so dimension 0 is the width and dimension 1 is the
            /// height.
            /// </summary>
            private readonly int[,] grey;

            internal GreyImage(Bitmap source)
            {
                grey = new int[source.Width, source.Height];
                for (int y = 0; y < source.Height; ++y)
                    for (int x = 0; x < source.Width; ++x)
                        grey[x, y] = source.GetPixel(x, y).G;
            }

            public int Width => grey.GetLength(0);
            public int Height => grey.GetLength(1);
            public int GetIntensity(int x, int y) => grey[x, y];
            public void GetColumnIntensities(int column, int[] values) { for (int y = 0; y < Height; ++y) values[y] = grey[column, y]; }
            public void GetRowIntensities(int row, int[] values) { for (int x = 0; x < Width; ++x) values[x] = grey[x, row]; }
            /// <summary>
            /// The pixels live in a managed array, so Lock and Unlock have nothing to do even
            /// though Read calls them around its scan.
            /// </summary>
            public void Lock() { }
            public void Unlock() { }
        }

        [Fact]
        public void ReadsACallersOwnImage()
        {
            var reader = new BarReader(new GreyImage(Code39("OWN")));
            Assert.Equal("OWN", Assert.Single(reader.Read(new ReadOpts { Symbology = Symbologies.Code39 })).DataString);
        }

        [Fact]
        public void ARotatedCodeIsReadOnlyInItsDirection()
        {
            // Pixel (x, y) moves to (Height - 1 - y, x), a quarter turn clockwise. The code's left
            // end lands on the top row, so it reads along +y, which is South (180). Read with the
            // default direction, the test expects nothing.
            Bitmap source = Code39("TURN"), image = new Bitmap(source.Height, source.Width);
            for (int y = 0; y < source.Height; ++y)
                for (int x = 0; x < source.Width; ++x)
                    image.SetPixel(source.Height - 1 - y, x, source.GetPixel(x, y));
            Assert.Empty(Images.Read(image, Symbologies.Code39));
            BarCode code = Assert.Single(Images.Read(image, Symbologies.Code39, Directions.South));
            Assert.Equal("TURN", code.DataString);
            Assert.Equal(Directions.South, code.ReadDirection);
        }

        [Fact]
        public void RectOfInterestLimitsTheScan()
        {
            Bitmap image = Images.Join(new Bitmap(200, 80), Code39("ROI"));
            // Read intersects the rect with the image, so the 300-wide rect is clipped. The code
            // is expected right of x = 200, outside the first rect.
            var opts = new ReadOpts { Symbology = Symbologies.Code39, RectOfInterest = new Rectangle(0, 0, 200, 80) };
            Assert.Empty(new BarReader(image).Read(opts));
            opts.RectOfInterest = new Rectangle(200, 0, 300, 80);
            Assert.Equal("ROI", Assert.Single(new BarReader(image).Read(opts)).DataString);
        }

        [Fact]
        public void ScanBarsToReadStopsAfterThatManyCodes()
        {
            Bitmap image = Images.Join(Images.Join(Code39("ONE"), new Bitmap(10, 20), true), Code39("TWO"), true);
            // ScanBarsToRead sets the accumulator's limit. With 1, one code is returned; with 2,
            // both come back in order.
            var opts = new ReadOpts { Symbology = Symbologies.Code39, ScanBarsToRead = 1 };
            Assert.Single(new BarReader(image).Read(opts));
            opts.ScanBarsToRead = 2;
            var codes = new BarReader(image).Read(opts);
            Assert.Equal(new[] { "ONE", "TWO" }, Array.ConvertAll(codes, c => c.DataString));
        }

        [Fact]
        public void EnforceChecksumRefusesAWrongCheckCharacter()
        {
            // With EnforceChecksum, ABCX decodes to ABC and ABCY is refused. Without it, ABCY is
            // returned whole as data.
            var opts = new ReadOpts { Symbology = Symbologies.Code39, EnforceChecksum = true };
            // A + B + C = 33, check character X.
            Assert.Equal("ABC", Assert.Single(new BarReader(Code39("ABCX")).Read(opts)).DataString);
            Assert.Empty(new BarReader(Code39("ABCY")).Read(opts));
            Assert.Equal("ABCY", Assert.Single(Images.Read(Code39("ABCY"), Symbologies.Code39)).DataString);
        }

        [Fact]
        public void ABlankImageGivesNoCodes()
        {
            // A default ReadOpts has Symbology 0, which Read treats as every symbology. So every
            // linear decoder and both matrix passes run, and the test expects no codes.
            Assert.Empty(new BarReader(Images.To24(new Bitmap(120, 60))).Read(new ReadOpts()));
        }

        [Fact]
        public void ThePublicReadRefusesWithoutAKey()
        {
            var reader = new BarReader(Code39("KEY"));
            // ReadBarCode goes through ReadBarCodes, so both run the key check before Read, and
            // the test expects an exception of this type from each.
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => reader.ReadBarCodes(new ReadOpts()));
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => reader.ReadBarCode(new ReadOpts()));
        }
    }
}
