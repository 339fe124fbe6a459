using System;
using System.Linq;
using Xunit;

namespace Obralio.Bars.Tests
{
    /// <summary>RSS-14 and RSS Limited (GS1 DataBar) through the reader, on symbols drawn by RssSymbols.</summary>
    public class RssTests
    {
        [Fact]
        public void ReadsRss14GtinWithItsCheckDigit()
        {
            var codes = Images.Read(RssSymbols.Rss14("0950110153000"), Symbologies.Rss14);
            Assert.Single(codes);
            Assert.Equal("09501101530003", codes[0].DataString);
            Assert.Equal(Symbologies.Rss14, codes[0].Symbology);
        }

        /// <summary>
        /// Scanning West reads an upside-down symbol: the edges' lines then lie on the other side of their finders.
        /// </summary>
        [Fact]
        public void ReadsUpsideDownRss14ScanningWest()
        {
            // Both symbols have 46 elements and start with a space. Reversed, they start with a
            // bar.
            var upsideDown = RssSymbols.Draw(RssSymbols.Rss14Widths("0950110153000").Reverse().ToArray(), true, 3);
            var codes = Images.Read(upsideDown, Symbologies.Rss14, Directions.West);
            Assert.Equal("09501101530003", Assert.Single(codes).DataString);
        }

        /// <summary>A left character of another GTIN does not fit the finders' checksum.</summary>
        [Fact]
        public void RefusesRss14WhoseCharacterDoesNotFitTheChecksum()
        {
            int[] widths = RssSymbols.Rss14Widths("0950110153000");
            // The first 10 widths are the left guard plus character 1. The finders keep the
            // checksum of the first GTIN.
            Array.Copy(RssSymbols.Rss14Widths("1950110153000"), widths, 10);
            Assert.Empty(Images.Read(RssSymbols.Draw(widths, false, 3), Symbologies.Rss14));
        }

        /// <summary>
        /// The even elements of an RSS Limited character hold a one-module element, the odd ones need not
        /// (ISO/IEC 24724); GetRssValue took the two sets the other way round and read this GTIN as 03832204692975.
        /// </summary>
        [Fact]
        public void ReadsRssLimitedGtinWithItsCheckDigit()
        {
            var codes = Images.Read(RssSymbols.RssLimited("0383220469291"), Symbologies.RssLimited);
            Assert.Single(codes);
            Assert.Equal("03832204692913", codes[0].DataString);
            Assert.Equal(Symbologies.RssLimited, codes[0].Symbology);
        }

        /// <summary>
        /// At 1.8 pixels a module some element pairs round to the wrong width, and the characters are read from
        /// each element's own width instead: all 14 of them, the last two too.
        /// </summary>
        [Fact]
        public void ReadsRssLimitedFromElementWidthsWhenPairsMisround()
        {
            // With a quiet zone of 27 px, element ends fall on fractional pixels from the start.
            var codes = Images.Read(RssSymbols.RssLimited("0393885575418", 1.8), Symbologies.RssLimited);
            Assert.Equal("03938855754182", Assert.Single(codes).DataString);
        }
    }
}
