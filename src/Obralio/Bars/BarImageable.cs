/*
 * Declares the image interface this namespace works against: its size, the intensity at a point,
 * row or column intensities, and Lock/Unlock calls.
 */
namespace Obralio.Bars
{
	using System.Runtime.ConstrainedExecution;
	using System.Windows.Forms;

	public interface BarImageable
	{
		int Width { get; }
		int Height { get; }
		int GetIntensity(int x, int y);
		/// <summary>
		/// Fills the caller-supplied array instead of returning a new one.
		/// </summary>
		void GetColumnIntensities(int column, int[] columnIntensities);
		void GetRowIntensities(int row, int[] rowIntensities);

		void Lock();
		void Unlock();
	}
}
