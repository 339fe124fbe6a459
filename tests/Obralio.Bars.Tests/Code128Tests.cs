using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.OneD;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class Code128Tests
    {
        [Fact]
        public void ReadsTextSwitchingBetweenCodeSetsBAndC()
        {
            // ZXing starts in code set B, switches to C for the six digits and back to B; the check character holds.
            var image = Images.Render(BarcodeFormat.CODE_128, "AB123456cd");
            var codes = new BarReader(image).Read(new ReadOpts { Symbology = Symbologies.Code128, EnforceChecksum = true });
            Assert.Single(codes);
            Assert.Equal("AB123456cd", codes[0].DataString);
            Assert.Equal(Symbologies.Code128, codes[0].Symbology);
        }

        [Fact]
        public void ReadsGs1128OnceThroughStrictEdgeDecoder()
        {
            // The plain reader refuses a symbol whose first data character is FNC1; only StrictEdgeDecoder reads it.
            var image = Images.Render(BarcodeFormat.CODE_128, (char)0xF1 + "0112345678901231");
            // Up to two codes are asked for, so a second report of the same symbol would show
            // here.
            var codes = new BarReader(image).Read(new ReadOpts { Symbology = Symbologies.Code128, ScanBarsToRead = 2, EnforceChecksum = true });
            Assert.Single(codes);
            Assert.Equal("0112345678901231", codes[0].DataString);
        }

        [Fact]
        public void WrongCheckCharacterRefusedOnlyWhenChecksumEnforced()
        {
            // ZXing's modules with the check character replaced by the first data character ('A', value 33; the
            // true check of B,"ABC" is 1): 11 modules per character, the stop pattern is the last 13.
            bool[] modules = new Code128Writer().encode("ABC");
            // "ABC" gives 68 modules: start, three data characters and check at 11 each, then 13
            // for stop. The check sits at 44 to 54, 24 modules from the end.
            System.Array.Copy(modules, 11, modules, modules.Length - 24, 11);
            // Two pixels a module with a 10-module white margin on each side: (68 + 20) * 2 = 176
            // pixels wide.
            var image = new Bitmap((modules.Length + 20) * 2, 60, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (int i = 0; i < modules.Length; i++)
                {
                    if (modules[i])
                    {
                        g.FillRectangle(Brushes.Black, (i + 10) * 2, 0, 2, 60);
                    }
                }
            }
            var reader = new BarReader(image);
            // The same reader is read twice, the second time without the check.
            Assert.Empty(reader.Read(new ReadOpts { Symbology = Symbologies.Code128, EnforceChecksum = true }));
            var codes = reader.Read(new ReadOpts { Symbology = Symbologies.Code128 });
            Assert.Single(codes);
            Assert.Equal("ABC", codes[0].DataString);
        }
    }
}
