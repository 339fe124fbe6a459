/*
 * Renders postal symbols with PostalSymbols, reads them back through Images.Read limited to one
 * symbology, and compares the reported DataString with the input. One test checks the Australia
 * Post Reed-Solomon field directly, and one checks that a wrong check digit yields no code.
 */
using System.Linq;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class PostalTests
    {
        [Fact]
        public void ReadsPostnetZipPlus4()
        {
            var codes = Images.Read(PostalSymbols.Postnet("123456789"), Symbologies.Postnet);
            Assert.Single(codes);
            // The nine digits come back as given; the check digit drawn with them is verified (see
            // the refusal test at the end) but not reported.
            Assert.Equal("123456789", codes[0].DataString);
        }

        [Fact]
        public void ReadsPlanet()
        {
            var codes = Images.Read(PostalSymbols.Planet("12345678901"), Symbologies.Planet);
            Assert.Single(codes);
            Assert.Equal("12345678901", codes[0].DataString);
        }

        [Fact]
        public void ReadsRm4scc()
        {
            var codes = Images.Read(PostalSymbols.Rm4scc("LU178XE"), Symbologies.Rm4scc);
            Assert.Single(codes);
            Assert.Equal("LU178XE", codes[0].DataString);
        }

        [Fact]
        public void ReadsRm4sccUpsideDownWest()
        {
            // Upside down, the upper halves of the four-state bars are at the bottom of the image.
            var upright = PostalSymbols.Rm4scc("LE28HS9Z");
            // Copying pixel (x, y) to (Width-1-x, Height-1-y) turns the symbol through 180
            // degrees; the new Bitmap passes through Images.To24 before it is read.
            var image = new System.Drawing.Bitmap(upright.Width, upright.Height);
            for (int y = 0; y < upright.Height; ++y)
                for (int x = 0; x < upright.Width; ++x)
                    image.SetPixel(upright.Width - 1 - x, upright.Height - 1 - y, upright.GetPixel(x, y));
            var codes = Images.Read(Images.To24(image), Symbologies.Rm4scc, Directions.West);
            Assert.Equal("LE28HS9Z", Assert.Single(codes).DataString);
        }

        [Fact]
        public void ReadsAustraliaPost()
        {
            var codes = Images.Read(PostalSymbols.AustraliaPost("11", "39987520"), Symbologies.AustraliaPost);
            Assert.Single(codes);
            // FCC, DPID, then the four Reed-Solomon parity symbols
            Assert.Equal("11 39987520 50255250", codes[0].DataString);
        }

        [Fact]
        public void Gf64FieldCorrectsBlocksOfTenCheckWords()
        {
            // The field of Australia Post's four check words, on a block of ten (as a MaxiCode primary message has).
            int[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // sent is the ten data words followed by the check words AusParity derives from them;
            // word is a separate copy, so damaging it leaves sent as the reference.
            int[] sent = data.Concat(PostalSymbols.AusParity(data, 10)).ToArray(), word = (int[])sent.Clone();
            // Four words are flipped: two among the data words and two among the check words
            // (indices 11 and 17, past the ten data words).
            word[2] ^= 5; word[5] ^= 60; word[11] ^= 33; word[17] ^= 1;
            // The expected 4 matches the four damaged words, and the next assertion requires each
            // of them to be restored exactly.
            Assert.Equal(4, new ErrorCorrection.GaloisField(Symbologies.AustraliaPost).CorrectErrorsAt(word, 10, 10));
            Assert.Equal(sent, word);
        }

        [Fact]
        public void ReadsIntelligentMail()
        {
            var codes = Images.Read(PostalSymbols.IntelligentMail("01234567094987654321", "01234567891"), Symbologies.IntelligentMail);
            Assert.Single(codes);
            Assert.Equal("0123456709498765432101234567891", codes[0].DataString);
        }

        [Fact]
        public void RefusesPostnetWithWrongCheckDigit()
        {
            // A symbol drawn with a wrong check digit must give no code at all, not a misread.
            Assert.Empty(Images.Read(PostalSymbols.Postnet("123456789", wrongCheck: true), Symbologies.Postnet));
        }
    }
}
