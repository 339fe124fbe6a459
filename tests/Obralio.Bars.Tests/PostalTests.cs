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
        public void ReadsAustraliaPost()
        {
            var codes = Images.Read(PostalSymbols.AustraliaPost("11", "39987520"), Symbologies.AustraliaPost);
            Assert.Single(codes);
            // FCC, DPID, then the four Reed-Solomon parity symbols
            Assert.Equal("11 39987520 50255250", codes[0].DataString);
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
            Assert.Empty(Images.Read(PostalSymbols.Postnet("123456789", wrongCheck: true), Symbologies.Postnet));
        }
    }
}
