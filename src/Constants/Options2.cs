/*
 * Holds a compile-time debug switch, set to false.
 */
using Obralio.Bars ;

namespace Constants
{
	internal class Options2
	{
		internal const bool				DebugMode = false ;
	}
}
