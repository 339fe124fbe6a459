/*
 * Declares four option enumerations with explicit integer values; casting an integer outside a
 * range gives an unnamed member rather than an error.
 */
using System.Windows.Forms;

namespace ZalviRio
{
    public enum enumMode
    {
        mdBinary = 0, mdText = 1
    }

    public enum enumOrientation
    {
        or0 = 0, or90 = 1, or180 = 2, or270 = 3
    }

    public enum enumSecurity
    {
        /// <summary>
        /// Members after seLevel_0 number themselves implicitly, so seLevel_8 equals 8.
        /// </summary>
        seLevel_0 = 0, seLevel_1, seLevel_2, seLevel_3,
        seLevel_4, seLevel_5, seLevel_6, seLevel_7, seLevel_8
    }

    public enum enumBorderStyle
    {
        bsNoBorder = 0, bsDashBorder = 1, bsSolidBorder = 2
    }
}
