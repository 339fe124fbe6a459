using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Obralio.Bars.Tests
{
    /// <summary>
    /// Draws GS1 DataBar Omnidirectional (RSS-14) and Limited symbols from the published specification
    /// (ISO/IEC 24724), as test input: 24bpp RGB, black bars on white, bars 60 px high with 10 px above and
    /// below, and a 15-module quiet zone left and right.
    /// </summary>
    internal static class RssSymbols
    {
        /// <summary>
        /// Widths are in modules, heights and margins in pixels; only Quiet is scaled by the module
        /// size.
        /// </summary>
        const int BarHeight = 60, Margin = 10, Quiet = 15;

        /// <summary>
        /// DataBar Omnidirectional (RSS-14), 96 modules. Takes the GTIN-14 without its check
        /// digit (13 digits); readers report all 14 digits.
        /// </summary>
        public static Bitmap Rss14(string gtin13, double module = 3) => Draw(Rss14Widths(gtin13), false, module);

        public static int[] Rss14Widths(string gtin13)
        {
            // Thirteen digits overflow int, so the value is parsed as long. For 0950110153000,
            // left is 209410 and right is 858430.
            long v = long.Parse(gtin13), left = v / 4537077, right = v % 4537077;
            // Each half splits into an outside value (quotient) and an inside value (remainder).
            // The example gives 131, 203, 537 and 841.
            var d = new[] { left / 1597, left % 1597, right / 1597, right % 1597 };
            var c = new int[4][];
            int sum = 0, weight = 1;
            for (int i = 0; i < 4; i++)
            {
                // Even indices are outside characters, so d[0] and d[2] use the 16-module tables
                // and d[1] and d[3] the 15-module ones.
                c[i] = Rss14Char((int)d[i], i % 2 == 0);
                // Weights run through the elements in computation order (char 1, 2, 3, 4), not in
                // the order they are drawn.
                foreach (int e in c[i]) { sum += e * weight; weight = weight * 3 % 79; } // 3^k mod 79
            }
            int check = sum % 79;
            // The second test uses the already shifted value, so these two lines must stay in this
            // order. Together they map 0..78 onto 0..80 minus 8 and 72.
            if (check >= 8) check++;   // finder pairs (0,8) and (8,0) are not used
            if (check >= 72) check++;
            // Nine finder patterns of five widths each. The left finder is check / 9 and the right
            // is check % 9, drawn reversed.
            int[] finders = { 3,8,2,1,1, 3,5,5,1,1, 3,3,7,1,1, 3,1,9,1,1, 2,7,4,1,1, 2,5,6,1,1, 2,3,8,1,1, 1,5,7,1,1, 1,3,9,1,1 };
            // guard, char 1, left finder, char 2 reversed, char 4, right finder and char 3 reversed, guard
            return new[] { 1, 1 }.Concat(c[0]).Concat(finders.Skip(check / 9 * 5).Take(5)).Concat(c[1].Reverse())
                .Concat(c[3]).Concat(finders.Skip(check % 9 * 5).Take(5).Reverse()).Concat(c[2].Reverse())
                .Concat(new[] { 1, 1 }).ToArray();
        }

        static int[] Rss14Char(int v, bool outside)
        {
            // Outside characters: 16 modules in 5 groups; inside: 15 modules in 4 groups.
            int[] gsum = outside ? new[] { 0, 161, 961, 2015, 2715 } : new[] { 0, 336, 1036, 1516 };
            // The odd and even element sets of a group always add up to 16 (outside) or 15
            // (inside) modules.
            int[] oddModules = outside ? new[] { 12, 10, 8, 6, 4 } : new[] { 5, 7, 9, 11 };
            int[] oddWidest = outside ? new[] { 8, 6, 4, 3, 1 } : new[] { 2, 4, 6, 8 };
            int[] t = outside ? new[] { 1, 10, 34, 70, 126 } : new[] { 4, 20, 48, 81 }; // T_even, T_odd
            int g = gsum.Length - 1;
            while (v < gsum[g]) g--;
            int r = v - gsum[g], vOdd = outside ? r / t[g] : r % t[g], vEven = outside ? r % t[g] : r / t[g];
            return Interleave(RssWidths(vOdd, oddModules[g], 4, oddWidest[g], outside),
                RssWidths(vEven, (outside ? 16 : 15) - oddModules[g], 4, 9 - oddWidest[g], !outside));
        }

        /// <summary>
        /// DataBar Limited, 74 modules. Takes the GTIN-14 without its check digit (13 digits,
        /// starting with 0 or 1); that number is the encoded value. (Adding 2 015 133 531 096
        /// would set the composite linkage flag, which is not drawn.)
        /// </summary>
        public static Bitmap RssLimited(string gtin13, double module = 3) => Draw(RssLimitedWidths(gtin13), false, module);

        public static int[] RssLimitedWidths(string gtin13)
        {
            long v = long.Parse(gtin13);
            // long.Parse runs first, so an empty or non-numeric string throws FormatException
            // before this index is read.
            if (gtin13[0] > '1') throw new ArgumentException("DataBar Limited needs a leading 0 or 1");
            // Both character values must lie below 2013571, which the leading 0 or 1 keeps within
            // the tables.
            int[] a = LimitedChar((int)(v / 2013571)), b = LimitedChar((int)(v % 2013571));
            int sum = 0, weight = 1;
            foreach (int e in a.Concat(b)) { sum += e * weight; weight = weight * 3 % 89; } // 3^k mod 89
            // LimitedChecks holds 89 patterns, one for each possible sum % 89.
            var check = LimitedChecks[sum % 89].Select(ch => ch - '0');
            return new[] { 1, 1 }.Concat(a).Concat(check).Concat(b).Concat(new[] { 1, 1 }).ToArray();
        }

        static int[] LimitedChar(int v)
        {
            int[] gsum = { 0, 183064, 820064, 1000776, 1491021, 1979845, 1996939 };
            int[] oddModules = { 17, 13, 9, 15, 11, 19, 7 };
            int[] oddWidest = { 6, 5, 3, 5, 4, 8, 1 };
            int[] tEven = { 28, 728, 6454, 203, 2408, 1, 16632 };
            int g = gsum.Length - 1;
            while (v < gsum[g]) g--;
            int r = v - gsum[g];
            return Interleave(RssWidths(r / tEven[g], oddModules[g], 7, oddWidest[g], true),
                RssWidths(r % tEven[g], 26 - oddModules[g], 7, 9 - oddWidest[g], false));
        }

        // DataBar Limited check character patterns by checksum value (14 elements, 18 modules).
        static readonly string[] LimitedChecks = (
            "11111111113311 11111111123211 11111111133111 11111112113211 11111112123111 11111113113111 11111211113211 11111211123111 " +
            "11111212113111 11111311113111 11121111113211 11121111123111 11121112113111 11121211113111 11131111113111 12111111113211 " +
            "12111111123111 12111112113111 12111211113111 12121111113111 13111111113111 11111111212311 11111111222211 11111111232111 " +
            "11111112212211 11111112222111 11111113212111 11111211212211 11111211222111 11111212212111 11111311212111 11121111212211 " +
            "11121111222111 11121112212111 11121211212111 11131111212111 12111111212211 12111111222111 12111112212111 12111211212111 " +
            "12121111212111 13111111212111 11111111311311 11111111321211 11111112311211 11121111311211 12111111311211 11111121112311 " +
            "11111121122211 11111121132111 11111122112211 11121121112211 11121121122111 11121122112111 11121221112111 11131121112111 " +
            "12111121112211 12111121122111 12121121112111 11112111112311 11112111122211 11112111132111 11112112112211 11112112122111 " +
            "11112211112211 12112111112211 12112111122111 12112112112111 12112211112111 12122111112111 13112111112111 11211111112311 " +
            "11211111122211 11211111132111 11211112112211 11211112122111 11211113112111 11211211112211 11211211122111 11221111112211 " +
            "21111111122211 21111111132111 21111112112211 21111112122111 21111113112111 21111211122111 21111212112111 21121111122111 " +
            "21111111221211").Split(' ');

        /// <summary>
        /// Odd widths go to even positions, starting with the first element. even must be at least
        /// as long as odd.
        /// </summary>
        static int[] Interleave(int[] odd, int[] even) =>
            odd.SelectMany((o, i) => new[] { o, even[i] }).ToArray();

        // getRSSwidths of ISO/IEC 24724: widths of 'elements' elements totalling n modules for
        // value val; noNarrow false leaves out the combinations without a 1-module element.
        static int[] RssWidths(int val, int n, int elements, int maxWidth, bool noNarrow)
        {
            var widths = new int[elements];
            int narrowMask = 0, bar;
            for (bar = 0; bar < elements - 1; bar++)
            {
                int elmWidth, subVal;
                // narrowMask keeps a bit for each element still at width 1. It is 0 only when no
                // earlier element and not this one is narrow.
                for (elmWidth = 1, narrowMask |= 1 << bar; ; elmWidth++, narrowMask &= ~(1 << bar))
                {
                    // Counts the combinations for the remaining elements once this element takes
                    // elmWidth modules.
                    subVal = Combins(n - elmWidth - 1, elements - bar - 2);
                    if (!noNarrow && narrowMask == 0 && n - elmWidth - (elements - bar - 1) >= elements - bar - 1)
                        subVal -= Combins(n - elmWidth - (elements - bar), elements - bar - 2);
                    if (elements - bar - 1 > 1)
                    {
                        int lessVal = 0;
                        for (int mxw = n - elmWidth - (elements - bar - 2); mxw > maxWidth; mxw--)
                            lessVal += Combins(n - elmWidth - mxw - 1, elements - bar - 3);
                        subVal -= lessVal * (elements - 1 - bar);
                    }
                    else if (n - elmWidth > maxWidth) subVal--;
                    // val drops by each count until it goes negative. Width elmWidth is then the
                    // one holding val, and the last count is added back.
                    val -= subVal;
                    if (val < 0) break;
                }
                val += subVal;
                n -= elmWidth;
                widths[bar] = elmWidth;
            }
            // The last element takes whatever modules are left.
            widths[bar] = n;
            return widths;
        }

        // combins of ISO/IEC 24724: n choose r, computed the way the specification does.
        static int Combins(int n, int r)
        {
            int minDenom = Math.Min(r, n - r), maxDenom = Math.Max(r, n - r), j = 1;
            // long holds the running product. Dividing as it goes keeps each step an exact
            // integer, because k consecutive factors divide by k!.
            long val = 1;
            for (int i = n; i > maxDenom; i--)
            {
                val *= i;
                if (j <= minDenom) val /= j++;
            }
            for (; j <= minDenom; j++) val /= j;
            return (int)val;
        }

        /// <summary>
        /// Draws element widths in modules (every linear test symbol: bars 60 px high with 10 px above and below, a
        /// 15-module quiet zone left and right). A module may be a fraction of a pixel: each element ends at the pixel
        /// nearest its true end.
        /// </summary>
        public static Bitmap Draw(int[] widths, bool firstIsBar, double module)
        {
            // For RSS-14 at 3 px a module this is (96 + 30) × 3 = 378 px wide.
            var bmp = new Bitmap((int)Math.Round((widths.Sum() + 2 * Quiet) * module), BarHeight + 2 * Margin, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // Without this the spaces would keep the bitmap's initial pixel values.
                g.Clear(Color.White);
                double x = Quiet * module;
                bool bar = firstIsBar;
                foreach (int e in widths)
                {
                    // Both ends round on their own, so an element's pixel width varies. At 1.8 px,
                    // a 1-module element from x = 28.8 spans 29 to 31 and a 2-module one from 30.6
                    // spans 31 to 34.
                    int left = (int)Math.Round(x), right = (int)Math.Round(x + e * module);
                    if (bar) g.FillRectangle(Brushes.Black, left, Margin, right - left, BarHeight);
                    x += e * module;
                    bar = !bar;
                }
            }
            return bmp;
        }
    }
}
