namespace Obralio.Bars
{
	using System;

	/// <summary>
	/// Enumeration of scanning directions.
	/// </summary>
	[Flags]
	public enum Directions
	{
		/// <summary>
		/// Distinct bits, so several directions combine into one value with |.
		/// </summary>
		East = 1,
		South = 2,
		West = 4,
		North = 8
	}
}
