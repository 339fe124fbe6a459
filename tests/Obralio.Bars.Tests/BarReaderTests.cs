using System.Drawing;
using ZXing;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class BarReaderTests
    {
        [Fact]
        public void ReadsCode39From24bpp()
        {
            var codes = Images.Read(Images.Render(BarcodeFormat.CODE_39, "HELLO-39"), Symbologies.Code39);
            Assert.Single(codes);
            Assert.Equal("HELLO-39", codes[0].DataString);
            Assert.Equal(Symbologies.Code39, codes[0].Symbology);
            Assert.Equal(Directions.East, codes[0].ReadDirection);
        }
    }
}
