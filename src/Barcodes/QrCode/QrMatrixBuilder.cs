/*
 * Builds a square map of a QR symbol for one version, marking each cell as free (0), reserved,
 * timing or alignment, and then walks the free cells in zig-zag order. Only the constructor writes
 * the map, and GetNextDataPosition only reads it. The static helpers use the same alignment table
 * to give pattern counts and the centres of the corner and alignment patterns. A caller starts the
 * walk with Point.Empty and feeds each result back in until Point.Empty comes back.
 */
using System.Drawing;


namespace Barcodes.QrCode
{
    /// <summary>
    /// For QR Code
    /// </summary>
    internal class QrMatrixBuilder
    {
        /// <summary>
        /// Cell codes stored in modules; a cell left at 0 is free. The map is always indexed [row,
        /// column], that is [Y, X].
        /// </summary>
        private static byte ReservedModule = 1;
        private static byte TimingModule = 2;
        private static byte AlignmentModule = 3;
        private int version;
        private int size;
        private byte[,] modules;
        /// <summary>
        /// Alignment centre coordinates per version, used on both axes. Indexes 0 and 1 hold a -1
        /// placeholder, so version 1 draws no alignment patterns.
        /// </summary>
        private static int[][] AlignmentPositions = new int[][]
            {
                new int[]{-1},
                new int[]{-1},
                new int[]{6, 18},
                new int[]{6, 22},
                new int[]{6, 26},
                new int[]{6, 30},
                new int[]{6, 34},
                new int[]{6, 22, 38},
                new int[]{6, 24, 42},
                new int[]{6, 26, 46},
                new int[]{6, 28, 50},
                new int[]{6, 30, 54},
                new int[]{6, 32, 58},
                new int[]{6, 34, 62},
                new int[]{6, 26, 46, 66},
                new int[]{6, 26, 48, 70},
                new int[]{6, 26, 50, 74},
                new int[]{6, 30, 54, 78},
                new int[]{6, 30, 56, 82},
                new int[]{6, 30, 58, 86},
                new int[]{6, 34, 62, 90},
                new int[]{6, 28, 50, 72, 94},
                new int[]{6, 26, 50, 74, 98},
                new int[]{6, 30, 54, 78, 102},
                new int[]{6, 28, 54, 80, 106},
                new int[]{6, 32, 58, 84, 110},
                new int[]{6, 30, 58, 86, 114},
                new int[]{6, 34, 62, 90, 118},
                new int[]{6, 26, 50, 74, 98, 122},
                new int[]{6, 30, 54, 78, 102, 126},
                new int[]{6, 26, 52, 78, 104, 130},
                new int[]{6, 30, 56, 82, 108, 134},
                new int[]{6, 34, 60, 86, 112, 138},
                new int[]{6, 30, 58, 86, 114, 142},
                new int[]{6, 34, 62, 90, 118, 146},
                new int[]{6, 30, 54, 78, 102, 126, 150},
                new int[]{6, 24, 50, 76, 102, 128, 154},
                new int[]{6, 28, 54, 80, 106, 132, 158},
                new int[]{6, 32, 58, 84, 110, 136, 162},
                new int[]{6, 26, 54, 82, 110, 138, 166},
                new int[]{6, 30, 58, 86, 114, 142, 170}
            }
        ;
        internal QrMatrixBuilder(int version)
        {
            this.version = version;
            // The side grows by 4 per version: version 1 gives 21 and version 7 gives 45.
            this.size = 17 + version * 4;
            this.modules = new byte[this.size, this.size];
            int column;
            // Reserves a 9×9 block in the top-left corner; the next two loops reserve a 9-row by
            // 8-column block at the top right and an 8-row by 9-column block at the bottom left.
            for (column = 0; column <= 8; column++)
            {
                for (int row = 0; row <= 8; row++)
                {
                    this.modules[row, column] = ReservedModule;
                }
            }
            for (column = this.size - 8; column < this.size; column++)
            {
                for (int row = 0; row <= 8; row++)
                {
                    this.modules[row, column] = ReservedModule;
                }
            }
            for (column = 0; column <= 8; column++)
            {
                for (int row = this.size - 8; row < this.size; row++)
                {
                    this.modules[row, column] = ReservedModule;
                }
            }
            // Timing cells fill row 6 and column 6 only between the reserved corners.
            for (column = 9; column < this.size - 8; column++)
            {
                this.modules[6, column] = TimingModule;
            }
            for (int row = 9; row < this.size - 8; row++)
            {
                this.modules[row, 6] = TimingModule;
            }
            if (version > 1)
            {
                int[][] table = AlignmentPositions;
                int count = table[version].Length;
                int[] positions = table[version];
                for (int i = 0; i <= count - 1; i++)
                {
                    for (int j = 0; j <= count - 1; j++)
                    {
                        // Skips the three index pairs whose centre falls in the top-left,
                        // top-right or bottom-left corner. For version 2 (positions 6 and 18) only
                        // centre (18,18) is drawn, covering rows and columns 16–20.
                        if ((i != 0 || j != 0) && (i != 0 || j != count - 1) && (i != count - 1 || j != 0))
                        {
                            int centerX = positions[i];
                            int centerY = positions[j];
                            for (int dx = -2; dx <= 2; dx++)
                            {
                                for (int dy = -2; dy <= 2; dy++)
                                {
                                    // Each pattern is 5×5 around its centre, so a centre
                                    // coordinate of 6 writes alignment codes over timing cells in
                                    // row or column 6.
                                    this.modules[centerY + dy, centerX + dx] = AlignmentModule;
                                }
                            }
                        }
                    }
                }
            }
            // From version 7 on, a block 3 wide and 7 high left of the top-right corner (columns
            // size-11 to size-9) and its transpose above the bottom-left corner are reserved.
            if (version > 6)
            {
                for (column = this.size - 11; column <= this.size - 9; column++)
                {
                    for (int row = 0; row <= 6; row++)
                    {
                        this.modules[row, column] = ReservedModule;
                    }
                }
                // The block's row 6 covered timing cells; only the cell in column size-11 is set
                // back to timing.
                this.modules[6, this.size - 11] = TimingModule;
                for (column = 0; column <= 6; column++)
                {
                    for (int row = this.size - 11; row <= this.size - 9; row++)
                    {
                        this.modules[row, column] = ReservedModule;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the table length, so versions 0 and 1 give 1 from the placeholder; only versions
        /// 0–40 are valid indexes.
        /// </summary>
        internal static int GetAlignmentCount(int version)
        {
            int count = AlignmentPositions[version].Length;
            return count;
        }
        /// <summary>
        /// Returns the table's own inner array, not a copy, so writing to it changes what later
        /// calls and constructors read.
        /// </summary>
        internal static int[] GetAlignmentPositions(int version)
        {
            int[] result = AlignmentPositions[version];
            return result;
        }
        /// <summary>
        /// Index pairs (0,0), (last,0) and (0,last) stand for the corner patterns and map to
        /// centres 3 cells in from the edges; 13 + 4 * version equals size - 4. Version 2 (size
        /// 25): (1,0) gives (21,3), and (1,1) gives (18,18).
        /// </summary>
        internal static Point GetPatternOrigin(int version, int xIndex, int yIndex)
        {
            Point result;
            if (xIndex == 0 && yIndex == 0)
            {
                result = new Point(3, 3);
            }
            else
            {
                int[] positions = AlignmentPositions[version];
                if (yIndex == 0 && xIndex == positions.Length - 1)
                {
                    result = new Point(13 + 4 * version, 3);
                }
                else if (xIndex == 0 && yIndex == positions.Length - 1)
                {
                    result = new Point(3, 13 + 4 * version);
                }
                else
                {
                    result = new Point(positions[xIndex], positions[yIndex]);
                }
            }
            return result;
        }
        /// <summary>
        /// Columns are taken in pairs from the right edge, right cell then left cell, with pairs
        /// alternately climbing and descending and column 6 skipped. Point.Empty is cell (0,0),
        /// which is reserved, so it can mark both the start and the end.
        /// </summary>
        internal Point GetNextDataPosition(Point position)
        {
            Point result;
            if (position == Point.Empty)
            {
                result = new Point(this.size - 1, this.size - 1);
            }
            else
            {
                int column = position.X;
                // Moving columns right of 6 one place left makes the parity tests ignore column 6.
                // Version 1: X = 20 gives 19, odd, a right cell; X = 19 gives 18, even, a left
                // cell, and 18 / 2 = 9 is odd, so that pair climbs.
                if (column > 6)
                {
                    column--;
                }
                bool leftColumn = column % 2 == 0;
                bool upward = column / 2 % 2 == 1;
                if (!leftColumn)
                {
                    position.X--;
                    result = position;
                }
                else
                {
                    if (upward)
                    {
                        // At the top edge the walk moves into the right cell of the next,
                        // descending pair; otherwise it goes up a row and back to the right cell.
                        if (position.Y == 0)
                        {
                            position.X--;
                        }
                        else
                        {
                            position.Y--;
                            position.X++;
                        }
                        int cell = (int)this.modules[position.Y, position.X];
                        if (cell == TimingModule)
                        {
                            position.Y--;
                        }
                        else if (cell == ReservedModule)
                        {
                            // A reserved cell turns the walk: back down a row and two columns
                            // left, into the right cell of the next pair, with column 6 becoming
                            // 5.
                            position.Y++;
                            position.X -= 2;
                            if (position.X == 6)
                            {
                                position.X--;
                            }
                            // Version 7: climbing pair 36/35 meets the block at (36,6), lands on
                            // (34,7) and is sent to (33,0), the top of the descending pair 34/33.
                            if (position.Y == 7)
                            {
                                position.X--;
                                position.Y = 0;
                            }
                        }
                        else if (cell == AlignmentModule)
                        {
                            // Zig-zags through the pattern until a cell that is neither alignment
                            // nor timing. Raw X is tested here: right of column 6, an even X is a
                            // right cell.
                            do
                            {
                                if (position.X % 2 == 0)
                                {
                                    position.X--;
                                }
                                else
                                {
                                    position.Y--;
                                    position.X++;
                                }
                            }
                            while (this.modules[position.Y, position.X] == AlignmentModule || this.modules[position.Y, position.X] == TimingModule);
                        }
                    }
                    else
                    {
                        if (position.Y == this.size - 1)
                        {
                            position.X--;
                        }
                        else
                        {
                            position.Y++;
                            position.X++;
                        }
                        int cell = (int)this.modules[position.Y, position.X];
                        if (cell == TimingModule)
                        {
                            position.Y++;
                        }
                        else if (cell == ReservedModule)
                        {
                            // Version 1: leaving pair 10/9 at the bottom lands on (8,20) in the
                            // bottom-left area, so the walk jumps to (8,12), the row just above
                            // it.
                            if (position.X == 8)
                            {
                                position.Y = this.size - 9;
                            }
                            else if (position.Y < 7)
                            {
                                // Rows 0–6 with the right cell reserved, as in column 33 beside
                                // the version 7 block, keep the walk in the left column.
                                position.X--;
                            }
                            else
                            {
                                // Steps back up a row and two columns left into the next, climbing
                                // pair; version 1 ends at column 0 with X = -1, which becomes
                                // Point.Empty.
                                position.Y--;
                                position.X -= 2;
                                if (position.X < 0)
                                {
                                    position = Point.Empty;
                                }
                            }
                        }
                        else if (cell == AlignmentModule)
                        {
                            // Mirror of the climbing loop; here X below 6 is shifted up by one so
                            // the parity fits the pairs left of column 6.
                            do
                            {
                                column = position.X;
                                if (column < 6)
                                {
                                    column++;
                                }
                                if (column % 2 == 0)
                                {
                                    position.X--;
                                }
                                else
                                {
                                    position.Y++;
                                    position.X++;
                                }
                            }
                            while (this.modules[position.Y, position.X] == AlignmentModule || this.modules[position.Y, position.X] == TimingModule);
                        }
                    }
                    result = position;
                }
            }
            return result;
        }
    }
}
