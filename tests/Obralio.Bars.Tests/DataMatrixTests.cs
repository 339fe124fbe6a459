/*
 * Reads ECC 200 Data Matrix symbols, some rendered by ZXing.Net and some drawn here from raw
 * codewords. Draw takes data codewords, pads them and adds error correction, then can flip bits in
 * chosen codewords before it places and paints the modules. Drawing this way produces damage and
 * structured-append headers that a plain writer would not. The tests check the decoded text, the
 * bounding box, the listener events, the structured-append fields and polygon equality.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ZXing;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class DataMatrixTests
    {
        /// <summary>
        /// Builds a square image of size pixels with a 4-module margin; shape forces a square or
        /// rectangular symbol.
        /// </summary>
        private static BarcodeWriter Writer(SymbolShapeHint shape, int size)
        {
            return new BarcodeWriter
            {
                Format = BarcodeFormat.DATA_MATRIX,
                Options = new DatamatrixEncodingOptions { Width = size, Height = size, Margin = 4, SymbolShape = shape }
            };
        }

        /// <summary>
        /// Converted to 24bpp RGB, the same format the other test images use.
        /// </summary>
        internal static Bitmap Render(string text, SymbolShapeHint shape, int size)
        {
            return Images.To24(Writer(shape, size).Write(text));
        }

        /// <summary>
        /// Draws a square symbol from its data codewords through ZXing.Net's ECC 200 error correction and module
        /// placement, 5 pixels a module from (20, 20); each <paramref name="damaged"/> codeword gets one module flipped.
        /// </summary>
        private static Bitmap Draw(string data, params int[] damaged)
        {
            // Looks up the smallest square symbol that holds data.Length codewords.
            var info = SymbolInfo.lookup(data.Length, SymbolShapeHint.FORCE_SQUARE);
            // Pads to the data capacity, which is total codewords minus the error codewords of
            // block 1, using the ECC 200 pad value 129.
            data = data.PadRight(info.getCodewordCount() - info.getErrorLengthForInterleavedBlock(1), (char)129);
            var words = ZXing.Datamatrix.Encoder.ErrorCorrection.encodeECC200(data, info).ToCharArray();
            foreach (int k in damaged)
            {
                // Flipping bit 0 after error correction is computed changes one module, so the
                // reader has to correct it.
                words[k] ^= (char)1;
            }
            var placement = new DefaultPlacement(new string(words), info.getSymbolDataWidth(), info.getSymbolDataHeight());
            placement.place();
            // rw and rh are the size of one data region. With 5 px modules and a 4-module quiet
            // zone, the symbol starts at (20, 20).
            int rw = info.matrixWidth, rh = info.matrixHeight, module = 5, quiet = 4;
            var image = new Bitmap((info.getSymbolWidth() + 2 * quiet) * module, (info.getSymbolHeight() + 2 * quiet) * module, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (int y = 0; y < info.getSymbolHeight(); ++y)
                {
                    for (int x = 0; x < info.getSymbolWidth(); ++x)
                    {
                        // Each data region has a solid L on its left and bottom, alternating modules on its top and right.
                        int rx = x % (rw + 2), ry = y % (rh + 2);
                        // Inside a region, module (rx, ry) maps to placement bit (region column ×
                        // rw + rx − 1, region row × rh + ry − 1). For example, with rw 10, x 13
                        // gives rx 1, which maps to bit column 10.
                        bool dark = rx == 0 || ry == rh + 1 ? true : ry == 0 ? x % 2 == 0 : rx == rw + 1 ? ry % 2 == 1
                            : placement.getBit(x / (rw + 2) * rw + rx - 1, y / (rh + 2) * rh + ry - 1);
                        if (dark)
                        {
                            g.FillRectangle(Brushes.Black, (x + quiet) * module, (y + quiet) * module, module, module);
                        }
                    }
                }
            }
            return image;
        }

        /// <summary>ASCII data codewords: character value + 1.</summary>
        private static string Ascii(string text)
        {
            return new string(text.Select(c => (char)(c + 1)).ToArray());
        }

        [Fact]
        public void ReadsSquareSymbol()
        {
            var writer = Writer(SymbolShapeHint.FORCE_SQUARE, 120);
            var matrix = writer.Encode("Obralio Data Matrix 1");
            // Holds the left, top, width and height of the matrix's dark area, used below as the
            // expected bounds.
            int[] box = matrix.getEnclosingRectangle();
            var codes = Images.Read(Images.To24(writer.Write(matrix)), Symbologies.Datamatrix);
            Assert.Single(codes);
            Assert.Equal("Obralio Data Matrix 1", codes[0].DataString);
            Assert.Equal(Symbologies.Datamatrix, codes[0].Symbology);
            Assert.Null(codes[0].StructuredAppend);
            Rectangle symbol = new Rectangle(box[0], box[1], box[2], box[3]), found = codes[0].BoundingRect;
            // Each rectangle, grown by 2 px, must contain the other, so the found box lies within
            // 2 px of the symbol on every side.
            Assert.True(Rectangle.Inflate(found, 2, 2).Contains(symbol) && Rectangle.Inflate(symbol, 2, 2).Contains(found), found.ToString());
        }

        [Fact]
        public void ReadsRectangularSymbol()
        {
            var codes = Images.Read(Render("Rectangular symbol", SymbolShapeHint.FORCE_RECTANGLE, 300), Symbologies.Datamatrix);
            Assert.Single(codes);
            Assert.Equal("Rectangular symbol", codes[0].DataString);
        }

        /// <summary>
        /// Three codewords damaged where the symbol corrects six; their locators add up to zero, so the error-locator
        /// polynomial has a zero coefficient, which the Chien search once counted as one and refused the symbol.
        /// </summary>
        [Fact]
        public void CorrectsDamagedModules()
        {
            var codes = Images.Read(Draw(Ascii("Damaged symbol"), 0, 1, 16), Symbologies.Datamatrix);
            Assert.Single(codes);
            Assert.Equal("Damaged symbol", codes[0].DataString);
        }

        [Fact]
        public void ReadsTwoSymbolsAndTellsTheListenerOfEach()
        {
            // The two symbols are stacked vertically and differ in size.
            var image = Images.Join(Render("first symbol", SymbolShapeHint.FORCE_SQUARE, 120), Render("second symbol", SymbolShapeHint.FORCE_SQUARE, 150), true);
            var reader = new BarReader(image);
            var told = new List<BarCode>();
            reader.BarCodeRead += told.Add;
            var codes = reader.Read(new ReadOpts { Symbology = Symbologies.Datamatrix, ScanBarsToRead = 2 });
            // The texts are sorted because the test does not fix the order of the results.
            Assert.Equal(new[] { "first symbol", "second symbol" }, codes.Select(c => c.DataString).OrderBy(t => t));
            // The listener must have received the same codes in the same order as Read returned
            // them.
            Assert.Equal(codes, told);
        }

        /// <summary>Structured append (233): symbol 3 of 7 (position 2 counted from 0, 17 - 7), file id 12, 34.</summary>
        [Fact]
        public void ReadsStructuredAppend()
        {
            // Codeword 233 is followed by 2 << 4 | 10 = 42, then 12 and 34. The expected
            // identifier is 12 × 254 + 34 = 3082.
            var codes = Images.Read(Draw("\u00E9" + (char)(2 << 4 | 17 - 7) + (char)12 + (char)34 + Ascii("part three")), Symbologies.Datamatrix);
            Assert.Single(codes);
            Assert.Equal("part three", codes[0].DataString);
            Assert.Equal(2, codes[0].StructuredAppend.Position);
            Assert.Equal(7, codes[0].StructuredAppend.Symbols);
            Assert.Equal(12 * 254 + 34, codes[0].StructuredAppend.Identifier);
        }

        [Fact]
        public void PolygonEqualsItsReverse()
        {
            // Both polygons are the same 40 by 30 rectangle, with their vertices listed in
            // opposite directions.
            var polygon = new Scanning.Shapes.PolygonShape(new[] { 0, 40, 40, 0 }, new[] { 0, 0, 30, 30 }, 4);
            Assert.True(polygon.Equals(new Scanning.Shapes.PolygonShape(new[] { 0, 0, 40, 40 }, new[] { 0, 30, 30, 0 }, 4)));
        }
    }
}
