using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Analysis.Histogram;
using Bars.Scanning;
using Barcodes;

namespace Obralio.Bars
{
	/// <summary>
	/// Reads the barcodes in one image.
	/// </summary>
	public class BarReader
	{
		private readonly BarImageable image;
		/// <summary>
		/// Diagnostic output is discarded: the debugger writes to TextWriter.Null.
		/// </summary>
		private readonly Diagnostics.DecoderDebugger debugger = new Diagnostics.DecoderDebugger(System.IO.TextWriter.Null);
		private Rectangle scanArea;
		/// <summary>The pixels that GetSafeIntensity reads: the matrix passes see only the scan area.</summary>
		private Rectangle visible;
		private Symbologies addOns;
		/// <summary>The grey-level histogram of the scan lines, filled for the thresholds.</summary>
		private FrequencyModel frequencyModel;

		/// <summary>Decoders divide the quiet zone by this; 1 keeps the symbologies' own quiet zones.</summary>
		private const int QuietZoneReducer = 1;

		/// <summary>At most this many region workers (threads) scan a matrix-code pass, each on its own row band.</summary>
		private const int RegionBands = 4;

		/// <summary>Reads a bitmap through the intensity reader of its pixel format.</summary>
		public BarReader(Bitmap bitmap) : this(ImageOf(bitmap))
		{
		}

		/// <summary>Reads a caller's own image.</summary>
		public BarReader(BarImageable image)
		{
			this.image = image;
		}

		/// <summary>Told of each code as it is accepted.</summary>
		public event Action<BarCode> BarCodeRead;

		/// <summary>
		/// Picks the intensity reader by pixel format. Any other format throws ArgumentException
		/// before a reader exists.
		/// </summary>
		private static BarImageable ImageOf(Bitmap bitmap)
		{
			switch (bitmap.PixelFormat)
			{
				case PixelFormat.Format1bppIndexed:
					return new Pixels.OneBitPalette.BitmapIntensityReader(bitmap);
				case PixelFormat.Format4bppIndexed:
					return new Pixels.FourBitPalette.FourBitPaletteIntensityReader(bitmap);
				case PixelFormat.Format8bppIndexed:
					return new PaletteImaging.PaletteIntensityMap(bitmap);
				case PixelFormat.Format16bppGrayScale:
					return new Intensity.BitmapIntensityReader(bitmap);
				case PixelFormat.Format16bppRgb555:
					return new ImageIntensity.BitmapIntensityReader(bitmap);
				case PixelFormat.Format16bppRgb565:
					return new Imaging.Rgb565IntensitySource(bitmap);
				case PixelFormat.Format24bppRgb:
					return new App.Imaging.Grayscale.GrayscaleBitmapSampler(bitmap);
				case PixelFormat.Format32bppArgb:
				case PixelFormat.Format32bppRgb:
				case PixelFormat.Format32bppPArgb:
					return new BitmapIntensityImage(bitmap);
				default:
					throw new ArgumentException("Unsupported pixel format: " + bitmap.PixelFormat);
			}
		}

		/// <summary>Reads the first code that the options ask for; null when there is none.</summary>
		public BarCode ReadBarCode(ReadOpts opts)
		{
			BarCode[] codes = ReadBarCodes(opts);
			return codes.Length == 0 ? null : codes[0];
		}

		/// <summary>Reads the codes that the options ask for.</summary>
		public BarCode[] ReadBarCodes(ReadOpts opts)
		{
			// The key check runs on every call, before any pixel is read; a non-empty error throws
			// the key exception object itself.
			Security.KeyFiles.KeyFileException key = new Security.KeyFiles.KeyFileException(null, "Obralio.Bars.key", "Obralio.Bars: no valid key file");
			key.Validate();
			if (!key.IsErrorEmpty())
			{
				throw key;
			}
			return Read(opts);
		}

		/// <summary>The read behind the key check.</summary>
		internal BarCode[] Read(ReadOpts opts)
		{
			ArrayList found = new ArrayList();
			// A ScanBarsToRead of zero or less counts as one code.
			BarcodeAccumulator monitor = new BarcodeAccumulator(Math.Max(1, opts.ScanBarsToRead), found);
			Rectangle whole = new Rectangle(0, 0, image.Width, image.Height);
			// An empty rectangle of interest means the whole image. Otherwise it is clipped to the
			// image, and one wholly outside leaves an empty scan area that skips every pass.
			scanArea = opts.RectOfInterest.IsEmpty ? whole : Rectangle.Intersect(opts.RectOfInterest, whole);
			int interval = Math.Max(1, opts.ScanInterval);
			// Symbology 0 asks for all: -1 sets every flag bit.
			Symbologies wanted = opts.Symbology == 0 ? (Symbologies)(-1) : opts.Symbology;
			// Only the add-on bits are kept; ReadAddOns reads them for each UPC-E code.
			addOns = wanted & (Symbologies.Plus2 | Symbologies.Plus5);
			// The matrix passes see only the scan area; visible is widened to the whole image
			// before the linear passes.
			visible = scanArea;
			// Locked before the first intensity read; the finally unlocks even when a decoder
			// throws.
			image.Lock();
			try
			{
				// One threshold set, computed once, serves both the matrix and the linear passes.
				int[] thresholds = Thresholds(interval);
				ArrayList symbologies2D = new ArrayList();
				if ((wanted & Symbologies.Datamatrix) != 0)
				{
					symbologies2D.Add(Symbologies.Datamatrix);
				}
				if ((wanted & Symbologies.Qr) != 0)
				{
					symbologies2D.Add(Symbologies.Qr);
				}
				if (symbologies2D.Count > 0 && !scanArea.IsEmpty)
				{
					new global::Barcode.Decoding.SymbologyScanner(monitor, this, symbologies2D, thresholds, debugger, false).ScanAll();
				}
				visible = whole;
				// The linear decoders after the matrix codes: rows of a matrix code can look like a few bars.
				foreach (SymbolDecoder decoder in CreateDecoders(wanted, opts))
				{
					// Stops as soon as the accumulator is complete.
					if (monitor.IsComplete() || scanArea.IsEmpty)
					{
						break;
					}
					ScanLinear(decoder, thresholds, opts.Direction, interval, monitor);
				}
			}
			finally
			{
				image.Unlock();
			}
			return (BarCode[])found.ToArray(typeof(BarCode));
		}

		/// <summary>The decoders of the wanted symbologies.</summary>
		private ArrayList CreateDecoders(Symbologies wanted, ReadOpts opts)
		{
			// The order of this list is the order of the linear passes; once the accumulator is
			// complete the later decoders never run, so earlier symbologies take the count first.
			ArrayList decoders = new ArrayList();
			if ((wanted & Symbologies.Code32) != 0)
			{
				decoders.Add(new Barcodes.Code32Decoding.Code32Reader(debugger, QuietZoneReducer));
			}
			if ((wanted & Symbologies.Code39) != 0)
			{
				decoders.Add(new Barcodes.Code39.Code39Decoder(debugger, opts.EnforceChecksum, false, false, QuietZoneReducer, false));
			}
			if ((wanted & Symbologies.Code128) != 0)
			{
				// The plain reader refuses a symbol that starts with FNC1: GS1-128 is the strict decoder's.
				decoders.Add(new ChecksumDecoding.ChecksumDecoderBase(debugger, !opts.EnforceChecksum, QuietZoneReducer, false));
				decoders.Add(new StrictEdgeDecoding.StrictEdgeDecoder(debugger, !opts.EnforceChecksum, QuietZoneReducer, false));
			}
			// Postal codes; Australia Post customer information is given as its bar values (table "B").
			foreach (Symbologies postal in new[] { Symbologies.Postnet, Symbologies.Planet, Symbologies.Rm4scc, Symbologies.AustraliaPost, Symbologies.IntelligentMail })
			{
				if ((wanted & postal) != 0)
				{
					decoders.Add(new Barcodes.BarcodeDecoder(debugger, postal, QuietZoneReducer, this, "B"));
				}
			}
			if ((wanted & Symbologies.Code93) != 0)
			{
				decoders.Add(new Barcodes.Code93.Code93Reader(debugger, opts.EnforceChecksum, QuietZoneReducer));
			}
			if ((wanted & (Symbologies.I2of5 | Symbologies.Itf14)) != 0)
			{
				// One decoder serves both I2of5 and ITF-14 and is told which of the two are
				// wanted.
				decoders.Add(new BarcodeDecoding.InterleavedDecoder(debugger, opts.EnforceChecksum, (wanted & Symbologies.I2of5) != 0, (wanted & Symbologies.Itf14) != 0, QuietZoneReducer));
			}
			if ((wanted & Symbologies.Patch) != 0)
			{
				decoders.Add(new Barcodes.Patch.PatchReader(debugger, QuietZoneReducer));
			}
			if ((wanted & Symbologies.Telepen) != 0)
			{
				decoders.Add(new App.Barcodes.Decoding.TelepenReader(debugger, QuietZoneReducer));
			}
			if ((wanted & Symbologies.Upce) != 0)
			{
				decoders.Add(new Barcodes.Upce.UpceReader(debugger, QuietZoneReducer));
			}
			if ((wanted & Symbologies.Rss14) != 0)
			{
				decoders.Add(new Rss14Decoding.Rss14Decoder(debugger));
			}
			if ((wanted & Symbologies.RssLimited) != 0)
			{
				decoders.Add(new RssLimitedDecoding.RssLimitedDecoder(debugger));
			}
			return decoders;
		}

		/// <summary>Grey thresholds from the histogram of the scan lines.</summary>
		private int[] Thresholds(int interval)
		{
			// Sampled on every interval-th row, the same rows the row scans use. Counts is indexed
			// by the raw intensity, so each reader must return values inside its range.
			FrequencyModel model = frequencyModel = new FrequencyModel();
			for (int y = scanArea.Top; y < scanArea.Bottom; y += interval)
			{
				for (int x = scanArea.Left; x < scanArea.Right; ++x)
				{
					++model.Counts[image.GetIntensity(x, y)];
				}
			}
			model.Analyze();
			int[] thresholds = model.BuildCandidates();
			// With no candidate from the histogram, one threshold near mid-grey is used, so the
			// passes always have at least one.
			return thresholds.Length > 0 ? thresholds : new[] { model.NarrowToMidpoint(128) };
		}

		/// <summary>
		/// Scans the lines of every threshold and direction with one decoder, links its edges, and hands on the codes
		/// that decode.
		/// </summary>
		private void ScanLinear(SymbolDecoder decoder, int[] thresholds, Directions directions, int interval, BarcodeAccumulator monitor)
		{
			int length = Math.Max(image.Width, image.Height);
			// One run per pixel at most, plus the closing zero that BuildRunLengths and TraceLine
			// write after the last run.
			int[] runs = new int[length + 32];
			int[] lineBuf = new int[length];
			foreach (int threshold in thresholds)
			{
				foreach (int direction in new[] { 90, 180, 270, 360 })
				{
					// 90, 180, 270 and 360 map to East, South, West and North; a direction not
					// asked for is skipped.
					if ((directions & DirectionOf(direction)) == 0)
					{
						continue;
					}
					bool rows = direction == 90 || direction == 270;
					int first = rows ? scanArea.Top : scanArea.Left, end = rows ? scanArea.Bottom : scanArea.Right;
					for (int line = first; line < end; line += interval)
					{
						// 90 scans rows from the left side of the scan area, 270 from the right;
						// 180 scans columns from the top, 360 from the bottom.
						int x = rows ? (direction == 90 ? scanArea.Left : scanArea.Right - 1) : line;
						int y = rows ? line : (direction == 180 ? scanArea.Top : scanArea.Bottom - 1);
						int count = BuildRunLengths(x, y, runs, threshold, direction, lineBuf);
						decoder.CalculateRun(x, y, count, runs, direction, threshold);
						decoder.RemoveEdges(line, true);
						decoder.RemoveEdges(line, false);
					}
					// int.MaxValue is passed once every line of a direction is scanned, before the
					// next direction or threshold.
					decoder.RemoveEdges(int.MaxValue, true);
					decoder.RemoveEdges(int.MaxValue, false);
				}
			}

			// RSS edges are filtered before edges are resolved and linked, so only edges whose
			// characters read are paired.
			bool rss = FilterRss(decoder);
			if (!(decoder is RssLimitedDecoding.RssLimitedDecoder))
			{
				decoder.ResolveEdges(BarEdge.Horizontal);
			}
			foreach (BarEdge start in decoder.GetEdges())
			{
				if (start.GetLinkedEdges() != null)
				{
					foreach (BarEdge end in start.GetLinkedEdges())
					{
						if (!rss)
						{
							LinkAcross(decoder, start, end, runs);
						}
						else if (decoder.GetOtherEdges().Contains(end))
						{
							// RSS pairs are linked from the edge values alone, so the run count is
							// 0.
							decoder.LinkEdges(0, runs, start, end);
						}
					}
				}
			}
			decoder.PruneBarCodes();
			if (!decoder.AllowsOverlap())
			{
				decoder.RemoveOverlaps();
			}
			foreach (BarCode code in decoder.GetBarCodes())
			{
				// Add-ons are read before the code is offered, so Supplemental is filled when
				// BarCodeRead sees it.
				if (code != null && code.Symbology == Symbologies.Upce)
				{
					ReadAddOns(code, runs);
				}
				// Only codes the accumulator takes raise BarCodeRead.
				if (code != null && !monitor.IsComplete() && monitor.TryAddBar(code))
				{
					ReadListener(code);
				}
			}
		}

		/// <summary>Reads the wanted 2- and 5-digit add-ons beside a UPC-E code into its Supplemental.</summary>
		private void ReadAddOns(BarCode code, int[] runs)
		{
			foreach (int digits in new[] { 2, 5 })
			{
				if ((addOns & (digits == 2 ? Symbologies.Plus2 : Symbologies.Plus5)) != 0)
				{
					new Barcode.Decoding.BarcodeDecoder(digits, debugger).DecodeRow(code, this, runs, debugger);
				}
			}
		}

		/// <summary>
		/// Lets an RSS decoder read the characters beside its finder edges and drop the edges it cannot read. RSS
		/// decoders link a finder pair from the edges' values alone, with no runs between them (RSS Limited links
		/// the two sides of its one finder itself, so its edges are not resolved).
		/// </summary>
		/// <returns>True for an RSS decoder</returns>
		private bool FilterRss(SymbolDecoder decoder)
		{
			Rss14Decoding.Rss14Decoder rss14 = decoder as Rss14Decoding.Rss14Decoder;
			RssLimitedDecoding.RssLimitedDecoder limited = decoder as RssLimitedDecoding.RssLimitedDecoder;
			if (rss14 != null)
			{
				rss14.FilterCandidates(this);
			}
			else if (limited != null)
			{
				limited.FilterCandidates(this);
			}
			return rss14 != null || limited != null;
		}

		private static Directions DirectionOf(int angle)
		{
			return angle == 90 ? Directions.East : angle == 180 ? Directions.South : angle == 270 ? Directions.West : Directions.North;
		}

		/// <summary>
		/// Reads the runs from the first bar of the start edge to the last bar of the end edge on every line that
		/// crosses both, and hands them to the decoder.
		/// </summary>
		private void LinkAcross(SymbolDecoder decoder, BarEdge start, BarEdge end, int[] runs)
		{
			int angle = start.GetOrientation();
			bool rows = angle == 90 || angle == 270;
			foreach (Rectangle from in start.GetRectangles())
			{
				foreach (Rectangle to in end.GetRectangles())
				{
					// Only rectangles on the same scan line are paired: same Y for rows, same X
					// for columns.
					if ((rows ? to.Y != from.Y : to.X != from.X))
					{
						continue;
					}
					int count;
					switch (angle)
					{
						case 90:
							// Right - 1 and Bottom - 1 because Rectangle's right and bottom are
							// exclusive.
							count = TraceLine(from.Left, from.Y, to.Right - 1, to.Y, runs, start.GetThreshold(), end.GetThreshold());
							break;
						case 270:
							count = TraceLine(from.Right - 1, from.Y, to.Left, to.Y, runs, start.GetThreshold(), end.GetThreshold());
							break;
						case 180:
							count = TraceLine(from.X, from.Top, to.X, to.Bottom - 1, runs, start.GetThreshold(), end.GetThreshold());
							break;
						default:
							count = TraceLine(from.X, from.Bottom - 1, to.X, to.Top, runs, start.GetThreshold(), end.GetThreshold());
							break;
					}
					// TraceLine counts a leading dark run in runs[0], so 0 means the trace did not
					// start on a bar; -1 from GetModuleWidth rejects the run count.
					if (runs[0] > 0 && decoder.GetModuleWidth(count) != -1)
					{
						decoder.LinkEdges(count, runs, start, end);
					}
				}
			}
		}

		/// <summary>Finds the QR finder patterns at one threshold and decodes each triple of them.</summary>
		private void ScanQr(int threshold, BarcodeAccumulator monitor)
		{
			new Scanners.QrScanner(image.Width, image.Height, 1, debugger).Decode(this, threshold, monitor, frequencyModel, null, 0);
		}

		/// <summary>The intensity of a pixel; off the visible part of the image reads as light (255).</summary>
		internal int GetSafeIntensity(int x, int y)
		{
			if (!visible.Contains(x, y))
			{
				// Off-image pixels read as light, so a trace running past the border sees quiet
				// zone and reads nothing outside the buffer.
				return 255;
			}
			return image.GetIntensity(x, y);
		}

		/// <summary>
		/// The run lengths of one scan line inside the scan area, from (x, y) in the direction's angle (90 = +x,
		/// 180 = +y, 270 = -x, 360 = -y). runs[0] is the leading light run (0 when the line starts dark), so bars are
		/// at odd indices; the pixels from (x, y) to the scan area count in it as light.
		/// </summary>
		/// <returns>The number of runs</returns>
		internal int BuildRunLengths(int x, int y, int[] runs, int threshold, int direction, int[] lineBuf)
		{
			bool rows = direction == 90 || direction == 270;
			if (rows)
			{
				image.GetRowIntensities(y, lineBuf);
			}
			else
			{
				image.GetColumnIntensities(x, lineBuf);
			}
			int low = rows ? scanArea.Left : scanArea.Top, high = rows ? scanArea.Right - 1 : scanArea.Bottom - 1;
			int step = direction == 90 || direction == 180 ? 1 : -1;
			// The start is clamped into the scan area, and runs[0] starts at the clamped distance;
			// ScanLinear always starts on the border, so it starts at 0 there.
			int position = Math.Min(Math.Max(rows ? x : y, low), high);
			int count = 0;
			runs[0] = Math.Abs(position - (rows ? x : y));
			bool dark = false;
			for (; position >= low && position <= high; position += step)
			{
				// E.g. intensities 200, 200, 50, 50, 50, 200 at threshold 128 give runs 2, 3, 1
				// and a closing 0; the return is 3.
				if ((lineBuf[position] < threshold) != dark)
				{
					dark = !dark;
					runs[++count] = 0;
				}
				++runs[count];
			}
			runs[count + 1] = 0;
			return count + 1;
		}

		/// <summary>
		/// The run lengths along the segment (x0, y0) to (x1, y1), with the threshold blended from start to end.
		/// runs[0] is the leading dark run (0 when the segment starts light), so spaces are at odd indices.
		/// </summary>
		/// <returns>The number of runs</returns>
		internal int TraceLine(int x0, int y0, int x1, int y1, int[] runs, int thresholdStart, int thresholdEnd)
		{
			int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
			int count = 0;
			runs[0] = 0;
			// Starts dark, so runs[0] is the leading bar run, unlike BuildRunLengths.
			bool dark = true;
			// count + 2 keeps room for the next run and the closing zero.
			for (int i = 0; i <= steps && count + 2 < runs.Length; ++i)
			{
				int x = x0 + (steps == 0 ? 0 : (int)Math.Round((double)(x1 - x0) * i / steps));
				int y = y0 + (steps == 0 ? 0 : (int)Math.Round((double)(y1 - y0) * i / steps));
				// Integer blend, e.g. start 100, end 140, 10 steps, i = 5 gives 120.
				int threshold = thresholdStart + (steps == 0 ? 0 : (thresholdEnd - thresholdStart) * i / steps);
				if ((GetSafeIntensity(x, y) < threshold) != dark)
				{
					dark = !dark;
					runs[++count] = 0;
				}
				++runs[count];
			}
			runs[count + 1] = 0;
			return count + 1;
		}

		/// <summary>
		/// Looks for the wanted matrix codes at one threshold; SymbologyScanner.ScanAll calls it once per threshold.
		/// </summary>
		/// <param name="embossed">Not used: the embossed-image binariser is not joined</param>
		internal void ScanTwoDimensional(ArrayList symbologies2D, int threshold, BarcodeAccumulator monitor, bool embossed)
		{
			if (symbologies2D.Contains(Symbologies.Datamatrix))
			{
				ScanDataMatrix(threshold, monitor);
			}
			if (symbologies2D.Contains(Symbologies.Qr) && !monitor.IsComplete())
			{
				ScanQr(threshold, monitor);
			}
		}

		/// <summary>
		/// Finds Data Matrix candidates with region workers on row bands of the scan area (one named thread each) and
		/// the merger of the blobs cut by their borders, then decodes each candidate and hands on the codes.
		/// </summary>
		private void ScanDataMatrix(int threshold, BarcodeAccumulator monitor)
		{
			// At most RegionBands bands, at least one, each about 8 * RowStep rows or more; e.g.
			// RowStep 4 and 100 rows give 100 / 32 = 3 bands.
			int bands = Math.Max(1, Math.Min(RegionBands, scanArea.Height / (8 * BarcodeScanning.ScanConstants.RowStep)));
			int[] starts = new int[bands + 1];
			for (int i = 0; i <= bands; ++i)
			{
				// starts[0] is Top and starts[bands] is Bottom; e.g. Top 0, Height 100, 3 bands
				// give 0, 33, 66, 100.
				starts[i] = scanArea.Top + scanArea.Height * i / bands;
			}
			ArrayList regions = new ArrayList();
			BarcodeScanning.ScanRowMerger merger = new BarcodeScanning.ScanRowMerger(image.Width, image.Height, starts, regions, debugger);
			// One flag per RowStep-square block of the whole image, shared by all workers; the row
			// count is Height / RowStep rounded up.
			byte[,] blockFlags = new byte[(image.Height - 1) / BarcodeScanning.ScanConstants.RowStep + 1, image.Width / BarcodeScanning.ScanConstants.RowStep + 1];
			Thread[] threads = new Thread[bands];
			for (int i = 0; i < bands; ++i)
			{
				BarcodeScanning.RegionScanWorker worker = new BarcodeScanning.RegionScanWorker(image.Width, image.Height, starts[i], starts[i + 1], this, threshold, i, merger, blockFlags, Symbologies.Datamatrix, regions, debugger);
				threads[i] = new Thread(worker.Run) { Name = "Obralio.Bars region " + threshold + "/" + i };
				threads[i].Start();
			}
			// Every worker must finish before the merger adds the blobs cut by band borders and
			// before regions is read.
			foreach (Thread thread in threads)
			{
				thread.Join();
			}
			merger.TryAddCandidates(Symbologies.Datamatrix);
			foreach (Barcodes.Localization.SymbolLocator region in regions)
			{
				if (monitor.IsComplete())
				{
					break;
				}
				Barcodes.DataMatrix.DataMatrixDecoder decoder = new Barcodes.DataMatrix.DataMatrixDecoder(region.GetCandidate(), this, threshold, debugger);
				if (decoder.TryDecodeNextSymbol())
				{
					// A Data Matrix code has one outline edge around its image bounds and no end
					// edge.
					BarEdge outline = new BarEdge(90, 0, decoder.ImageBounds, true, 1, 0, threshold, debugger);
					BarCode code = new BarCode(decoder.DecodedText, -1, -1, outline, null, Symbologies.Datamatrix, debugger);
					int[] append = decoder.StructuredAppendInfo;
					if (append != null)
					{
						code.StructuredAppend = new StructuredAppend(append[0], append[1], append[2]);
					}
					if (monitor.TryAddBar(code))
					{
						ReadListener(code);
					}
				}
				// Buffers are released whether or not the decode succeeded.
				decoder.ReleaseBuffers();
			}
		}

		/// <summary>Hands an accepted code on to the caller.</summary>
		internal void ReadListener(BarCode code)
		{
			// A copy of the delegate, so an unsubscribe between the test and the call cannot make
			// it null.
			Action<BarCode> listener = BarCodeRead;
			if (listener != null)
			{
				listener(code);
			}
		}
	}
}
