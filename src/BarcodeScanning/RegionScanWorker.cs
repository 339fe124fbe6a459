using System.Collections;
using System.Windows.Forms;

namespace BarcodeScanning{
	/// <summary>
	/// Scans the rows from startRow up to but not including endRow, flood-fills each dark region it
	/// meets, and either checks the region here or passes it to the merger.
	/// </summary>
	internal class RegionScanWorker
	{
		int width;
		int height;
		int startRow;
		int endRow;
		Obralio.Bars.BarReader reader = null;
		int threshold;
		int threadNumber = 0;
		BarcodeScanning.ScanRowMerger merger = null;
		/// <summary>
		/// Indexed [row - startRow][x]. A pixel set to 1 is never filled again, so this worker
		/// never traces a region twice.
		/// </summary>
		byte[][] visited;
		/// <summary>
		/// Indexed by row and by column, each divided by ScanConstants.RowStep. A cell holding 2
		/// stops every run that enters it.
		/// </summary>
		byte[,] blockFlags;
		Obralio.Bars.Symbologies symbology;
		ArrayList regions = null;
		Diagnostics.DecoderDebugger debugger = null;
		//used to hold edge detection points before we are sure we have a barcode
		Stack pendingPoints = null;
		/// <summary>
		/// yEndRow is exclusive. visited gets one row of xWidth bytes for each row of the band.
		/// </summary>
		internal RegionScanWorker ( int xWidth, int xHeight, int yStartRow, int yEndRow, Obralio.Bars.BarReader reader, int bwBound, int threadNumber, BarcodeScanning.ScanRowMerger merger, byte[,] blockFlags, Obralio.Bars.Symbologies symbology, ArrayList regions, Diagnostics.DecoderDebugger debugger )
		{
			width = xWidth;
			height = xHeight;
			startRow = yStartRow;
			endRow = yEndRow;
			this.reader = reader;
			threshold = bwBound;
			this.threadNumber = threadNumber;
			this.merger = merger;
			this.blockFlags = blockFlags;
			this.symbology = symbology;
			this.regions = regions;
			this.debugger = debugger;

			pendingPoints = new Stack ();

			//create one byte[] per row that we are processing
			visited = new byte[yEndRow-yStartRow][];
			for ( int i = 0 ; i < yEndRow-yStartRow ; ++i )
				visited[i] = new byte[xWidth];
		}

		public void Run ()
		{
			Barcodes.Localization.SymbolLocator locator = null;
			Barcodes.Tracking.BarEdgeTracker tracker = null;

			//step between the rows scanned by this thread
			int rowStep = ScanConstants.RowStep;
			bool tolerateGaps = true;
			if ( symbology == Obralio.Bars.Symbologies.Qr )
			{
				//use a finer row step for QR codes
				rowStep /=2;
				// Without gap tolerance a run ends at the first light pixel, and linking to
				// neighbour rows never skips a row.
				tolerateGaps = false;
			}
			// The step is clamped to endRow - 1, so the band's last row is always scanned and the
			// test at the loop end stops there. With startRow 0, endRow 10 and a step of 4, the
			// rows are 0, 4, 8, 9.
			for ( int y = startRow ; true ; y = ( ( y + rowStep ) > ( endRow - 1 ) ) ? ( endRow - 1 ) : ( y + rowStep ) )
			{
				//assume white at the start of each column, and use previous pixel as comparison to find black/white changes
				int previousIntensity = 255;
				for ( int x = 0 ; x < width ; ++x )
				{
					//this is the black/white threshold point
					int intensity = reader.GetSafeIntensity ( x, y );

					//if this unvisited pixel is black and the previous one was white
					if ( ( previousIntensity >= threshold ) && ( ( intensity < threshold ) && ( visited[y-startRow][x] == 0 ) ) )
					{
						//we can only create one of these per thread as
						//we will reuse it over and over fo detect multiple
						//barcodes of same symbologies in the same thread
						if ( tracker == null )
							tracker = new Barcodes.Tracking.BarEdgeTracker ( startRow , width , endRow - startRow , debugger );

						if ( locator == null )
							locator = new Barcodes.Localization.SymbolLocator ( tracker , debugger );

						//do the black and white edge-detect from this point
						FloodFillRun ( x , y , locator , tolerateGaps);

						//from the edge detect point, flood fill outwards iteratively
						while ( pendingPoints.Count > 0 )
						{
							// Unpacks the value pushed by CollectNeighbourRow: the column is in
							// the high 16 bits and the row in the low 16. Column 5 at row 12 is
							// 327692. Rows must be under 65536 and columns under 32768 to
							// round-trip.
							int packed = (int) pendingPoints.Pop ();

							int column = packed >> 16;
							int row = packed & 0xffff;

							FloodFillRun (  column , row , locator , tolerateGaps );
						}

						// A region is checked here only when both minima exceed 1. FloodFillRun
						// sets them to 0 or 1 where the region reaches a band edge.
						if ( locator.GetMinWidth () > 1 && locator.GetMinHeight () > 1 )
						{
							//the height and width are both valid
							//so we try to add the candidates as the final check
							if ( locator.TryAddCandidates ( symbology, regions ) )
								//the candidates were taken, so start a new locator
								locator = null;
							else
								locator.Initialize ();

							// This thread reuses the tracker for its next region, so it must be
							// cleared here.
							tracker.Reset();
						}
						else
						{
							// The merger keeps this locator, so neither it nor the tracker it was
							// built on may be reused. New ones are made for the next region.
							merger.AddCandidate ( threadNumber, locator);
							locator = null;
							tracker = null;
						}
					}

					//push onto the previous colum bw comparison pixel
					previousIntensity = intensity;
				}
				if ( y == endRow - 1 )
					break;
			}
		}

		/// <summary>
		/// Marks one dark run, then queues the unvisited run starts that touch it on the rows above
		/// and below. With gap tolerance, an empty neighbour row lets it look one row further,
		/// bridging a one-row gap.
		/// </summary>
		void FloodFillRun (int column, int row, Barcodes.Localization.SymbolLocator locator, bool tolerateGaps)
		{
			//check that this pixel is not visited already
			if ( visited[row-startRow][column] != 0 )
				return;

			//mark this black run as visited and find where it ends
			int runEnd = MarkRun ( column, row, locator , tolerateGaps);

			//now collect the black runs on the line above
			if ( row > startRow )
			{
				// A neighbour run counts even when already visited, so a row the region already
				// reached does not trigger the look two rows away.
				int foundAbove = CollectNeighbourRow (column, runEnd, row - 1 , tolerateGaps );
				//nothing found directly above, so look one line further
				if ( ( foundAbove == 0 ) && ( tolerateGaps ) )
				{
					// When row - 2 would leave the band, the region is marked as reaching the top
					// edge instead.
					if ( row > startRow + 1 )
						CollectNeighbourRow ( column, runEnd, row - 2, tolerateGaps );
					else
						//we reached the end of a barcode at the top edge
						locator.SetMinWidth(1);
				}
			}
			else
			{
				//we reached the end of a barcode at the top edge
				if ( row > 0 )
					locator.SetMinWidth(0);
			}

			if ( row < endRow-1 )
			{
				int foundBelow = CollectNeighbourRow ( column, runEnd, row + 1 , tolerateGaps );
				//nothing found directly below, so look one line further
				if ( ( foundBelow == 0 ) && ( tolerateGaps ) )
				{
					if ( row < endRow-2 )
						CollectNeighbourRow ( column , runEnd, row + 2 , tolerateGaps );
					else
						//we reached the end of a barcode at the bottom edge
						locator.SetMinHeight(1);
				}
			}
			else
			{
				//we reached the end of a barcode at the bottom edge
				if ( row < height - 1 )
					locator.SetMinHeight(0);
			}
		}

		/// <summary>
		/// Walks right from column, marking and adding each dark pixel. With gap tolerance a light
		/// pixel is crossed when the next one is dark. Returns the last column added, or column - 1
		/// when the first pixel lies in a block flagged 2.
		/// </summary>
		int MarkRun ( int column, int row, Barcodes.Localization.SymbolLocator locator, bool tolerateGaps )
		{
			// Marked before the loop, so the start pixel counts as visited even if the loop stops
			// at once.
			visited[row-startRow ][column] = 1;

			// The block row is fixed for the whole run, while the block column follows the walk.
			// Row 9 with a RowStep of 4 is block row 2.
			int blockRow = row / ScanConstants.RowStep;

			if ( tolerateGaps )
				while ( ( blockFlags[blockRow,column/ScanConstants.RowStep] != 2 ) && ( ( reader.GetSafeIntensity ( column , row )<threshold) || ( reader.GetSafeIntensity ( column+1, row)<threshold) ) )
				{
					visited[row-startRow][column] = 1;
					locator.AddPoint ( column++ , row );
				}
			else
				while ( ( blockFlags[blockRow,column/ScanConstants.RowStep] != 2 ) && ( reader.GetSafeIntensity ( column , row )<threshold ) )
				{
					visited[row-startRow][column] = 1;
					locator.AddPoint ( column++ , row );
				}
			return (column-1);  //last black pixel of the run
		}

		//collect the unvisited black run starts on a neighbouring row and count them
		int CollectNeighbourRow ( int column, int runEnd, int row, bool tolerateGaps )
		{
			//if we would go outside the current row bounds
			if ( ( row < startRow ) || ( row >= endRow ) )
				return -1;

			else
			{
				//count the number of pixels meeting the properties
				int count = 0;

				//move left to the start of the black run
				if ( tolerateGaps )
					while ( ( reader.GetSafeIntensity(column - 1,row) < threshold ) || ( reader.GetSafeIntensity(column - 2,row) < threshold ) )
						column--;
				else
					while ( reader.GetSafeIntensity(column - 1,row) < threshold )
						column--;

				// Starting from the left end of the dark run that contains column, counts the run
				// starts up to runEnd and queues those not yet visited. With gap tolerance a start
				// needs two light pixels to its left, matching the one-pixel gaps MarkRun crosses.
				if ( tolerateGaps )
				{
					while ( column <= runEnd )
					{
						//we only want black with white to the left of it
						if ( ( reader.GetSafeIntensity(column - 2,row) >= threshold ) && ( reader.GetSafeIntensity(column - 1,row) >= threshold ) && ( reader.GetSafeIntensity(column,row) < threshold ) )
						{
							if ( visited[row-startRow][column] == 0 )
								pendingPoints.Push ( (column<<16) | row );

							//count the colour because it is a correct colour that should
							//be collected
							count++;
						}
						//move to the next pixel
						column++;
					}
				}
				else
				{
					while ( column <= runEnd )
					{
						//we only want black with white to the left of it
						if ( ( reader.GetSafeIntensity(column - 1,row) >= threshold ) && ( reader.GetSafeIntensity(column,row) < threshold ) )
						{
							if ( visited[row-startRow][column] == 0 )
								pendingPoints.Push ( (column<<16) | row );
							//count the colour because it is a correct colour that should
							//be collected
							count++;
							}
						//move to the next pixel
						column++;
					}
				}
				//return the number of run starts we collected
				return count;
			}
		}

		/// <summary>
		/// Builds diagnostic text from the thread number, the locator and the merger's text.
		/// </summary>
		public string DescribeState ( Barcodes.Localization.SymbolLocator locator )
		{
			string result = TextHelpers.DecodeBase64Text("VABoAHIAZQBhAGQAIAA=") + threadNumber + TextHelpers.DecodeBase64Text("IAAgAHIAbwBpACAAPQAgAA==") + locator + TextHelpers.DecodeBase64Text("IAAgAGMAbwBsAGwAaQBkAGUAcgAgAD0AIAA=") + merger.ToString ();
			return result;
		}
	}
}
