using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ZXing;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class LinearSymbologyTests
    {
        /// <summary>
        /// By default one symbol is read without enforcing the checksum. Tests that expect two
        /// symbols pass codes: 2.
        /// </summary>
        private static BarCode[] Read(Bitmap image, Symbologies symbology, bool enforceChecksum = false, int codes = 1)
        {
            return new BarReader(image).Read(new ReadOpts { Symbology = symbology, EnforceChecksum = enforceChecksum, ScanBarsToRead = codes });
        }

        private static BarCode ReadOne(Bitmap image, Symbologies symbology)
        {
            var codes = Read(image, symbology);
            Assert.Single(codes);
            // The reported main symbology never carries Plus2 or Plus5. An add-on is reported on
            // Supplemental with its own symbology.
            Assert.Equal(symbology & ~(Symbologies.Plus2 | Symbologies.Plus5), codes[0].Symbology);
            return codes[0];
        }

        [Fact]
        public void ReadsCode32FromItsBase32Code39()
        {
            // Pharmacode 01234567 with check digit 6 is 12345676 in base 32: 0CSSBD.
            var image = Images.Render(BarcodeFormat.CODE_39, "0CSSBD");
            // The reading keeps a leading A before the nine digits.
            Assert.Equal("A012345676", ReadOne(image, Symbologies.Code32).DataString);
            // Every Code 32 symbol is a Code 39 symbol too: with every symbology, the Code 32 reading is the one kept.
            Assert.Equal(new[] { "Code32: A012345676" }, Read(image, 0, codes: 2).Select(c => c.Symbology + ": " + c.DataString));
        }

        [Fact]
        public void ReadsCode93WithoutItsCheckCharacters()
        {
            var image = Images.Render(BarcodeFormat.CODE_93, "CODE-93");
            Assert.Equal("CODE-93", ReadOne(image, Symbologies.Code93).DataString);
            // With the checksum enforced, the text still comes back without its two check
            // characters.
            Assert.Equal("CODE-93", Read(image, Symbologies.Code93, true).Single().DataString);
            // Ink spread on the termination bar (x 397-399) to 5 px at 3 px a module: the stop pattern reads on the second rounding.
            image = Images.Render(BarcodeFormat.CODE_93, "CODE-93", 500);
            using (var g = Graphics.FromImage(image)) g.FillRectangle(Brushes.Black, 400, 0, 2, image.Height);
            Assert.Equal("CODE-93", ReadOne(image, Symbologies.Code93).DataString);
        }

        [Fact]
        public void ReadsInterleaved2of5()
        {
            Assert.Equal("12345670", ReadOne(Images.Render(BarcodeFormat.ITF, "12345670"), Symbologies.I2of5).DataString);
        }

        [Fact]
        public void TellsItf14FromI2of5ByTheirFlags()
        {
            // The ITF-14 is drawn 400 px wide and the eight-digit symbol at the default size, side
            // by side in one image.
            var image = Images.Join(Images.Render(BarcodeFormat.ITF, "15400141288763", 400), Images.Render(BarcodeFormat.ITF, "12345670"));
            var both = Read(image, Symbologies.I2of5 | Symbologies.Itf14, codes: 2).OrderBy(c => c.DataString).ToArray();
            Assert.Equal(new[] { "12345670", "15400141288763" }, both.Select(c => c.DataString));
            // Sorted by data, so I2of5 must belong to the eight-digit code and Itf14 to the
            // fourteen-digit one.
            Assert.Equal(new[] { Symbologies.I2of5, Symbologies.Itf14 }, both.Select(c => c.Symbology).ToArray());
            // With only Itf14 asked for, the eight-digit symbol is not reported even though two
            // codes are allowed.
            Assert.Equal("15400141288763", Read(image, Symbologies.Itf14, codes: 2).Single().DataString);
        }

        [Fact]
        public void ReadsPatch()
        {
            Assert.Equal("Patch T", ReadOne(LinearSymbols.Patch("T"), Symbologies.Patch).DataString);
        }

        [Fact]
        public void ReadsTelepenWithAMarkBeforeIt()
        {
            // Five thin bars before the symbol make its quiet zone run 10 of each line: a window sliding over the
            // wrong runs took that run off its sum, and the start character was never found.
            var mark = new Bitmap(40, 80, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(mark))
            {
                g.Clear(Color.White);
                // Five 2 px bars with 2 px gaps cover x 2 to 19, and the right 20 px of the mark
                // stay white.
                for (int x = 2; x < 20; x += 4)
                {
                    g.FillRectangle(Brushes.Black, x, 10, 2, 60);
                }
            }
            Assert.Equal("Hello", ReadOne(Images.Join(mark, LinearSymbols.Telepen("Hello")), Symbologies.Telepen).DataString);
        }

        /// <summary>The ampersand's pattern (ASCII 38) is 13133311, as the published table has it.</summary>
        [Fact]
        public void ReadsTelepenAmpersand()
        {
            Assert.Equal("R&D", ReadOne(LinearSymbols.Telepen("R&D"), Symbologies.Telepen).DataString);
        }

        /// <summary>'~' + SOH sum to 127: the check character is then NUL (127 - 0 taken mod 127).</summary>
        [Fact]
        public void ReadsTelepenWhoseCheckCharacterIsNul()
        {
            Assert.Equal("~\u0001", ReadOne(LinearSymbols.Telepen("~\u0001"), Symbologies.Telepen).DataString);
        }

        [Fact]
        public void ReadsUpceOfNumberSystemOneWithCheckDigits4And9()
        {
            Assert.Equal("165100004324", ReadOne(Images.Render(BarcodeFormat.UPC_E, "16543214", 200), Symbologies.Upce).DataString);
            // The number system digit stays first and the check digit last. For example, 1 654321
            // 4 expands to 1 65100 00432 4.
            Assert.Equal("112345000079", ReadOne(Images.Render(BarcodeFormat.UPC_E, "11234579", 200), Symbologies.Upce).DataString);
        }

        [Fact]
        public void ReadsTwoDigitAddOnIntoSupplemental()
        {
            var image = LinearSymbols.WithAddOn(Images.Render(BarcodeFormat.UPC_E, "01234565", 200), "12");
            var code = ReadOne(image, Symbologies.Upce | Symbologies.Plus2);
            Assert.Equal("012345000065", code.DataString);
            Assert.Equal("12", code.Supplemental.DataString);
            Assert.Equal(Symbologies.Plus2, code.Supplemental.Symbology);
            // Without Plus2 in the requested symbology, the add-on is ignored and Supplemental is
            // null.
            Assert.Null(ReadOne(image, Symbologies.Upce).Supplemental);
        }

        [Fact]
        public void ReadsFiveDigitAddOnWithChecksum8()
        {
            // 3 * (5 + 0 + 5) + 9 * (1 + 1) = 48: parity LGLLG.
            var image = LinearSymbols.WithAddOn(Images.Render(BarcodeFormat.UPC_E, "01234565", 200), "51015");
            var supplement = ReadOne(image, Symbologies.Upce | Symbologies.Plus5).Supplemental;
            Assert.Equal("51015", supplement.DataString);
            Assert.Equal(Symbologies.Plus5, supplement.Symbology);
        }

        [Fact]
        public void RemoveOverlapsLetsADroppedCodeDropNoOther()
        {
            // A overlaps B and C, which lie apart; B has more entries than A, and A more than C: B and C stay.
            var debugger = new Diagnostics.DecoderDebugger(System.IO.TextWriter.Null);
            var decoder = new Barcodes.Patch.PatchReader(debugger, 1);
            int[][] spans = { new[] { 0, 100, 2 }, new[] { 60, 160, 3 }, new[] { -60, 40, 1 } };
            foreach (int[] span in spans)
            {
                var start = new BarEdge(90, 0, new Rectangle(span[0], 0, 10, 1), true, 0, 7, 128, debugger);
                var end = new BarEdge(90, 0, new Rectangle(span[1] - 10, 0, 10, 1), false, 0, 7, 128, debugger);
                start.ApplyConsolidationWith(new Rectangle(span[0], 20, 10, 1));
                end.ApplyConsolidationWith(new Rectangle(span[1] - 10, 20, 10, 1));
                // Entry counts are A 2, B 3, C 1. B (60-160) and C (-60-40) do not overlap each
                // other.
                decoder.AddBarCode(new ArrayList { 0 }, -1, -1, start, end).SetEntryCount(span[2]);
            }
            decoder.RemoveOverlaps();
            // A dropped code leaves null in its slot, so the results stay in the order the codes
            // were added.
            Assert.Equal(new[] { false, true, true }, decoder.GetBarCodes().Cast<BarCode>().Select(c => c != null));
        }
    }
}
