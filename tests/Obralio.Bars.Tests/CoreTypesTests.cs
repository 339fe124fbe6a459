/*
 * Tests the bookkeeping that the scan relies on, using a Code39Decoder whose debugger discards its
 * output. Hand-built BarEdge objects and lists of character values go into AddBarCode. The tests
 * then check the results of PruneBarCodes and RemoveOverlaps against GetBarCodes. CreateEdge is
 * called directly to test how edges consolidate.
 */
using System.Collections;
using System.Drawing;
using System.IO;
using Barcodes.Code39;
using Xunit;

namespace Obralio.Bars.Tests
{
    /// <summary>The rules of BarEdge and BarCode that the scan rests on, through the Code 39 decoder.</summary>
    public class CoreTypesTests
    {
        /// <summary>
        /// Writes to TextWriter.Null, so diagnostic output is dropped; this one static instance is
        /// shared by every test here.
        /// </summary>
        private static readonly Diagnostics.DecoderDebugger Debugger = new Diagnostics.DecoderDebugger(TextWriter.Null);

        /// <summary>
        /// Only enforceChecksum varies between tests; the remaining constructor arguments stay
        /// fixed.
        /// </summary>
        private static Code39Decoder Decoder(bool enforceChecksum = false)
        {
            return new Code39Decoder(Debugger, enforceChecksum, false, false, 1, false);
        }

        /// <summary>
        /// Each edge is a 30 by 1 rectangle at (x, y). The start flag tells a start edge from an
        /// end edge.
        /// </summary>
        private static BarEdge Edge(int x, int y, bool start)
        {
            return new BarEdge(90, 39, new Rectangle(x, y, 30, 1), start, 0, 9, 128, Debugger);
        }

        /// <summary>
        /// AddBarCode takes an ArrayList of character values, and 0xFFFF marks a character that was
        /// not read.
        /// </summary>
        private static ArrayList Chars(params int[] values)
        {
            return new ArrayList(values);
        }

        [Fact]
        public void ReadsMergeOverUnreadCharactersAndTheMostEntriesWin()
        {
            var decoder = Decoder();
            BarEdge start = Edge(10, 10, true), end = Edge(200, 10, false);
            // The second read differs from the first only where one of them holds 0xFFFF, so it
            // merges into the same code and the gaps fill in as A, B. The third read has 12 where
            // the merged code has 10, so it becomes a separate code.
            BarCode merged = decoder.AddBarCode(Chars(39, 10, 0xFFFF, 39), -1, -1, start, end);
            Assert.Same(merged, decoder.AddBarCode(Chars(39, 0xFFFF, 11, 39), -1, -1, start, end));
            BarCode other = decoder.AddBarCode(Chars(39, 12, 11, 39), -1, -1, start, end);
            Assert.NotSame(merged, other);

            // The merged code has two entries and the other has one, so only the merged code
            // survives.
            decoder.PruneBarCodes();

            var code = (BarCode)Assert.Single(decoder.GetBarCodes().ToArray());
            Assert.Same(merged, code);
            Assert.Equal(2, code.GetEntryCount());
            Assert.Equal("AB", code.DataString);
        }

        [Fact]
        public void CodesThatDoNotDecodeArePruned()
        {
            var decoder = Decoder(enforceChecksum: true);
            // A, B, C check X (33) is right; check Y (34) is wrong; an unread character never decodes.
            decoder.AddBarCode(Chars(39, 10, 11, 12, 34, 39), -1, -1, Edge(10, 10, true), Edge(200, 10, false));
            // Each code sits on its own y, so none of them merges with another.
            decoder.AddBarCode(Chars(39, 10, 0xFFFF, 12, 33, 39), -1, -1, Edge(10, 50, true), Edge(200, 50, false));
            BarCode good = decoder.AddBarCode(Chars(39, 10, 11, 12, 33, 39), -1, -1, Edge(10, 90, true), Edge(200, 90, false));

            decoder.PruneBarCodes();

            Assert.Same(good, Assert.Single(decoder.GetBarCodes().ToArray()));
            Assert.Equal("ABC", good.DataString);
        }

        [Fact]
        public void OfTwoOverlappingCodesTheOneWithMoreEntriesStays()
        {
            var decoder = Decoder();
            BarCode once = decoder.AddBarCode(Chars(39, 10, 39), -1, -1, Edge(10, 10, true), Edge(150, 10, false));
            BarEdge start = Edge(40, 10, true), end = Edge(200, 10, false);
            // A second rectangle five rows lower makes this edge, and the end edge below, span
            // more than one line.
            start.ApplyConsolidationWith(new Rectangle(41, 15, 30, 1));
            end.ApplyConsolidationWith(new Rectangle(201, 15, 30, 1));
            BarCode twice = decoder.AddBarCode(Chars(39, 11, 39), -1, -1, start, end);
            // The same read over the same edges merges into twice, which then has more entries
            // than once.
            decoder.AddBarCode(Chars(39, 11, 39), -1, -1, start, end);
            BarCode apart = decoder.AddBarCode(Chars(39, 12, 39), -1, -1, Edge(10, 100, true), Edge(200, 100, false));

            decoder.RemoveOverlaps();

            // The dropped code leaves a null in its slot, so the list keeps its length and order.
            Assert.Equal(new[] { null, twice, apart }, decoder.GetBarCodes().ToArray());
            Assert.NotNull(once);
        }

        [Fact]
        public void EdgesOnConsecutiveLinesConsolidateAndAFarOneDoesNot()
        {
            var decoder = Decoder();
            int[] runs = { 20, 3, 3, 3, 9, 9, 3, 9, 3, 3, 20 };
            BarEdge first = decoder.CreateEdge(0, 10, runs, 1, 9, 90, 39, true, 128);
            // An edge at x 1 on y 15 joins first, while one at x 60 does not.
            Assert.Same(first, decoder.CreateEdge(1, 15, runs, 1, 9, 90, 39, true, 128));
            Assert.NotSame(first, decoder.CreateEdge(60, 20, runs, 1, 9, 90, 39, true, 128));
            decoder.RemoveEdges(200, true);
            Assert.NotSame(first, decoder.CreateEdge(1, 200, runs, 1, 9, 90, 39, true, 128));

            // Three edges remain: first, the one at x 60 and the one at y 200.
            Assert.Equal(3, decoder.GetEdges().Count);
            Assert.Equal(2, first.GetRectangles().Count);
            // Height 6 covers y 10 through 15, the union of both consolidated lines.
            Assert.Equal(new Rectangle(20, 10, 46, 6), first.GetBounds());
        }

        /// <summary>The RSS decoders project probes onto an edge's line: one of a single scan line must not be a point.</summary>
        [Fact]
        public void AnEdgeOfOneLineHasALineToProjectOnto()
        {
            // The edge's line runs vertically through x 10, so the probe (50, 12) projects to (10,
            // 12).
            Geometry.Point2 projected = Edge(10, 10, true).GetLine().ProjectPoint(new Geometry.Point2(50, 12));
            Assert.Equal(10, projected.GetX(), 3);
            Assert.Equal(12, projected.GetY(), 3);
        }
    }
}
