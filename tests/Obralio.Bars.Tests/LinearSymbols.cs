using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Obralio.Bars.Tests
{
    /// <summary>
    /// Linear symbols drawn from their published specifications: 24bpp RGB, black on white, bars
    /// 60 px high, 10 px margin above and below, 15-module quiet zones. *Widths give element
    /// widths in modules, starting with a bar.
    /// </summary>
    internal static class LinearSymbols
    {
        const int Quiet = 15;

        // ---- Telepen, full ASCII mode ----

        /// <summary>Start '_', data, mod-127 check character, stop 'z'. Narrow 1 module, wide 3.</summary>
        public static Bitmap Telepen(string ascii, int module = 3) => RssSymbols.Draw(TelepenWidths(ascii), true, module);

        /// <summary>
        /// Any character above 127 throws. Empty input still gets the start, a NUL check character
        /// and the stop.
        /// </summary>
        public static int[] TelepenWidths(string ascii)
        {
            if (ascii.Any(ch => ch > 127)) throw new ArgumentException("Telepen encodes ASCII 0-127 only");
            int sum = ascii.Sum(ch => (int)ch);
            // The check character makes the sum a multiple of 127 (NUL if it already is one).
            string text = "_" + ascii + (char)((127 - sum % 127) % 127) + "z";
            var bits = new List<bool>();
            foreach (char ch in text)
            {
                int v = ch;
                if (Convert.ToString(v, 2).Count(b => b == '1') % 2 == 1) v |= 0x80; // even parity bit
                for (int i = 0; i < 8; i++) bits.Add(((v >> i) & 1) == 1);          // LSB first
            }
            // Bits to bar/space pairs; zeros come in pairs within each character.
            var w = new List<int>();
            for (int i = 0; i < bits.Count;)
            {
                if (bits[i]) { w.Add(1); w.Add(1); i++; }              // 1: narrow bar, narrow space
                else if (!bits[i + 1]) { w.Add(3); w.Add(1); i += 2; } // 00: wide bar, narrow space
                else if (!bits[i + 2]) { w.Add(3); w.Add(3); i += 3; } // 010: wide bar, wide space
                else
                {   // 01 1.. 10: narrow bar and wide space at both ends, 1s between
                    w.Add(1); w.Add(3); i += 2;
                    for (; bits[i + 1]; i++) { w.Add(1); w.Add(1); }
                    w.Add(1); w.Add(3); i += 2;
                }
            }
            // Every branch adds bar/space pairs, so the widths have even length and end with a
            // space.
            return w.ToArray();
        }

        // ---- Patch code ----

        /// <summary>
        /// Patch type "1", "2", "3", "4", "6" or "T": four narrow or wide bars with narrow spaces.
        /// Narrow elements are 2 modules and wide bars 5 (0.08 in against 0.2 in printed).
        /// </summary>
        public static Bitmap Patch(string type, int module = 3) => RssSymbols.Draw(PatchWidths(type), true, module);

        public static int[] PatchWidths(string type)
        {
            // Null, empty or longer strings give -1 and throw.
            int k = type != null && type.Length == 1 ? "12346T".IndexOf(type[0]) : -1;
            if (k < 0) throw new ArgumentException("Patch type must be 1, 2, 3, 4, 6 or T");
            string bars = new[] { "WWNN", "WNNW", "WNWN", "NWWN", "NNWW", "NWNW" }[k];
            // A 2-module space precedes each bar, and Skip(1) drops the first one. For example,
            // "T" (NWNW) gives 2,2,5,2,2,2,5.
            return bars.SelectMany((b, i) => new[] { 2, b == 'W' ? 5 : 2 }).Skip(1).ToArray();
        }

        // ---- EAN/UPC 2- and 5-digit add-ons ----

        static readonly string[] LCodes =
            { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        static readonly string[] Ean5Parity =   // by check value; G = even parity
            { "GGLLL", "GLGLL", "GLLGL", "GLLLG", "LGGLL", "LLGGL", "LLLGG", "LGLGL", "LGLLG", "LLGLG" };

        /// <summary>Modules ('1' = bar) of an EAN-2 or EAN-5 add-on: guard 1011, digits separated by 01.</summary>
        public static string AddOnModules(string digits)
        {
            if (digits == null || (digits.Length != 2 && digits.Length != 5) || digits.Any(ch => ch < '0' || ch > '9'))
                throw new ArgumentException("an add-on has 2 or 5 digits");
            int[] d = digits.Select(ch => ch - '0').ToArray();
            // Two digits take their parity from the value mod 4, so 12 gives 0, which is LL. Five
            // digits weight alternate digits 3 and 9, mod 10, so 51015 gives 48, then 8, which is
            // LGLLG.
            string parity = d.Length == 2 ? new[] { "LL", "LG", "GL", "GG" }[(d[0] * 10 + d[1]) % 4]
                : Ean5Parity[(3 * (d[0] + d[2] + d[4]) + 9 * (d[1] + d[3])) % 10];
            string s = "1011";
            for (int i = 0; i < d.Length; i++)
            {
                string l = LCodes[d[i]];   // G code: the L code complemented and reversed
                string g = new string(l.Reverse().Select(ch => ch == '0' ? '1' : '0').ToArray());
                // Digits after the first are preceded by 01. A 2-digit add-on is 4 + 7 + 2 + 7 =
                // 20 modules, and a 5-digit one is 4 + 35 + 8 = 47.
                s += (i > 0 ? "01" : "") + (parity[i] == 'L' ? l : g);
            }
            return s;
        }

        /// <summary>Draws the add-on on target, its guard's first bar at pixel column x.</summary>
        public static void DrawAddOn(Bitmap target, int x, int top, int height, string digits, int module = 3)
        {
            string m = AddOnModules(digits);
            using (var g = Graphics.FromImage(target))
                for (int i = 0; i < m.Length; i++)
                    if (m[i] == '1') g.FillRectangle(Brushes.Black, x + i * module, top, module, height);
        }

        /// <summary>
        /// A wider 24bpp copy of main (a UPC/EAN image, text allowed) with the add-on gapModules
        /// right of main's last bar, on that bar's rows, then a 15-module quiet zone. The module
        /// width is taken from that last bar (one module in every UPC/EAN end guard).
        /// </summary>
        public static Bitmap WithAddOn(Bitmap main, string digits, int gapModules = 9)
        {
            int w = main.Width, h = main.Height, best = 0;
            var top = new int[w];
            var len = new int[w];   // longest dark vertical run per column
            for (int x = 0; x < w; x++)
            {
                for (int y = 0, run = 0; y < h; y++)
                {
                    run = Dark(main.GetPixel(x, y)) ? run + 1 : 0;
                    // Only a strictly longer run replaces the stored one, so ties keep the upper
                    // run's top.
                    if (run > len[x]) { len[x] = run; top[x] = y - run + 1; }
                }
                best = Math.Max(best, len[x]);
            }
            if (best == 0) throw new ArgumentException("no bars found");
            // Bar columns have runs near the longest; text under the bars is much shorter.
            int last = w - 1, module = 1;
            while (len[last] < best * 3 / 4) last--;
            while (last - module >= 0 && len[last - module] >= best * 3 / 4) module++;
            int addX = last + 1 + gapModules * module;
            // The new image is wide enough for the gap, the add-on and its quiet zone, and never
            // narrower than main.
            var bmp = new Bitmap(Math.Max(w, addX + (AddOnModules(digits).Length + Quiet) * module), h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++) bmp.SetPixel(x, y, Color.FromArgb(255, main.GetPixel(x, y)));
            // The add-on uses the last bar's top and height, so its bars line up with that bar's
            // rows.
            DrawAddOn(bmp, addX, top[last], len[last], digits, module);
            return bmp;
        }

        /// <summary>
        /// A pixel is dark when its RGB sum is under 384, about half of the maximum 765.
        /// </summary>
        static bool Dark(Color c) => c.R + c.G + c.B < 384;
    }
}
