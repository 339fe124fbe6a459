/*
 * Runs one two-dimensional scan for each entry of bwValues, in array order. Every pass gets the
 * same symbology list, accumulator and embossed flag, and scanning stops early once the
 * accumulator reports that it is complete.
 */
using System;
using System.Collections;
using Obralio.Bars;

namespace Barcode.Decoding
{
	internal class SymbologyScanner
	{
		private Barcodes.BarcodeAccumulator monitor;

		private BarReader barReader;

		private ArrayList symbologies2D;

		private int[] bwValues;

		private Diagnostics.DecoderDebugger debugger;

		private bool embossed;

		internal SymbologyScanner(Barcodes.BarcodeAccumulator monitor, BarReader barReader, ArrayList symbologies2D, int[] bwVal, Diagnostics.DecoderDebugger debugger, bool embossed)
		{
			this.monitor = monitor;
			this.barReader = barReader;
			this.symbologies2D = symbologies2D;
			bwValues = bwVal;
			this.debugger = debugger;
			this.embossed = embossed;
		}

		public void ScanAll()
		{
			try
			{
				for (int i = 0; i < bwValues.Length; i++)
				{
					// The check runs before each pass, so no scan runs at all if the accumulator
					// is already complete at the start.
					if (monitor.IsComplete())
					{
						return;
					}
					barReader.ScanTwoDimensional(symbologies2D, bwValues[i], monitor, embossed);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
