using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using Obralio.Bars;

namespace Bars
{
	namespace Scanning
	{
		/// <summary>
		/// Overrideables provided for the purpose of providing variant approaches to acquisition.
		/// </summary>
		internal abstract class SymbolDecoder
		{
			internal abstract bool HasQuietZone();

			internal abstract int CalculateRun(int x, int y, int count, int[] runs, int direction, int threshold);

			internal abstract bool LinkEdges(int runCount, int[] runs, BarEdge first, BarEdge second);

			internal abstract string ConvertText(string text);

			internal abstract Symbologies GetSymbology();

			internal abstract int GetModuleWidth(int runCount);

			internal abstract double GetBarUnit();

			internal abstract double GetSpaceUnit();

			/// <summary>
			/// Creates a decoder that does not insist on strict edges.
			/// </summary>
			internal SymbolDecoder(Diagnostics.DecoderDebugger debugger) : this(debugger, false) { }
			/// <summary>
			/// Creates a decoder with empty edge and code collections.
			/// </summary>
			internal SymbolDecoder(Diagnostics.DecoderDebugger debugger, bool strictEdges)
			{
				Diagnostics = debugger;
				this.strictEdges = strictEdges;
				Edges = new ArrayList();
				OtherEdges = new ArrayList();
				EdgeIndex = new ArrayList();
				OtherEdgeIndex = new ArrayList();
				potentialCodes = new ArrayList();

				datastreamHorizontalEdgesDictionary = new  Hashtable();
				datastreamVerticalEdgesDictionary = new Hashtable();
			}

			/// <summary>
			/// Receives diagnostic output and is handed on to the edges and codes.
			/// </summary>
			internal Diagnostics.DecoderDebugger Diagnostics;
			/// <summary>
			/// Edges found in the primary direction.
			/// </summary>
			internal ArrayList Edges;
			/// <summary>
			/// Primary edges that are still searched when new edges are merged.
			/// </summary>
			internal ArrayList EdgeIndex;
			/// <summary>
			/// Edges found in the other direction.
			/// </summary>
			internal ArrayList OtherEdges;
			/// <summary>
			/// Other edges that are still searched when new edges are merged.
			/// </summary>
			internal ArrayList OtherEdgeIndex;
			/// <summary>
			/// Codes within this capture.
			/// </summary>
			private ArrayList potentialCodes;
			/// <summary>
			/// The true invariant algorithm exclusively recognises true edges.
			/// </summary>
			private bool strictEdges;

			private Hashtable datastreamHorizontalEdgesDictionary;
			private Hashtable datastreamVerticalEdgesDictionary;

			/// <summary>
			/// Returned when no index is found.
			/// </summary>
			internal const int NoIndex = -1;

			/// <summary>
			/// Finds the position of the greatest value in a buffer.
			/// </summary>
			/// <param name="buffer">The buffer of values</param>
			/// <returns>The index of the greatest value, or NoIndex</returns>
			internal int IndexOfMax(int[] buffer)
			{
				// An empty buffer, or one holding only Int32.MinValue, gives NoIndex because the
				// start is -Int32.MaxValue; ties keep the first index.
				int result = NoIndex;

				int max = -Int32.MaxValue;
				for (int index = 0; index < buffer.Length; ++index)
				{
					if (buffer[index] > max)
					{
						max = buffer[index];
						result = index;
					}
				}
				return result;
			}

			/// <summary>
			/// Used to determine if overlapping codes are allowed.
			/// </summary>
			internal virtual bool AllowsOverlap()
			{
				return false;
			}

			/// <summary>
			/// Used to determin if strict edges are expected.
			/// </summary>
			internal virtual bool IsStrictEdges()
			{
				return strictEdges;
			}

			/// <summary>
			/// The collection of primary edges associated with this acquisition.
			/// </summary>
			/// <returns>The primary edges.</returns>
			internal ArrayList GetEdges()
			{
				return Edges;
			}

			/// <summary>
			/// The collection of other edges associated with this acquisition.
			/// </summary>
			/// <returns>The other edges.</returns>
			internal ArrayList GetOtherEdges()
			{
				return OtherEdges;
			}

			/// <summary>
			/// The codes found within this capture.
			/// </summary>
			/// <returns>The codes.</returns>
			internal ArrayList GetBarCodes()
			{
				return potentialCodes;
			}

			internal void ClearBarCodes()
			{
				potentialCodes.Clear();
			}

			/// <summary>
			/// Merges a run of bars into an existing edge, or creates a new edge for it.
			/// </summary>
			/// <param name="x">The horizontal position of the run</param>
			/// <param name="y">The vertical position of the run</param>
			/// <param name="runs">The widths that make up the run</param>
			/// <param name="offset">The index of the first width of this run</param>
			/// <param name="length">The number of widths in the run</param>
			/// <param name="orientation">The orientation by which this edge should be examined</param>
			/// <param name="type">Type of view for these edges</param>
			/// <param name="horizontal">True for the primary edge collections</param>
			/// <param name="threshold">The threshold by which the pixel width should be calculated</param>
			/// <returns>The edge to which the run belongs</returns>
			internal BarEdge CreateEdge(int x, int y, int[] runs, int offset, int length, int orientation, int type, bool horizontal, int threshold)
			{
				int totalWidth = 0;
				for (int pixIdxOffset = 0; pixIdxOffset < length; ++pixIdxOffset)
				{
					totalWidth += runs[offset + pixIdxOffset];
				}
				// Sums the runs before offset so the rectangle starts at the run's pixel distance
				// from (x, y); Plus2 and Plus5 keep an offset of zero.
				int beginningOffset = 0;
				
				if (this.GetSymbology() != Symbologies.Plus2 && this.GetSymbology() != Symbologies.Plus5)
				{
					for (int pixIdxOffset = 0; pixIdxOffset < offset; ++pixIdxOffset)
					{
						beginningOffset += runs[pixIdxOffset];
					}
				}

				Rectangle rect;
				// 90 and 180 extend right and down from the scan point; 360 and every other value
				// extend up or left so the rectangle ends there. Each is one pixel thick.
				switch (orientation)
				{
					case 360:
						rect = new Rectangle(x, y - (beginningOffset + totalWidth) + 1, 1, totalWidth);
						break;
					case  90:
						rect = new Rectangle(x + beginningOffset, y, totalWidth, 1);
						break;
					case 180:
						rect = new Rectangle(x, y + beginningOffset, 1, totalWidth);
						break;
					case 270:
					default:
						rect = new Rectangle(x - (beginningOffset + totalWidth) + 1, y, totalWidth, 1);
						break;
				}

				ArrayList aggregations = horizontal ? Edges : OtherEdges;
				ArrayList scopedAggregations = horizontal ? EdgeIndex : OtherEdgeIndex;

				BarEdge result = null;

				bool existingEdgeApplied = false;

				// A run joins an existing edge only if that edge's length lies strictly between
				// 2/3 and 3/2 of the run width, or 4/5 and 5/4 when strict. A 30-pixel run matches
				// lengths 21 to 44, or 25 to 36 when strict.
				int ratioNumerator = (IsStrictEdges() ? 4 : 2);
				int ratioDenominator = (IsStrictEdges() ? 5 : 3);

				// Searches from the newest edge backwards and merges into the first that fits;
				// Plus2 and Plus5 skip the position test.
				int edgeMinIdx = scopedAggregations.Count - 1;
				while (edgeMinIdx >= 0)
				{
					result = (BarEdge)scopedAggregations[edgeMinIdx];

					if ((result.GetOrientation() == orientation) &&
					   (result.GetPatternValue() == type) &&
					   (result.GetThreshold() == threshold) &&
					   (result.Length() > totalWidth * ratioNumerator/ ratioDenominator) &&
					   (result.Length() < totalWidth * ratioDenominator/ ratioNumerator) &&
					   (this.GetSymbology() == Symbologies.Plus2 || this.GetSymbology() == Symbologies.Plus5 || result.ConsolidatesWith(rect, IsStrictEdges())))//Preserve the product codes exceptionally.
					{
						result.ApplyConsolidationWith(rect);
						existingEdgeApplied = true;
						break;
					}
					
					--edgeMinIdx;
				}

				if (!existingEdgeApplied)
				{
					result = new BarEdge(orientation, type, rect, horizontal, horizontal ? GetBarUnit() : GetSpaceUnit(), length, threshold, Diagnostics);
					aggregations.Add(result);
					// A new edge goes into both lists, but only the index list is pruned by
					// RemoveEdges, so Edges keeps every edge.
					scopedAggregations.Add(result);
				}
				return result;
			}

			/// <summary>
			/// Drops from the index list every edge no longer open at scanLine, so later runs
			/// cannot merge into it; null entries stay.
			/// </summary>
			internal void RemoveEdges(int scanLine, bool horizontal)
			{
				ArrayList prunedAggregations = horizontal ? EdgeIndex : OtherEdgeIndex;

				int idx = 0;
				while (idx < prunedAggregations.Count)
				{
					BarEdge edge = (BarEdge)(prunedAggregations[idx]);
					if ((edge != null) && !edge.IsOpenAt(scanLine))
					{
						// Decrementing before the shared increment leaves idx on the element that
						// moved into the removed slot.
						prunedAggregations.RemoveAt(idx--);
					}
					++idx;
				}
			}

			internal BarEdge CreateThreadEdge(int x, int y, int[] runs, int offset, int length, int orientation, int type, bool horizontal, int threshold)
			{
				// Edges are kept per thread name, so each calling thread needs a distinct non-null
				// name; Hashtable rejects a null key.
				string threadName = Thread.CurrentThread.Name;

				int totalWidth = 0;
				for (int pixIdxOffset = 0; pixIdxOffset < length; ++pixIdxOffset)
				{
					totalWidth += runs[offset + pixIdxOffset];
				}
				int beginningOffset = 0;

				if (this.GetSymbology() != Symbologies.Plus2 && this.GetSymbology() != Symbologies.Plus5)
				{
					for (int pixIdxOffset = 0; pixIdxOffset < offset; ++pixIdxOffset)
					{
						beginningOffset += runs[pixIdxOffset];
					}
				}

				Rectangle rect;
				switch (orientation)
				{
					case 360:
						rect = new Rectangle(x, y - (beginningOffset + totalWidth) + 1, 1, totalWidth);
						break;
					case  90:
						rect = new Rectangle(x + beginningOffset, y, totalWidth, 1);
						break;
					case 180:
						rect = new Rectangle(x, y + beginningOffset, 1, totalWidth);
						break;
					case 270:
					default:
						rect = new Rectangle(x - (beginningOffset + totalWidth) + 1, y, totalWidth, 1);
						break;
				}

				ArrayList aggregations;
				// Only the lookup and creation of a thread's list is under the lock; the list
				// itself is used outside it.
				lock (datastreamHorizontalEdgesDictionary) // both tables are shared by the threads
				if (horizontal)
				{
					aggregations = (ArrayList)(datastreamHorizontalEdgesDictionary[threadName]);
					if (aggregations == null)
					{
						aggregations = new ArrayList();
						datastreamHorizontalEdgesDictionary[threadName] = aggregations;
					}
				}
				else
				{
					aggregations = (ArrayList)(datastreamVerticalEdgesDictionary[threadName]);
					if (aggregations == null)
					{
						aggregations = new ArrayList();
						datastreamVerticalEdgesDictionary[threadName] = aggregations;
					}
				}

				BarEdge result = null;

				bool existingEdgeApplied = false;

				int edgeMinIdx = aggregations.Count - 1;
				while (edgeMinIdx >= 0)
				{
					result = (BarEdge)aggregations[edgeMinIdx];

					// These use the non-strict ratios regardless of IsStrictEdges, and the edges
					// never enter Edges or EdgeIndex.
					if ((result.GetOrientation() == orientation) &&
						(result.GetPatternValue() == type) &&
						(result.GetThreshold() == threshold) &&
						(result.Length() > totalWidth * 2/ 3) &&
						(result.Length() < totalWidth * 3/ 2) &&
						(this.GetSymbology() == Symbologies.Plus2 || this.GetSymbology() == Symbologies.Plus5 || result.ConsolidatesWith(rect, IsStrictEdges())))//Preserve the product codes exceptionally.
					{
						result.ApplyConsolidationWith(rect);
						existingEdgeApplied = true;
						break;
					}
					
					--edgeMinIdx;
				}

				if (!existingEdgeApplied)
				{
					result = new BarEdge(orientation, type, rect, horizontal, horizontal ? GetBarUnit() : GetSpaceUnit(), length, threshold, Diagnostics);
					aggregations.Add(result);
				}
				return result;
			}

			internal void Reset2()
			{
			}

			/// <summary>
			/// Keeps only the edges that suit the given symbology.
			/// </summary>
			internal void FilterEdges(Symbologies symbology)
			{
				// Replaces the lists instead of editing them, so a list obtained earlier from
				// GetEdges keeps the unfiltered edges; the index lists are left unchanged.
				ArrayList filtered = new ArrayList();
				foreach (BarEdge edge in Edges)
				{
					if (edge.SupportsSymbology(symbology))
					{
						filtered.Add(edge);
					}
				}
				Edges = filtered;

				filtered = new ArrayList();
				foreach (BarEdge edge in OtherEdges)
				{
					if (edge.SupportsSymbology(symbology))
					{
						filtered.Add(edge);
					}
				}
				OtherEdges = filtered;
			}

			/// <summary>
			/// Links every primary edge with each other edge it matches.
			/// </summary>
			internal void ResolveEdges(int type)
			{
				// Links are cleared only for these two types; for others, new links add to
				// existing ones.
				if (type == BarEdge.Horizontal || type == BarEdge.Vertical)
				{
					foreach (BarEdge edge in Edges)
					{
						edge.ClearLinks();
					}
					foreach (BarEdge edge in OtherEdges)
					{
						edge.ClearLinks();
					}
				}

				foreach (BarEdge edge in Edges)
				{
					foreach (BarEdge other in OtherEdges)
					{
						if (edge.MatchesEdge(other, GetSymbology(), type, Diagnostics))
						{
							edge.LinkTo(other);
							// Links are made in both directions.
							other.LinkTo(edge);
						}
					}
				}

				// For Pdf417 an unmatched primary edge is linked to itself, so GetLink is non-null
				// for every primary edge afterwards.
				if (GetSymbology() == Symbologies.Pdf417)
				{
					foreach (BarEdge edge in Edges)
					{
						if (edge.GetLink() == null)
						{
							edge.LinkTo(edge);
						}
					}
				}
			}

			/// <summary>
			/// Drops codes that do not decode, and of two codes between the same edges keeps the one with more entries.
			/// </summary>
			internal virtual void PruneBarCodes()
			{
				// An entry count of zero marks a code for removal in the last pass.
				foreach (BarCode code in potentialCodes)
				{
					if (!code.TryDecode(this))
					{
						code.SetEntryCount(0);
					}
				}

				foreach (BarCode code in potentialCodes)
				{
					if (code.GetEntryCount() == 0)
					{
						continue;
					}

					BarEdge startEdge = code.GetStartEdge();
					BarEdge endEdge = code.GetEndEdge();
					int entryCount = code.GetEntryCount();

					foreach (BarCode other in potentialCodes)
					{
						if (other.GetEntryCount() == 0 || object.ReferenceEquals(code, other))
						{
							continue;
						}

						BarEdge otherStartEdge = other.GetStartEdge();
						BarEdge otherEndEdge = other.GetEndEdge();
						int otherEntryCount = other.GetEntryCount();

						if (otherStartEdge == startEdge && otherEndEdge == endEdge)
						{
							// On equal counts the other code is cleared, so the one met first in
							// the outer loop survives.
							if (entryCount < otherEntryCount)
								code.SetEntryCount(0);
							else
								other.SetEntryCount(0);
						}
					}
				}

				ArrayList temp = new ArrayList();
				foreach (BarCode code in potentialCodes)
				{
					if (code.GetEntryCount() != 0)
					{
						temp.Add(code);
					}
				}
				potentialCodes = temp;
			}

			/// <summary>
			/// Adds the scanned characters to a code between the same edges, or to a new code.
			/// </summary>
			/// <param name="data">The character codes that were read</param>
			/// <param name="offset">Passed on to a new code</param>
			/// <param name="length">Passed on to a new code</param>
			/// <param name="startEdge">The edge at which the code starts</param>
			/// <param name="endEdge">The edge at which the code ends</param>
			/// <returns>The code that received the data</returns>
			internal BarCode AddBarCode(ArrayList data, int offset, int length, BarEdge startEdge, BarEdge endEdge)
			{
				bool addCode = true;

				int charactersNum = data.Count;

				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(charactersNum);
				int idx = 0;
				while (idx < data.Count) {
				  // Each entry must be a boxed int and becomes one character with that code, not
				  // digit text.
				  stringBuilder.Append((char)(int)data[idx]);
				  ++idx;
				}

				string fetched = stringBuilder.ToString();

				BarCode potentialCode = null;

				// Merges into the newest code with the same edge objects and approximately
				// matching data, adding the text as another entry.
				idx = potentialCodes.Count - 1;
				while (idx >= 0)
				{
					potentialCode = (BarCode)potentialCodes[idx];
					if ((potentialCode.GetStartEdge() == startEdge) &&
						(potentialCode.GetEndEdge() == endEdge) &&
						(potentialCode.MatchesDataApproximately(fetched)))
					{
						potentialCode.AddDataString(fetched);
						addCode = false;
						break;
					}
					--idx;
				}

				if (addCode)
				{
					potentialCodes.Add(potentialCode = new BarCode(fetched, offset, length, startEdge, endEdge, GetSymbology(), Diagnostics));
				}
				return potentialCode;
			}

			internal void Finish()
			{
			}

			/// <summary>
			/// Of two overlapping codes, clears the one with fewer entries.
			/// </summary>
			internal void RemoveOverlaps()
			{
				// Cleared codes are set to null instead of removed, so indexes stay stable;
				// GetBarCodes may then return null entries.
				int leftIdx = 0;
				while (leftIdx < potentialCodes.Count)
				{
					BarCode leftCode = (BarCode)potentialCodes[leftIdx];
					if (leftCode == null)
					{
						++leftIdx;
						continue;
					}

					int rghtIdx = leftIdx + 1;
					while (rghtIdx < potentialCodes.Count && potentialCodes[leftIdx] != null)
					{
						BarCode rightCode = (BarCode)potentialCodes[rghtIdx];
						if (rightCode == null)
						{
							++rghtIdx;
							continue;
						}
						else
							if (leftCode.BoundingRect.IntersectsWith(rightCode.BoundingRect) && leftCode.OverlapsWith(rightCode))
						{
							// On equal counts the left code is cleared, which also ends its inner
							// loop.
							if (leftCode.GetEntryCount() > rightCode.GetEntryCount())
								potentialCodes[rghtIdx] = null;
							else
								potentialCodes[leftIdx] = null;
						}

						++rghtIdx;

					}

					++leftIdx;
				}
			}

		}
	}
}
