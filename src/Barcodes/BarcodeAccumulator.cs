/*
 * Collects barcodes into a caller-supplied list until a target count is reached, and drops any bar
 * whose bounding rectangle overlaps one already held. IsComplete, SetComplete and TryAddBar lock
 * on the instance, so several threads can offer bars to one accumulator.
 */
namespace Barcodes
{
    internal class BarcodeAccumulator
    {
        private bool complete;
        private int targetCount;
        /// <summary>
        /// Held by reference, so bars already in the caller's list count toward the target and
        /// block overlapping additions, and bars added here show up in the caller's list.
        /// </summary>
        private System.Collections.ArrayList foundBars;

        internal BarcodeAccumulator(int barsToRead, System.Collections.ArrayList symb2dBars)
        {
            SetComplete(false);
            targetCount = barsToRead;
            foundBars = symb2dBars;
        }

        [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        internal bool IsComplete()
        {
            return complete;
        }

        [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void SetComplete(bool value)
        {
            complete = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        internal bool TryAddBar(Obralio.Bars.BarCode bar)
        {
            System.Drawing.Rectangle newRect = bar.BoundingRect;
            System.Collections.IEnumerator enumerator = foundBars.GetEnumerator();
            bool added = true;

            while (enumerator.MoveNext())
            {
                Obralio.Bars.BarCode existing = (Obralio.Bars.BarCode)enumerator.Current;
                System.Drawing.Rectangle existingRect = existing.BoundingRect;

                if (existingRect.IntersectsWith(newRect))
                {
                    added = false;
                    break;
                }
            }

            if (added)
            {
                foundBars.Add(bar);
            }

            // Checked even when the bar was rejected. The flag is never cleared, and a target of
            // zero or less completes on the first call.
            if (foundBars.Count >= targetCount)
            {
                SetComplete(true);
            }

            return added;
        }
    }
}
