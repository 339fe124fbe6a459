/*
 * Builds QR symbols with ZXing at a chosen version and error correction level, converts them to
 * 24-bit images, and checks that Images.Read or BarReader returns the encoded text. The cases
 * cover numeric, alphanumeric and byte modes, damage, rotation, a structured append header built
 * codeword by codeword, a QR beside a Data Matrix, and a rectangle of interest.
 */
using System.Drawing;
using ZXing;
using ZXing.Common.ReedSolomon;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class QrTests
    {
        /// <summary>
        /// Margin 4 is the quiet zone in modules, and QrVersion fixes the version so each test gets
        /// the block layout it names; size is the pixel width and height of the square output.
        /// </summary>
        private static Bitmap Qr(string text, ErrorCorrectionLevel level, int version, int size)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = size, Height = size, Margin = 4, ErrorCorrection = level, QrVersion = version }
            };
            return Images.To24(writer.Write(text));
        }

        /// <summary>
        /// Requires exactly one code of the QR symbology, so a stray second decode or a read as
        /// another symbology fails the test.
        /// </summary>
        private static string ReadOne(Bitmap image)
        {
            var codes = Images.Read(image, Symbologies.Qr);
            Assert.Single(codes);
            Assert.Equal(Symbologies.Qr, codes[0].Symbology);
            return codes[0].DataString;
        }

        [Fact]
        public void ReadsNumericVersion1()
        {
            Assert.Equal("0123456789012345", ReadOne(Qr("0123456789012345", ErrorCorrectionLevel.M, 1, 150)));
        }

        [Fact]
        public void ReadsAlphanumericVersion5WithBlocksOfTwoLengths()
        {
            // 5-Q: two blocks of 15 data codewords, then two of 16.
            Assert.Equal("HTTP://EXAMPLE.COM/QR CODE $%*+-", ReadOne(Qr("HTTP://EXAMPLE.COM/QR CODE $%*+-", ErrorCorrectionLevel.Q, 5, 200)));
        }

        [Fact]
        public void ReadsByteModeVersion7WithVersionInformation()
        {
            const string text = "Obralio reads QR codes; version 7 carries version information.";
            Assert.Equal(text, ReadOne(Qr(text, ErrorCorrectionLevel.Q, 7, 270)));
        }

        [Fact]
        public void CorrectsDamageUpToTheLevelsCapacity()
        {
            // A 4 x 4 module blot spoils 5 codewords (ZXing counts them): all that 1-M's 10 error correction codewords
            // correct, which needs syndromes from alpha^0, where the QR generator's roots start.
            var image = Qr("DAMAGED 1-M", ErrorCorrectionLevel.M, 1, 174);
            using (var g = Graphics.FromImage(image))
            {
                // At 174 px for 29 modules (21 plus a 4-module margin on each side), a module is 6
                // px, so the blot starts at module column 14, row 10, and its 24 px cover 4
                // modules.
                g.FillRectangle(Brushes.White, 6 * (4 + 14), 6 * (4 + 10), 24, 24);
            }
            Assert.Equal("DAMAGED 1-M", ReadOne(image));
        }

        [Fact]
        public void ReadsRotated90Degrees()
        {
            var upright = Qr("90 DEGREES 0123", ErrorCorrectionLevel.L, 3, 200);
            var image = new Bitmap(200, 200);
            for (int x = 0; x < 200; ++x)
                for (int y = 0; y < 200; ++y)
                    image.SetPixel(199 - y, x, upright.GetPixel(x, y));
            Assert.Equal("90 DEGREES 0123", ReadOne(Images.To24(image)));
        }

        [Fact]
        public void ReadsStructuredAppendHeader()
        {
            // 1-M, one block: structured append (mode 3) symbol 1 (from 0) of 3, parity 0x5A; bytes "AB"; terminator; pad.
            int[] words = new int[26];
            new[] { 0x31, 0x25, 0xA4, 0x02, 0x41, 0x42, 0x00, 0xEC, 0x11, 0xEC, 0x11, 0xEC, 0x11, 0xEC, 0x11, 0xEC }.CopyTo(words, 0);
            // encode fills the last 10 of the 26 words with Reed-Solomon check words for the 16
            // data words, the split 1-M uses.
            new ReedSolomonEncoder(GenericGF.QR_CODE_FIELD_256).encode(words, 10);
            var bits = new ZXing.Common.BitArray();
            foreach (int word in words)
            {
                bits.appendBits(word, 8);
            }
            var matrix = new ByteMatrix(21, 21);
            // Mask pattern 2 is given directly; buildMatrix lays out the finder and timing
            // patterns, the format information for M and that mask, and the 208 data bits.
            MatrixUtil.buildMatrix(bits, ErrorCorrectionLevel.M, Version.getVersionForNumber(1), 2, matrix);
            // 29 modules of 5 px each: the 21-module symbol plus a 4-module quiet zone on each
            // side, hence the +4 offsets below.
            var image = new Bitmap(29 * 5, 29 * 5);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (int x = 0; x < 21; ++x)
                    for (int y = 0; y < 21; ++y)
                        if (matrix[x, y] == 1)
                            g.FillRectangle(Brushes.Black, (x + 4) * 5, (y + 4) * 5, 5, 5);
            }
            var codes = Images.Read(Images.To24(image), Symbologies.Qr);
            Assert.Equal("AB", codes[0].DataString);
            Assert.Equal(new[] { 1, 3, 0x5A }, new[] { codes[0].StructuredAppend.Position, codes[0].StructuredAppend.Symbols, codes[0].StructuredAppend.Identifier });
        }

        [Fact]
        public void ReadsAQrAndADataMatrixTogetherWithEverySymbology()
        {
            var image = Images.Join(Qr("QR beside", ErrorCorrectionLevel.M, 2, 150),
                DataMatrixTests.Render("Matrix beside", ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE, 150));
            // No Symbology is set here, unlike the next test; ScanBarsToRead 2 and the length
            // check require both codes to come from one read.
            var codes = new BarReader(image).Read(new ReadOpts { ScanBarsToRead = 2 });
            Assert.Equal(2, codes.Length);
            Assert.Contains(codes, c => c.Symbology == Symbologies.Qr && c.DataString == "QR beside");
            Assert.Contains(codes, c => c.Symbology == Symbologies.Datamatrix && c.DataString == "Matrix beside");
        }

        [Fact]
        public void MatrixCodesKeepToTheRectOfInterest()
        {
            // The rectangle holds the QR (from x 150) but not the Data Matrix; its Left and Top are not 0.
            var image = Images.Join(DataMatrixTests.Render("Matrix outside", ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE, 150),
                Qr("QR inside", ErrorCorrectionLevel.M, 2, 150));
            var opts = new ReadOpts { Symbology = Symbologies.Qr | Symbologies.Datamatrix, ScanBarsToRead = 2, RectOfInterest = new Rectangle(155, 5, 145, 140) };
            BarCode code = Assert.Single(new BarReader(image).Read(opts));
            Assert.Equal("QR inside", code.DataString);
            // The QR's bounding rectangle must equal the one found when reading the whole image,
            // so it is reported in image coordinates, not relative to the rectangle.
            Assert.Equal(Assert.Single(Images.Read(image, Symbologies.Qr)).BoundingRect, code.BoundingRect);
        }
    }
}
