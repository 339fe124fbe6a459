/*
 * Decodes a 2- or 5-digit supplemental symbol that lies beyond the end edge of an already-found
 * barcode. DecodeRow steps along that end edge and traces a line outward from each point into the
 * runs buffer. It finds a wide gap run, then decodes the guard, digits and separators in the runs
 * after it through DecodeCharacter. Each hit whose digit parities match the value's checksum
 * becomes an edge. Afterwards the edge with the most rectangles is turned into a BarCode and
 * attached as the supplement. DecodeCharacter rounds run widths to module counts and looks the
 * digits up in PatternLookup, which the static constructor fills.
 */
namespace Barcode.Decoding
{
  internal class BarcodeDecoder : Bars.Scanning.SymbolDecoder
  {
    #region methods

    /// <summary>
    /// Module widths 1,1,2 of the guard, written as decimal digits; DecodeCharacter returns this
    /// value when position 0 rounds to exactly that pattern.
    /// </summary>
    private const int StartGuard = 112;
    /// <summary>
    /// Sentinel returned by DecodeCharacter for a two-element 1,1 separator; it is not a width
    /// pattern itself.
    /// </summary>
    private const int Separator = 1100;
    /// <summary>
    /// Four element widths of digits 0 to 9 in odd parity, each summing to 7 modules, e.g. 3211 is
    /// 3+2+1+1.
    /// </summary>
    private static int[] OddPatterns = new[] { 3211, 2221, 2122, 1411, 1132, 1231, 1114, 1312, 1213, 3112 };
    /// <summary>
    /// Even-parity widths of digits 0 to 9; no entry repeats one in OddPatterns, so the lookup
    /// below cannot collide.
    /// </summary>
    private static int[] EvenPatterns = new[] { 1123, 1222, 2212, 1141, 2311, 1321, 4111, 2131, 3121, 2113 };
    /// <summary>
    /// Indexed by the 5-digit checksum (3*oddSum + 9*evenSum) % 10 and compared with the string of
    /// 'O'/'E' parities collected for the five digits.
    /// </summary>
    private static string[] ParityPatterns = new[]
    {
      TextHelpers.DecodeBase64Text("RQBFAE8ATwBPAA=="),
      TextHelpers.DecodeBase64Text("RQBPAEUATwBPAA=="),
      TextHelpers.DecodeBase64Text("RQBPAE8ARQBPAA=="),
      TextHelpers.DecodeBase64Text("RQBPAE8ATwBFAA=="),
      TextHelpers.DecodeBase64Text("TwBFAEUATwBPAA=="),
      TextHelpers.DecodeBase64Text("TwBPAEUARQBPAA=="),
      TextHelpers.DecodeBase64Text("TwBPAE8ARQBFAA=="),
      TextHelpers.DecodeBase64Text("TwBFAE8ARQBPAA=="),
      "OEOOE",
      TextHelpers.DecodeBase64Text("TwBPAEUATwBFAA==")
    };
    /// <summary>
    /// Maps a 4-digit width number to 0-9 for odd patterns and 10-19 for even ones; a missing key
    /// yields null, which DecodeCharacter treats as no match.
    /// </summary>
    private static System.Collections.Hashtable PatternLookup = null;

    static BarcodeDecoder()
    {
      PatternLookup = new System.Collections.Hashtable();
      for (int index = 0; index < 10; index++)
      {
        PatternLookup[OddPatterns[index]] = index;
      }

      for (int index = 0; index < 10; index++)
      {
        PatternLookup[EvenPatterns[index]] = index + 10;
      }
    }

    /// <summary>
    /// Digit count of the supplement; the constructor does not check it, and every test below
    /// treats any value other than 2 as the 5-digit layout.
    /// </summary>
    private int digitCount;

    internal BarcodeDecoder(int supplemental, Diagnostics.DecoderDebugger debugger)
        : base(debugger)
    {
      digitCount = supplemental;
    }

    internal override int CalculateRun(int x, int y, int count, int[] runs, int direction, int threshold)
    {
      int result = System.Int32.MaxValue;
      return result;
    }

    internal override bool LinkEdges(int count, int[] runs, Obralio.Bars.BarEdge first, Obralio.Bars.BarEdge second)
    {
      bool linked = false;
      return linked;
    }


    internal override double GetBarUnit()
    {
      double unit = 0;
      return unit;
    }

    internal override double GetSpaceUnit()
    {
      double unit = 0;
      return unit;
    }

    internal override Obralio.Bars.Symbologies GetSymbology()
    {
      Obralio.Bars.Symbologies symbology = digitCount == 2 ? Obralio.Bars.Symbologies.Plus2 : Obralio.Bars.Symbologies.Plus5;
      return symbology;
    }

    /// <summary>
    /// Returns digitCount only when runCount equals the run total of that layout (13 for two
    /// digits, 31 for five), otherwise -1.
    /// </summary>
    internal override int GetModuleWidth(int runCount)
    {
      int width;
      if (digitCount == 2 && runCount == 13)
      {
        width = 2;
      }
      else if (digitCount == 5 && runCount == 31)
      {
        width = 5;
      }
      else
      {
        width = -1;
      }

      return width;
    }

    internal override bool HasQuietZone()
    {
      bool quietZone = false;
      return quietZone;
    }

    internal void DecodeRow(Obralio.Bars.BarCode barCode, Obralio.Bars.BarReader reader, int[] runs, Diagnostics.DecoderDebugger debugger)
    {
      char[] parities = new char[digitCount];
      Obralio.Bars.Directions direction = barCode.ReadDirection;
      Geometry.Point2 startPoint = barCode.GetEndEdge().GetStartPoint();
      Geometry.Point2 endPoint = barCode.GetEndEdge().GetEndPoint();
      double slope = barCode.GetEndEdge().GetSlope();
      double intercept = barCode.GetEndEdge().GetIntercept();
      int edgeLength = barCode.GetEndEdge().Length();
      System.Drawing.Rectangle bounds = barCode.BoundingRect;
      int maxSize = System.Math.Max(bounds.Width, bounds.Height);
      // sine and cosine of the angle whose tangent is slope; slope 0 gives cosine 1 and sine 0, so
      // the step is (maxSize, 0).
      double norm = System.Math.Sqrt(slope * slope + 1);
      double sine = slope / norm;
      double cosine = 1 / norm;
      // The step vector has length maxSize*cosine and runs at right angles to the end edge's line.
      int stepX = (int)(maxSize * cosine * cosine);
      int stepY = (int)(maxSize * cosine * sine);
      bool alongY = true;
      // Projects the edge length by the same cosine so the width checks below compare in the
      // trace's scale.
      edgeLength = (int)(edgeLength * cosine);
      int edgeThreshold = barCode.GetEndEdge().GetThreshold();
      int angle = 90;
      int temp;
      // Flips or rotates the step so the trace leaves the barcode in its read direction; angle is
      // passed on to CreateEdge, and the combined East|South case keeps the defaults.
      switch (direction)
      {
        case Obralio.Bars.Directions.East:
          stepY = -stepY;
          angle = 90;
          break;
        case Obralio.Bars.Directions.West:
          stepX = -stepX;
          angle = 270;
          break;
        case Obralio.Bars.Directions.South:
          alongY = false;
          temp = stepX;
          stepX = -stepY;
          stepY = temp;
          angle = 180;
          break;
        case Obralio.Bars.Directions.North:
          alongY = false;
          temp = stepX;
          stepX = stepY;
          stepY = -temp;
          angle = 360;
          break;
        case Obralio.Bars.Directions.East | Obralio.Bars.Directions.South:
          break;
      }

      // Lengthens only the x part by half, e.g. 100 becomes 150.
      stepX += stepX / 2;
      int first;
      int last;
      // Iterates over y when the edge line is x = slope*y + intercept, otherwise over x.
      if (alongY)
      {
        first = (int)startPoint.GetY();
        last = (int)endPoint.GetY();
      }
      else
      {
        first = (int)startPoint.GetX();
        last = (int)endPoint.GetX();
      }

      for (int position = first; position <= last; position++)
      {
        int lineX;
        int lineY;
        if (alongY)
        {
          lineY = position;
          lineX = (int)(slope * lineY + intercept);
        }
        else
        {
          lineX = position;
          lineY = (int)(slope * lineX + intercept);
        }

        int runCount = 0;
        runCount = reader.TraceLine(lineX, lineY, lineX + stepX, lineY + stepY, runs, edgeThreshold, edgeThreshold);
        // Run totals: 3 guard + 4 digit + 2 separator + 4 digit = 13, and 3 + 5*4 + 4*2 = 31; one
        // more run is needed for the gap before the symbol.
        int expectedRuns = digitCount == 2 ? 13 : 31;
        if (runCount < expectedRuns + 1)
        {
          continue;
        }

        // Adds up run widths until half the edge length is reached; index is the run that
        // straddles that point.
        int offset = 0;
        int index;
        for (index = 0; index < runCount; index++)
        {
          offset += runs[index];
          if (offset >= edgeLength / 2)
          {
            break;
          }
        }

        if (index == runCount)
        {
          continue;
        }

        // The straddling run must have an odd index, be at least a third of edgeLength wide, and
        // be followed by the whole symbol and one trailing run at least a quarter of edgeLength
        // wide.
        if (index % 2 == 0)
        {
          continue;
        }

        if (runs[index] < edgeLength / 3)
        {
          continue;
        }

        if (index + expectedRuns + 2 > runCount)
        {
          continue;
        }

        if (runs[index + expectedRuns + 1] < edgeLength / 4)
        {
          continue;
        }

        int check;
        // Rejects the line if any symbol run is wider than the edge itself.
        for (check = 1; check < expectedRuns + 1; check++)
        {
          if (runs[index + check] > edgeLength)
          {
            break;
          }
        }

        if (check < expectedRuns + 1)
        {
          continue;
        }

        // The symbol starts right after the gap: guard at index+1, first digit at +4, separator at
        // +8, then digits every 6 runs. The gap width caps each character's total width.
        if (DecodeCharacter(0, runs[index], runs, index + 1) != StartGuard)
        {
          continue;
        }

        int value;
        int character;
        if ((character = DecodeCharacter(1, runs[index], runs, index + 4)) < 0)
        {
          continue;
        }
        else
        {
          // Codes 0-9 are odd parity and 10-19 even; e.g. codes 3 and 17 give value 37 with
          // parities O,E.
          value = character < 10 ? character : character - 10;
          parities[0] = character < 10 ? 'O' : 'E';
        }

        if (DecodeCharacter(2, runs[index], runs, index + 8) != Separator)
        {
          continue;
        }

        if ((character = DecodeCharacter(3, runs[index], runs, index + 10)) < 0)
        {
          continue;
        }

        value = value * 10 + (character < 10 ? character : character - 10);
        parities[1] = character < 10 ? 'O' : 'E';
        if (digitCount == 5)
        {
          if (DecodeCharacter(4, runs[index], runs, index + 14) != Separator)
          {
            continue;
          }

          if ((character = DecodeCharacter(5, runs[index], runs, index + 16)) < 0)
          {
            continue;
          }

          value = value * 10 + (character < 10 ? character : character - 10);
          parities[2] = character < 10 ? 'O' : 'E';
          if (DecodeCharacter(6, runs[index], runs, index + 20) != Separator)
          {
            continue;
          }

          if ((character = DecodeCharacter(7, runs[index], runs, index + 22)) < 0)
          {
            continue;
          }

          value = value * 10 + (character < 10 ? character : character - 10);
          parities[3] = character < 10 ? 'O' : 'E';
          if (DecodeCharacter(8, runs[index], runs, index + 26) != Separator)
          {
            continue;
          }

          if ((character = DecodeCharacter(9, runs[index], runs, index + 28)) < 0)
          {
            continue;
          }

          value = value * 10 + (character < 10 ? character : character - 10);
          parities[4] = character < 10 ? 'O' : 'E';
        }

        bool valid = false;
        if (digitCount == 2)
        {
          // value % 4 fixes the required parity pair; for 37 the remainder is 1, so O,E is valid.
          int remainder = value % 4;
          if (remainder == 0 && parities[0] == 'O' && parities[1] == 'O' ||
              remainder == 1 && parities[0] == 'O' && parities[1] == 'E' ||
              remainder == 2 && parities[0] == 'E' && parities[1] == 'O' ||
              remainder == 3 && parities[0] == 'E' && parities[1] == 'E')
          {
            valid = true;
          }
        }
        else
        {
          // Takes digits from the right: the 1st, 3rd and 5th sum into oddSum, the 2nd and 4th
          // into evenSum. For 12345 that is 9 and 6, and (27+54) % 10 selects ParityPatterns[1].
          int digits = value;
          int oddSum = digits % 10;
          digits /= 10;
          int evenSum = digits % 10;
          digits /= 10;
          oddSum += digits % 10;
          digits /= 10;
          evenSum += digits % 10;
          digits /= 10;
          oddSum += digits % 10;
          digits /= 10;
          if (ParityPatterns[(3 * oddSum + 9 * evenSum) % 10].Equals(new string(parities)))
          {
            valid = true;
          }
        }

        if (valid)
        {
          int dx = 0;
          int dy = 0;
          if (alongY)
          {
            // Splits the offset to the straddling run into x and y parts by slope; with slope 0
            // and alongY, all of it goes to dx. The signs then follow the step direction.
            dx = (int)(offset / (1 + System.Math.Abs(slope)));
            dy = offset - dx;
          }
          else
          {
            dy = (int)(offset / (1 + System.Math.Abs(slope)));
            dx = offset - dy;
          }

          if (stepX < 0)
          {
            dx = -dx;
          }

          if (stepY < 0)
          {
            dy = -dy;
          }

          CreateEdge(lineX + dx, lineY + dy, runs, index + 1, 7, angle, value, true, edgeThreshold);
        }
      }

      // Keeps one edge: the one with the most rectangles, and the earliest of them on a tie; with
      // no edges no supplement is built.
      FilterEdges(Obralio.Bars.Symbologies.Plus2);
      if (GetEdges().Count == 0)
      {
        return;
      }

      int maxCount = 0;
      int bestIndex = 0;
      for (int index = 0; index < GetEdges().Count; index++)
      {
        int count = ((Obralio.Bars.BarEdge)GetEdges()[index]).GetRectangles().Count;
        if (count > maxCount)
        {
          maxCount = count;
          bestIndex = index;
        }
      }

      Obralio.Bars.BarEdge bestEdge = (Obralio.Bars.BarEdge)GetEdges()[bestIndex];
      GetEdges().Clear();
      GetEdges().Add(bestEdge);
      bestEdge.GetLine();
      bestEdge.Retrace(reader, runs, false, debugger);
      Obralio.Bars.BarEdge endEdge = new Obralio.Bars.BarEdge(digitCount, bestEdge);
      // The value was accumulated as an int, so ConvertText pads it on the left up to digitCount
      // characters.
      string text = ConvertText("" + bestEdge.GetPatternValue());
      Obralio.Bars.BarCode supplement = new Obralio.Bars.BarCode(text, -1, -1, bestEdge, endEdge, GetSymbology(), debugger);
      supplement.SetDataString(text);
      supplement.SetEntryCount(maxCount);
      supplement.UpdateBounds();
      // Replaces an existing supplement only if the new one has at least as many entries, so a tie
      // goes to the newer result.
      if (barCode.Supplemental == null || barCode.Supplemental.GetEntryCount() <= supplement.GetEntryCount())
      {
        barCode.SetSupplemental(supplement);
      }
    }

    /// <summary>
    /// Rounds the runs from start into module widths and returns StartGuard, Separator, a code 0-19
    /// or -1. Position 0 is the guard (3 runs, 4 modules), even positions are separators (2 runs, 2
    /// modules), odd positions are digits (4 runs, 7 modules).
    /// </summary>
    private int DecodeCharacter(int position, int width, int[] runs, int start)
    {
      int elementCount, moduleCount, total;
      int[] scaled;
      int i, modules, remainder;
      int[] widths, errors;
      int pattern;
      object entry;
      int worstIndex, worstError, result;
      if (position == 0)
      {
        elementCount = 3;
        moduleCount = 4;
      }
      else if (position % 2 == 0)
      {
        elementCount = 2;
        moduleCount = 2;
      }
      else
      {
        elementCount = 4;
        moduleCount = 7;
      }

      total = 0;
      scaled = new int[elementCount];
      for (i = 0; i < elementCount; i++)
      {
        scaled[i] = runs[start + i] * moduleCount;
        total += runs[start + i];
        // Fails as soon as the running total exceeds the gap width passed in.
        if (total > width)
        {
          return -1;
        }
      }

      widths = new int[elementCount];
      errors = new int[elementCount];
      for (i = 0; i < elementCount; i++)
      {
        widths[i] = scaled[i];
      }

      // Divides each scaled width by total and carries the rounding remainder into the next
      // element. Runs 6,4,2,2 give scaled widths 42,28,14,14 over 14, which round to 3,2,1,1, i.e.
      // digit 0 odd.
      for (i = 0; i < elementCount; i++)
      {
        modules = widths[i] / total;
        remainder = widths[i] % total;
        // A zero rounds up to one module, and so does a remainder above half; subtracting total
        // makes the carried error negative.
        if (modules == 0 || remainder > total / 2)
        {
          modules++;
          remainder -= total;
        }

        errors[i] = remainder;
        if (i < elementCount - 1)
        {
          widths[i + 1] += remainder;
        }

        widths[i] = modules;
      }

      if (position == 0)
      {
        // E.g. runs 2,2,4 give scaled widths 8,8,16 over 8, which round to 1,1,2 and match
        // StartGuard.
        pattern = widths[0] * 100 + widths[1] * 10 + widths[2];
        result = pattern == StartGuard ? StartGuard : -1;
      }
      else if (position % 2 == 0)
      {
        pattern = widths[0] * 10 + widths[1];
        result = pattern == 11 ? Separator : -1;
      }
      else
      {
        entry = PatternLookup[widths[0] * 1000 + widths[1] * 100 + widths[2] * 10 + widths[3]];
        if (entry != null)
        {
          result = (int)entry;
        }
        else
        {
          // First fallback: the element with the largest error (the last one is not considered) is
          // rounded the other way and the forward pass is redone.
          worstIndex = 0;
          worstError = System.Math.Abs(errors[0]);
          for (i = 1; i < elementCount - 1; i++)
          {
            if (System.Math.Abs(errors[i]) > worstError)
            {
              worstError = System.Math.Abs(errors[i]);
              worstIndex = i;
            }
          }

          for (i = 0; i < elementCount; i++)
          {
            widths[i] = scaled[i];
          }

          for (i = 0; i < elementCount; i++)
          {
            modules = widths[i] / total;
            remainder = widths[i] % total;
            if (modules == 0)
            {
              modules++;
              remainder -= total;
            }
            else if (i == worstIndex)
            {
              if (remainder <= total / 2)
              {
                modules++;
                remainder -= total;
              }
            }
            else
            {
              if (remainder > total / 2)
              {
                modules++;
                remainder -= total;
              }
            }

            if (i < elementCount - 1)
            {
              widths[i + 1] += remainder;
            }

            widths[i] = modules;
          }

          entry = PatternLookup[widths[0] * 1000 + widths[1] * 100 + widths[2] * 10 + widths[3]];
          if (entry != null)
          {
            result = (int)entry;
          }
          else
          {
            // Second fallback repeats the rounding from the last element backward, carrying
            // remainders leftward.
            for (i = 0; i < elementCount; i++)
            {
              widths[i] = scaled[i];
            }

            for (i = elementCount - 1; i >= 0; i--)
            {
              modules = widths[i] / total;
              remainder = widths[i] % total;
              if (modules == 0 || remainder > total / 2)
              {
                modules++;
                remainder -= total;
              }

              errors[i] = remainder;
              if (i > 0)
              {
                widths[i - 1] += remainder;
              }

              widths[i] = modules;
            }

            entry = PatternLookup[widths[0] * 1000 + widths[1] * 100 + widths[2] * 10 + widths[3]];
            if (entry != null)
            {
              result = (int)entry;
            }
            else
            {
              // Last fallback flips the worst element of the backward pass (element 0 is not
              // considered); if no pattern matches, the result is -1.
              worstIndex = elementCount - 1;
              worstError = System.Math.Abs(errors[elementCount - 1]);
              for (i = elementCount - 1; i > 0; i--)
              {
                if (System.Math.Abs(errors[i]) > worstError)
                {
                  worstError = System.Math.Abs(errors[i]);
                  worstIndex = i;
                }
              }

              for (i = 0; i < elementCount; i++)
              {
                widths[i] = scaled[i];
              }

              for (i = elementCount - 1; i >= 0; i--)
              {
                modules = widths[i] / total;
                remainder = widths[i] % total;
                if (modules == 0)
                {
                  modules++;
                  remainder -= total;
                }
                else if (i == worstIndex)
                {
                  if (remainder <= total / 2)
                  {
                    modules++;
                    remainder -= total;
                  }
                }
                else
                {
                  if (remainder > total / 2)
                  {
                    modules++;
                    remainder -= total;
                  }
                }

                if (i > 0)
                {
                  widths[i - 1] += remainder;
                }

                widths[i] = modules;
              }

              entry = PatternLookup[widths[0] * 1000 + widths[1] * 100 + widths[2] * 10 + widths[3]];
              if (entry != null)
              {
                result = (int)entry;
              }
              else
              {
                result = -1;
              }
            }
          }
        }
      }

      return result;
    }

    internal override string ConvertText(string text)
    {
      while (text.Length < digitCount)
      {
        text = TextHelpers.DecodeBase64Text("MAA=") + text;
      }

      string result = text;
      return result;
    }

    #endregion
  }
}
