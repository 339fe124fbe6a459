/*
 * Tallies samples per intensity level (0–255) and derives threshold candidates from that
 * histogram. Callers fill Counts, then Analyze runs once and caches the first two occupied levels,
 * the tallest bin and the count-weighted mean. GetMeanLevel and BuildCandidates run it on first
 * use. BuildCandidates offers the mean plus levels 16 apart around 128, keeping each one only if a
 * nearby bin rises above a small noise floor.
 */
using System.Collections;
using Diagnostics;

namespace Analysis.Histogram
{
    internal class FrequencyModel
    {
        private bool analyzed = false;
        /// <summary>
        /// Indexed by level; fill it before the first analysis, because later changes are never
        /// re-read.
        /// </summary>
        internal long[] Counts = new long[256];
        private long peakCount;
        private int levelCount = 0;

        //bi-modal thresholds;
        private int lowestLevel = 0;

        /// <summary>
        /// Set only when at least two bins are occupied.
        /// </summary>
        private int secondLevel = 0;

        //single threshold (the original)
        private int meanLevel = 128;

        internal DecoderDebugger Owner;

        internal FrequencyModel()
        {
        }

        internal bool IsAnalyzed()
        {
            return analyzed;
        }

        internal bool HasTwoLevels()
        {
            return (analyzed && (levelCount == 2));
        }

        internal int NarrowToMidpoint(int value)
        {
            // With exactly two occupied levels, values strictly between them pass through and
            // anything else becomes their midpoint, e.g. levels 20 and 200 turn 250 into 110;
            // otherwise value is unchanged.
            return (HasTwoLevels()) ? (value > lowestLevel && value < secondLevel) ? value : (lowestLevel + secondLevel) / 2 : value;
        }

        internal void Analyze()
        {
            if (!analyzed)
            {
                levelCount = 0;

                // Starting at -1 makes the first occupied bin become the peak.
                peakCount = -1;
                long weightedSum = 0;
                long total = 0;

                for (int level = 0; level < 256; level++)
                {
                    if (Counts[level] != 0)
                    {
                        if (levelCount == 0)
                        {
                            lowestLevel = level;
                        }

                        if (levelCount == 1)
                        {
                            secondLevel = level;
                        }
                        levelCount++;

                        if (Counts[level] > peakCount)
                        {
                            peakCount = Counts[level];
                        }

                        weightedSum += (level * Counts[level]);
                        total += Counts[level];
                    }
                }

                // An empty histogram keeps the previous mean, 128 by default.
                if (total > 0)
                {
                    // Integer division truncates: 10 samples at 0 and 10 at 255 give 2550/20 =
                    // 127.
                    meanLevel = (int) (weightedSum / total);
                }

                analyzed = true;
            }
        }

        internal int GetMeanLevel()
        {
            if (!analyzed)
            {
                Analyze();
            }

            return meanLevel;
        }

        /// <summary>
        /// Scans bins after start up to and including target, in either direction; target equal to
        /// start gives false.
        /// </summary>
        private bool HasPeakBetween(int target, int start, long minimum)
        {
            if (target > start)
            {
                for (int level = (start + 1); level <= target; level++)
                {
                    if (Counts[level] > minimum)
                    {
                        return true;
                    }
                }
            }
            else
            {
                for (int level = (start - 1); level >= target; level--)
                {
                    if (Counts[level] > minimum)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal int[] BuildCandidates()
        {
            if (!analyzed)
            {
                Analyze();
            }

            // Noise floor of 1/1024 of the tallest bin, e.g. a peak of 5000 gives 4.
            long minimum = peakCount / 1024;
            ArrayList candidates = new ArrayList();

            //adding the single threshold
            int step = 16;

            // The mean is added only if a bin between 128 and it clears the floor, so a mean of
            // exactly 128 never is.
            if (HasPeakBetween(meanLevel, 128, minimum))
            {
                candidates.Add(meanLevel);
            }

            // Eight rungs per side, 128..240 and 128..16; index 0 is 128 on both and is skipped
            // below.
            int[] upper = new int[(128 / step)];
            for (int i = 0; i < upper.Length; i++)
            {
                upper[i] = (128 + (step * i));
            }
            int[] lower = new int[upper.Length];
            for (int i = 0; i < upper.Length; i++)
            {
                lower[i] = (128 - (step * i));
            }

            for (int i = 1; i < upper.Length; i++)
            {
                // A rung is kept when the band just inside it has a bin above the floor, e.g. 160
                // needs one in 145–160.
                if (HasPeakBetween(upper[i], upper[(i - 1)], minimum))
                {
                    candidates.Add(upper[i]);
                }

                if (HasPeakBetween(lower[i], lower[(i - 1)], minimum))
                {
                    candidates.Add(lower[i]);
                }
            }

            int[] result = new int[candidates.Count];

            for (int j = 0; j < candidates.Count; j++)
            {
                // Order is the mean first, then upper and lower rungs interleaved outward.
                result[j] = (int) candidates[j];
            }

            return result;
        }
    }
}
