/*
 * Keeps a copy of scanned bar widths and walks through them with a position index and a saved
 * mark. The constructor gathers width statistics, prints them when the static debug flag is set,
 * copies the widths and sizes a group array from the bar count.
 */
using System;

namespace Obralio.Bars
{
    internal class BarCursor
    {
        BarCursor(Diagnostics.DecoderDebugger debugger, int[] barWidth, int barsTotal)
        {
            log = debugger;
            position = 0;
            int totalPixels = 0, maxBar = -1, minBar = int.MaxValue;
            for (int x = 0; x < barsTotal; x++)
            {
                int w = barWidth[x];
                totalPixels += w;
                if (w > maxBar) maxBar = w;
                if (w < minBar) minBar = w;
            }
            // Integer division: for widths 3, 5, 4 the total is 12 and avBar is 4.
            int avBar = totalPixels / barsTotal;
            if (debug)
            {
                debugger.WriteLine("barsTotal = " + barsTotal +
                    "   totalPixels = " + totalPixels +
                    "   minBar = " + minBar +
                    "   maxBar = " + maxBar +
                    "   avBar = " + avBar);
                for (int x = 0; x < barsTotal; x++) debugger.Write("\t" + barWidth[x]);
                debugger.WriteLine();
            }

            barWidths = new int[barsTotal];
            Array.Copy(barWidth, 0, barWidths, 0, barsTotal);

            // One slot per nine-bar window starting at every second bar: 21 widths give (21-9)/2+1
            // = 7 slots.
            barGroups = new BarGroup[(barWidths.Length - 9) / 2 + 1];
        }

        int[] GetBarWidths() { return barWidths; }
        void SetMark(int n) { mark = n; }
        int GetMark() { return mark; }
        void SetPosition(int n) { position = n; }
        int GetPosition() { return position; }

        void SkipWidth(int n)
        {
            int runs = 0, skippedWidth = 0;
            do
            {
                skippedWidth += barWidths[position + runs];
                runs++;
            } while (skippedWidth < n);
            // The advance is always even. For widths 2, 3 and n = 5, runs reaches 2 and becomes 4.
            // An odd count of 3 also becomes 4.
            if (runs % 2 == 0) 
                runs += 2;
            else
                runs++;
            position += runs;
        }
        Diagnostics.DecoderDebugger log;
        BarGroup[] barGroups;
        int[] barWidths;
        static bool debug = true;
        int position, mark;
    }

    internal class BarGroup
    {
        BarGroup(int code, int pos, int w) 
        { 
            this.code = code;
            position = pos;
            width = w;
        }
        int code, position, width;
    }

}
