using System.Collections;
using Barcodes.Localization;
using Barcodes.Tracking;

namespace BarcodeScanning
{
	/// <summary>
	/// Joins the blobs that the region workers found cut by the border of their row bands, and hands each whole blob
	/// on as a candidate.
	/// </summary>
	internal class ScanRowMerger
	{
		private readonly int width;
		private readonly int height;
		private readonly int[] bandStarts;
		private readonly ArrayList regions;
		private readonly Diagnostics.DecoderDebugger debugger;
		/// <summary>
		/// pieces[i] and pieceBands[i] describe the same blob. Both are added under one lock, so
		/// the indices stay paired.
		/// </summary>
		private readonly ArrayList pieces = new ArrayList();
		private readonly ArrayList pieceBands = new ArrayList();

		/// <param name="bandStarts">The first row of each worker's band, then the row after the last band</param>
		/// <param name="regions">Where the workers put their candidates</param>
		internal ScanRowMerger(int width, int height, int[] bandStarts, ArrayList regions, Diagnostics.DecoderDebugger debugger)
		{
			this.width = width;
			this.height = height;
			this.bandStarts = bandStarts;
			this.regions = regions;
			this.debugger = debugger;
		}

		/// <summary>Keeps a blob that reached the border of the band of worker <paramref name="thread"/>; thread-safe.</summary>
		internal void AddCandidate(int thread, SymbolLocator locator)
		{
			lock (pieces)
			{
				pieces.Add(locator);
				pieceBands.Add(thread);
			}
		}

		/// <summary>
		/// Once the workers are done: joins the pieces that meet across a band border into blobs over the whole image
		/// height (a worker's tracker covers only its band) and tries each blob as a candidate.
		/// </summary>
		internal void TryAddCandidates(Obralio.Bars.Symbologies symbology)
		{
			// Reads pieces without the lock, so this must run only after every worker has finished
			// adding. Each piece starts in its own group, labelled by its own index, so every
			// label stays a valid value for the loop over g.
			int[] group = new int[pieces.Count];
			for (int i = 0; i < group.Length; ++i)
			{
				group[i] = i;
			}
			for (int i = 0; i < group.Length; ++i)
			{
				for (int j = 0; j < group.Length; ++j)
				{
					int below = (int)pieceBands[j];
					// Only pieces in neighbouring bands are compared, at the first row of the
					// lower band. Joining relabels the whole group of j.
					if (below == (int)pieceBands[i] + 1 && group[j] != group[i] && Meet((SymbolLocator)pieces[i], (SymbolLocator)pieces[j], bandStarts[below]))
					{
						int joined = group[j];
						for (int k = 0; k < group.Length; ++k)
						{
							if (group[k] == joined)
							{
								group[k] = group[i];
							}
						}
					}
				}
			}
			for (int g = 0; g < group.Length; ++g)
			{
				SymbolLocator blob = null;
				for (int i = 0; i < group.Length; ++i)
				{
					if (group[i] == g)
					{
						if (blob == null)
						{
							// This tracker spans the whole image height from row 0, unlike the
							// band-sized trackers of the workers.
							blob = new SymbolLocator(new BarEdgeTracker(0, width, height, debugger), debugger);
						}
						blob.Merge((SymbolLocator)pieces[i]);
					}
				}
				if (blob != null)
				{
					blob.TryAddCandidates(symbology, regions);
				}
			}
		}

		/// <summary>Whether a piece above a band border and a piece below it reach the border in one column.</summary>
		private static bool Meet(SymbolLocator above, SymbolLocator below, int border)
		{
			int[] lowest = above.GetColumnMaxY(), highest = below.GetColumnMinY();
			// The column arrays of both pieces are assumed to have the same length.
			for (int x = 0; x < lowest.Length; ++x)
			{
				// The workers bridge a gap of one row, so the pieces may stop a row short of the border.
				if (lowest[x] >= border - 2 && highest[x] <= border + 1)
				{
					return true;
				}
			}
			return false;
		}
	}
}
