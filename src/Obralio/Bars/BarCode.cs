using System.Collections;
using System.Drawing;
using Bars.Scanning;
using Scanning.Shapes;

namespace Obralio.Bars
{
	/// <summary>
	/// A code that was read: its text, symbology and place in the image.
	/// </summary>
	public class BarCode
	{
		/// <summary>Stands for a character that a scan line could not read.</summary>
		internal const char Unread = (char)0xFFFF;

		private string data;
		private int checkIndex;
		private int length;
		private BarEdge startEdge;
		private BarEdge endEdge;
		private int entryCount = 1;
		private Diagnostics.DecoderDebugger debugger;

		/// <summary>
		/// Creates a code from one read between its start and end edges.
		/// </summary>
		/// <param name="data">The characters read; Unread where a line missed one</param>
		/// <param name="checkIndex">Index of the check digit in the decoded text, or -1</param>
		/// <param name="length">Kept with the code; -1 when unknown</param>
		internal BarCode(string data, int checkIndex, int length, BarEdge start, BarEdge end, Symbologies symbology, Diagnostics.DecoderDebugger debugger)
		{
			this.data = data;
			this.checkIndex = checkIndex;
			this.length = length;
			startEdge = start;
			endEdge = end;
			Symbology = symbology;
			this.debugger = debugger;
			DataString = data;
			UpdateBounds();
		}

		/// <summary>The decoded text.</summary>
		public string DataString { get; private set; }

		public Symbologies Symbology { get; internal set; }

		public Rectangle BoundingRect { get; internal set; }

		/// <summary>The direction in which the code reads from its start to its end.</summary>
		public Directions ReadDirection
		{
			get
			{
				// Angles follow BarEdge: 90 is +x, 180 +y, 270 -x, 360 -y. A code without a start
				// edge, or with any other angle, reads East.
				switch (startEdge == null ? 90 : startEdge.GetOrientation())
				{
					case 180:
						return Directions.South;
					case 270:
						return Directions.West;
					case 360:
						return Directions.North;
					default:
						return Directions.East;
				}
			}
		}

		/// <summary>The EAN/UPC add-on read beside this code, or null.</summary>
		public BarCode Supplemental { get; private set; }

		/// <summary>Structured-append position, count and file id, or null.</summary>
		public StructuredAppend StructuredAppend { get; internal set; }

		internal void SetSupplemental(BarCode supplement)
		{
			Supplemental = supplement;
		}

		internal void SetDataString(string text)
		{
			DataString = text;
		}

		internal BarEdge GetStartEdge()
		{
			return startEdge;
		}

		internal BarEdge GetEndEdge()
		{
			return endEdge;
		}

		/// <summary>The number of reads that agree with this code; 0 when it was dropped.</summary>
		internal int GetEntryCount()
		{
			return entryCount;
		}

		internal void SetEntryCount(int count)
		{
			entryCount = count;
		}

		/// <summary>Whether another read has the same characters wherever both were read.</summary>
		internal bool MatchesDataApproximately(string other)
		{
			if (other.Length != data.Length)
			{
				return false;
			}
			// Unread on either side matches any character. A read whose middle character is Unread
			// therefore agrees with every read of the same length that has the same first and last
			// characters.
			for (int i = 0; i < data.Length; ++i)
			{
				if (data[i] != other[i] && data[i] != Unread && other[i] != Unread)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Adds a matching read: it fills the characters still unread, and counts as one more entry.</summary>
		internal void AddDataString(string other)
		{
			// other must be at least as long as data, as its characters are indexed directly.
			// Characters already read are never replaced, and the entry is counted even when
			// nothing is filled.
			char[] merged = data.ToCharArray();
			for (int i = 0; i < merged.Length; ++i)
			{
				if (merged[i] == Unread)
				{
					merged[i] = other[i];
				}
			}
			data = new string(merged);
			++entryCount;
		}

		/// <summary>
		/// Turns the characters read into text through the decoder; false when a character is still unread or the
		/// decoder refuses the text.
		/// </summary>
		internal bool TryDecode(SymbolDecoder decoder)
		{
			// DataString and Symbology change only when decoding succeeds.
			if (data.IndexOf(Unread) >= 0)
			{
				return false;
			}
			string text = decoder.ConvertText(data);
			if (text == null)
			{
				return false;
			}
			DataString = text;
			Symbology = decoder.GetSymbology();
			return true;
		}

		/// <summary>Sets the bounds to the box of both edges.</summary>
		internal void UpdateBounds()
		{
			// The start edge must be set. An end edge is optional and widens the box.
			BoundingRect = endEdge == null ? startEdge.GetBounds() : Rectangle.Union(startEdge.GetBounds(), endEdge.GetBounds());
		}

		/// <summary>The outline of the code: from the outer side of its start edge to that of its end edge.</summary>
		internal PolygonShape GetPolygon()
		{
			ArrayList starts = startEdge.GetRectangles(), ends = endEdge.GetRectangles();
			// The corners run start edge first line, end edge first line, end edge last line,
			// start edge last line. The four points therefore go round the outline without
			// crossing. Both edges need at least one rectangle.
			Point[] corners =
			{
				Corner((Rectangle)starts[0], true, false), Corner((Rectangle)ends[0], false, false),
				Corner((Rectangle)ends[ends.Count - 1], false, true), Corner((Rectangle)starts[starts.Count - 1], true, true)
			};
			int[] x = new int[4], y = new int[4];
			for (int i = 0; i < 4; ++i)
			{
				x[i] = corners[i].X;
				y[i] = corners[i].Y;
			}
			return new PolygonShape(x, y, 4);
		}

		/// <summary>A corner of a pattern: its leading or trailing side along the scan, on its first or last line.</summary>
		private Point Corner(Rectangle rect, bool leading, bool lastLine)
		{
			int angle = startEdge.GetOrientation();
			// Scans along +x or +y (90, 180) lead with the low side of a pattern, the others with
			// the high side. Row scans take their lines from Y, column scans from X.
			bool forward = angle == 90 || angle == 180;
			bool low = leading == forward;
			return angle == 90 || angle == 270
				? new Point(low ? rect.Left : rect.Right, lastLine ? rect.Bottom : rect.Top)
				: new Point(lastLine ? rect.Right : rect.Left, low ? rect.Top : rect.Bottom);
		}

		/// <summary>Whether the outlines of two codes overlap.</summary>
		internal bool OverlapsWith(BarCode other)
		{
			return GetPolygon().Overlaps(other.GetPolygon());
		}
	}
}
