using System;
using System.Resources ;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Barcodes ;
using Diagnostics ;

/// <summary>
/// Binarized copy of an image: each pixel is compared with the mean of its
/// neighbourhood and stored at one of four intensity levels.
/// </summary>
internal class ScanImage : Obralio.Bars.BarImageable
{
	private int imageWidth ;
	private int imageHeight ;
	private byte[,] data ;
	private byte intensityLevel ;
	private int[] xIntensities ;
	private int[] yIntensities ;

	// ----------------------------------------------------------------

	/// <summary>
	/// Calculates the 16 bit equivalent sum for each destination pixel
	/// </summary>
	/// <param name="imageWidth">Width of the given bitmap in pixels</param>
	/// <param name="imageHeight">Height of the given bitmap in pixels</param>
	/// <param name="parser">Strategy for converting each pixel into luminescence data</param>
	internal ScanImage(int imageWidth, int imageHeight, Obralio.Bars.BarReader parser, BarcodeAccumulator monitor, DecoderDebugger debugger )
	{
		const int window = 15 ;
		this.imageWidth	= imageWidth ;
		this.imageHeight = imageHeight ;
		this.data = new byte[imageHeight, imageWidth] ;

		// The padding of window on every side keeps the neighbour offsets -15..+15 inside the
		// array for pixels on the image border.
		short[,] cumulativeSums = new short[imageHeight + 2 * window, imageWidth + 2 * window] ;
		
		for (int x = 0 ; x < imageWidth ; x++)
		{
			// Cancellation is checked once per column and aborts construction by throwing.
			if (monitor.IsComplete())
				throw new Exception() ;
			int offsetX = x + window ;
			for (int y = 0 ; y < imageHeight ; y++)
			{
				short intensity = (short) parser.GetSafeIntensity( x, y ) ;
				int offsetY = y + window ;
				// Each cell collects the pixels on its row, its column and both diagonals within
				// 15 positions. The pixel itself is added four times.
				for (int neighbourX = -window ; neighbourX <= window ; neighbourX++)
				{
					cumulativeSums[offsetY, offsetX + neighbourX] += intensity ;
					cumulativeSums[offsetY + neighbourX, offsetX] += intensity ;
					cumulativeSums[offsetY + neighbourX, offsetX + neighbourX] += intensity ;
					cumulativeSums[offsetY - neighbourX, offsetX + neighbourX] += intensity ;
				}
			}
		}

		// 31 samples on each of the 4 lines gives 124, the divisor for the local mean.
		int windowSampleCount = (2 * window + 1) * 4 ;

		// Scan the input image again and this time compare the original data against the neighbour
		// values to produce the binarized output.
		for (int x = 0 ; x < imageWidth ; x++)
		{
			if (monitor.IsComplete())
				throw new Exception() ;
			int offsetX = x + window ;
			for (int y = 0 ; y < imageHeight ; y++)
			{
				int pixelIntensity = parser.GetSafeIntensity( x, y ) ;
				int localIntensityMean = (cumulativeSums[y + window, offsetX]) / windowSampleCount ;

				// With a local mean of 100: 100 and above stores 15, 95..99 stores 7, 90..94
				// stores 3, 85..89 stores 1, and below 85 stays 0.
				if (pixelIntensity >= localIntensityMean)			
					data[y, x] = 15 ;
				else if (pixelIntensity >= localIntensityMean - 5)		
					data[y, x] = 7 ;
				else if (pixelIntensity >= localIntensityMean - 10)
					data[y, x] = 3 ;
				else if (pixelIntensity >= localIntensityMean - 15)
					data[y, x] = 1 ;
			}
		}

		this.xIntensities = new int[this.imageWidth] ;
		this.yIntensities = new int[this.imageHeight] ;
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Returns the number of bits used per sample
	/// </summary>
	internal int GetSampleBits()
	{
		return 4 ;
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Selects the intensity level from which a pixel counts as light.
	/// </summary>
	/// <param name="value">May only be 0, 1, 2 or 3 </param>
	internal void SetIntensityLevels(int value)
	{
		// The levels are nested bit patterns (15, 7, 3, 1), so each mask admits one more band.
		// Mask 8 accepts only 15; mask 1 accepts every stored level above 0. Other values leave
		// the mask unchanged; while it is 0, every pixel reads as dark.
		if (value == 0)
			intensityLevel = 8 ;
		else if (value == 1)
			intensityLevel = 4 ;
		else if (value == 2)
			intensityLevel = 2 ;
		else if (value == 3)
			intensityLevel = 1 ;
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Property returning the width of the bitmap
	/// </summary>
	public int Width
	{ 
		get { return imageWidth ; } 
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Property returning the height of the bitmap
	/// </summary>
	public int Height
	{ 
		get { return imageHeight ; } 
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Returns the intensity for the given pixel address
	/// </summary>
	public int GetIntensity(int x, int y)
	{
		return (this.data[y, x] & intensityLevel) == 0 ? 0 : 255 ;
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Fills an integer array with the intensities of the given row.
	/// </summary>
	public void GetRowIntensities(int rowIndex, int[] intensities)
	{
		// The array must hold at least imageWidth entries.
		for (int i = 0 ; i < imageWidth ; i++)
			intensities[i] = GetIntensity(i, rowIndex) ;
	}

	// ----------------------------------------------------------------

	public void GetColumnIntensities(int columnIndex, int[] intensities)
	{
		for (int i = 0 ; i < imageHeight ; i++)
			intensities[i] = GetIntensity(columnIndex, i) ;
	}

	// ----------------------------------------------------------------

	public void Lock()
	{	
	}

	// ----------------------------------------------------------------

	public void Unlock()
	{
	}

	// ----------------------------------------------------------------
}
