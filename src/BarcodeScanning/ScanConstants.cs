namespace BarcodeScanning
{
	/// <summary>
	/// Constants of the region scan.
	/// </summary>
	internal static class ScanConstants
	{
		/// <summary>
		/// The step between the rows a region worker scans (halved for QR), and the size of the cells of its block
		/// flags. At least 2, and well under the height of the smallest symbol.
		/// </summary>
		internal const int RowStep = 4;
	}
}
