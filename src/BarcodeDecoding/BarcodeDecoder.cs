/*
 * Turns a run of measured bar and space widths into whole module counts, packs them into a decimal
 * key and looks that key up in the table given at construction. The stored value is returned only
 * when it lies within [minValue, maxValue], and -1 otherwise. Up to four roundings are tried in
 * turn: forward error diffusion, forward with the largest-error element rounded the other way,
 * backward diffusion, and backward with a flipped element. The three scratch arrays are fields
 * reused and overwritten by every call.
 */
namespace BarcodeDecoding;
using System;

abstract internal class BarcodeDecoder : Bars.Scanning.SymbolDecoder
{
    /// <summary>
    /// Maps packed module-width keys to decoded values; both are handled as boxed ints.
    /// </summary>
    private System.Collections.Hashtable barData;
    
    internal BarcodeDecoder(System.Collections.Hashtable barData,Diagnostics.DecoderDebugger debugger):base(debugger) 
    {
        this.barData = barData;    
    }
    
    /// <summary>
    /// Scratch buffers of length 10, so count may not exceed 10; scaledWidths keeps the unrounded
    /// products so each pass can restart from them.
    /// </summary>
    private int[] scaledWidths = new int[10];
    private int[] moduleWidths = new int[10];
    private int[] remainders = new int[10];
    internal int DecodeBarSequence(int[] widths,int offset,int count,int scale,int minValue,int maxValue)
    {
        int total = 0;
        int i;
        for (i = 0;i < count;i++)
        {
            // Each width times scale, divided later by the sum of widths, gives its share of scale
            // modules without floating point.
            this.scaledWidths[i] = widths[offset + i] * scale;
            total = total + widths[offset + i];
        }
        for (i = 0;i < count;i++)
        {
            this.moduleWidths[i] = this.scaledWidths[i];
        }
        for (i = 0;i < count;i++)
        {
            // Rounds to nearest, never to zero, and adds the signed error to the next element.
            // Example: widths 5,3,2,2 with scale 7 give total 12 and scaled values 35,21,14,14.
            // Then 35/12 rounds up to 3 carrying -1, 20/12 rounds to 2 carrying -4, 10/12 is
            // forced to 1 carrying -2, and 12/12 is 1, giving 3,2,1,1.
            int quotient = this.moduleWidths[i] / total;
            int remainder = this.moduleWidths[i] % total;
            if (quotient == 0 || remainder > total / 2)
            {
                quotient++;
                remainder = remainder - total;
            }
            this.remainders[i] = remainder;
            if (i < count - 1)
            {
                this.moduleWidths[i + 1] = this.moduleWidths[i + 1] + remainder;
            }
            this.moduleWidths[i] = quotient;
        }
        object entry = null;
        int value = 0;
        int multiplier = 1;
        int key = 0;
        int j;
        // The first element becomes the most significant decimal digit, so 3,2,1,1 becomes key
        // 3211.
        for (j = 0;j < count;j++)
        {
            key = key + this.moduleWidths[count - j - 1] * multiplier;
            multiplier = multiplier * 10;
        }
        // A missing key yields null and becomes -1, which fails the range test unless minValue is
        // at most -1.
        entry = this.barData[key];
        if (entry != null)
        {
            value = (int) entry;
        }
        else
        {
            value = -1;
        }
        if (value >= minValue && value <= maxValue)
        {
            return value;
        }
        // Picks the first-pass element with the largest absolute error; the loop stops before the
        // last index, so that index is never chosen.
        int maxIndex = 0;
        int maxRemainder = Math.Abs(this.remainders[0]);
        for (i = 1;i < count - 1;i++)
        {
            if (Math.Abs(this.remainders[i]) > maxRemainder)
            {
                maxRemainder = Math.Abs(this.remainders[i]);
                maxIndex = i;
            }
        }
        for (i = 0;i < count;i++)
        {
            this.moduleWidths[i] = this.scaledWidths[i];
        }
        for (i = 0;i < count;i++)
        {
            int quotient = this.moduleWidths[i] / total;
            int remainder = this.moduleWidths[i] % total;
            if (quotient == 0)
            {
                quotient++;
                remainder = remainder - total;
            }
            else if (i == maxIndex)
            {
                // The chosen element is rounded against the normal rule: up when the carried
                // remainder is at most half, down otherwise. A zero quotient is still forced to 1
                // first.
                if (remainder <= total / 2)
                {
                    quotient++;
                    remainder = remainder - total;
                }
            }
            else if (remainder > total / 2)
            {
                quotient++;
                remainder = remainder - total;
            }
            if (i < count - 1)
            {
                this.moduleWidths[i + 1] = this.moduleWidths[i + 1] + remainder;
            }
            this.moduleWidths[i] = quotient;
        }
        multiplier = 1;
        key = 0;
        for (j = 0;j < count;j++)
        {
            key = key + this.moduleWidths[count - j - 1] * multiplier;
            multiplier = multiplier * 10;
        }
        entry = this.barData[key];
        if (entry != null)
        {
            value = (int) entry;
        }
        else
        {
            value = -1;
        }
        if (value >= minValue && value <= maxValue)
        {
            return value;
        }
        for (i = 0;i < count;i++)
        {
            this.moduleWidths[i] = this.scaledWidths[i];
        }
        // Same diffusion run from the last element back to the first, carrying errors toward the
        // start and storing them for the next search.
        for (i = count - 1;i >= 0;i--)
        {
            int quotient = this.moduleWidths[i] / total;
            int remainder = this.moduleWidths[i] % total;
            if (quotient == 0 || remainder > total / 2)
            {
                quotient++;
                remainder = remainder - total;
            }
            this.remainders[i] = remainder;
            if (i > 0)
            {
                this.moduleWidths[i - 1] = this.moduleWidths[i - 1] + remainder;
            }
            this.moduleWidths[i] = quotient;
        }
        multiplier = 1;
        key = 0;
        for (j = 0;j < count;j++)
        {
            key = key + this.moduleWidths[count - j - 1] * multiplier;
            multiplier = multiplier * 10;
        }
        entry = this.barData[key];
        if (entry != null)
        {
            value = (int) entry;
        }
        else
        {
            value = -1;
        }
        if (value >= minValue && value <= maxValue)
        {
            return value;
        }
        // Mirrors the forward search, starting at the last element and never choosing index 0.
        maxIndex = count - 1;
        maxRemainder = Math.Abs(this.remainders[count - 1]);
        for (i = count - 1;i > 0;i--)
        {
            if (Math.Abs(this.remainders[i]) > maxRemainder)
            {
                maxRemainder = Math.Abs(this.remainders[i]);
                maxIndex = i;
            }
        }
        for (i = 0;i < count;i++)
        {
            this.moduleWidths[i] = this.scaledWidths[i];
        }
        for (i = count - 1;i >= 0;i--)
        {
            int quotient = this.moduleWidths[i] / total;
            int remainder = this.moduleWidths[i] % total;
            if (quotient == 0)
            {
                quotient++;
                remainder = remainder - total;
            }
            else if (i == maxIndex)
            {
                if (remainder <= total / 2)
                {
                    quotient++;
                    remainder = remainder - total;
                }
            }
            else if (remainder > total / 2)
            {
                quotient++;
                remainder = remainder - total;
            }
            if (i > 0)
            {
                this.moduleWidths[i - 1] = this.moduleWidths[i - 1] + remainder;
            }
            this.moduleWidths[i] = quotient;
        }
        multiplier = 1;
        key = 0;
        for (j = 0;j < count;j++)
        {
            key = key + this.moduleWidths[count - j - 1] * multiplier;
            multiplier = multiplier * 10;
        }
        entry = this.barData[key];
        if (entry != null)
        {
            value = (int) entry;
        }
        else
        {
            value = -1;
        }
        if (value >= minValue && value <= maxValue)
        {
            return value;
        }
        // None of the four roundings gave a value in range.
        return -1;
    }
}
