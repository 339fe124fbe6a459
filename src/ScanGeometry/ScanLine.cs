using System;

namespace ScanGeometry 
{
    /// <summary>A bar code or matrix code.</summary>
    internal class ScanLine 
    {
        private Diagnostics.DecoderDebugger debugOutput;
        private Obralio.Bars.BarEdge startEdge;

        private int angle;
        private int rows;
        private int dataColumns;
        private int eccLevel;
        internal double Weight;
        /// <summary>
        /// The two lines are slope/offset pairs: a position is found by solving the row line for X
        /// at a given row value, then evaluating the edge line at that X. A zero rowSlope makes
        /// that division yield infinity or NaN.
        /// </summary>
        private double edgeSlope;
        private double edgeOffset;
        private int guardDistance;
        private double rowSlope;
        private double rowOffset;
        private Obralio.Bars.BarReader reader;

        /// <summary>Construct a barcode.</summary>
        /// <param name="debugger">debugger flag</param>
        /// <param name="edge">Edge that is the start of this barcode</param>
        /// <param name="numbRows">Number of rows of text</param>
        /// <param name="numbColsData">Number of columns of data</param>
        /// <param name="errorCorrectionLevel">Error Correction Level</param>
        /// <param name="edgeGradient">This barcode's edge gradient</param>
        /// <param name="edgeIntercept">This barcode's edge X intercept</param>
        /// <param name="inFromGuard">Distance of the inner side of the end of
        /// the left side guard bar to the edge of the barcode</param>
        /// <param name="rowGradient">This barcode's row gradient</param>
        /// <param name="rowIntercept">This barcode's row Y intercept</param>
        /// <param name="parser">Parser that extracts text from this barcode</param>
        internal ScanLine(Diagnostics.DecoderDebugger debugger, Obralio.Bars.BarEdge edge,
            int numbRows, int numbColsData, int errorCorrectionLevel,
            double edgeGradient, double edgeIntercept, int inFromGuard, 
            double rowGradient, double rowIntercept, Obralio.Bars.BarReader parser)
        {
            debugOutput = debugger;
            startEdge = edge;
            // The orientation is copied once here. TryMergeWith, MeasureColumns and IsDuplicateOf
            // compare this copy, not the edge.
            angle = edge.GetOrientation();
            rows = numbRows;
            dataColumns = numbColsData;
            eccLevel = errorCorrectionLevel;
            edgeSlope = edgeGradient;
            edgeOffset = edgeIntercept;
            guardDistance = inFromGuard;
            rowSlope = rowGradient;
            rowOffset = rowIntercept;
            reader = parser;
        }

        /// <summary>Construct a barcode from its edge and row lines.</summary>
        /// <param name="edgeGradient">This barcode's edge gradient</param>
        /// <param name="edgeIntercept">This barcode's edge X intercept</param>
        /// <param name="rowGradient">This barcode's row gradient</param>
        /// <param name="rowIntercept">This barcode's row Y intercept</param>
        internal ScanLine(double edgeGradient, double edgeIntercept, 
            double rowGradient, double rowIntercept)
        {
            // This overload sets only the two lines. startEdge and reader stay null and angle,
            // rows and counts stay 0, so GetEdgeSpan and IsDuplicateOf throw
            // NullReferenceException, and none of MeasureColumns' orientation checks applies.
            edgeSlope = edgeGradient;
            edgeOffset = edgeIntercept;
            rowSlope = rowGradient;
            rowOffset = rowIntercept;
        }

        /// <summary>Get the number of rows in this barcode.</summary>
        /// <returns>Number of rows in this barcode</returns>
        internal int GetRowCount()
        {
            return rows;
        }

        /// <summary>Get the number of columns in this barcode.</summary>
        /// <returns>Number of columns in this barcode</returns>
        internal int GetDataColumnCount()
        {
            return dataColumns;
        }

        /// <summary>Get this barcode's error correction level.</summary>
        /// <returns>Error correction level</returns>
        internal int GetErrorCorrectionLevel()
        {
            return eccLevel;
        }

        /// <summary>Get the edge gradient for this barcode.</summary>
        /// <returns>Edge gradient</returns>
        internal double GetEdgeSlope()
        {
            return edgeSlope;
        }

        /// <summary>Get the edge Y intercept for this barcode.</summary>
        /// <returns>Edge Y intercept</returns>
        internal double GetEdgeIntercept()
        {
            return edgeOffset;
        }

        /// <summary>Get the row gradient for this barcode.</summary>
        /// <returns>Row gradient</returns>
        internal double GetRowSlope()
        {
            return rowSlope;
        }

        /// <summary>Get the row Y intercept for this barcode.</summary>
        /// <returns>Row Y inrcept</returns>
        internal double GetRowIntercept()
        {
            return rowOffset;
        }

        /// <summary>Get the barcode algorithm for this barcode.</summary>
        /// <returns>Barcode algorithm</returns>
        internal Obralio.Bars.BarReader GetReader()
        {
            return reader;
        }

        /// <summary>Get the span of this barcode's edge.</summary>
        /// <returns>Edge span</returns>
        internal int GetEdgeSpan()
        {
            return startEdge.GetSpan();
        }

        /// <summary>Determine if this bar code represents the same data as another one.</summary>
        /// <returns>True if bar code is a duplicate of the param</returns>
        /// <param name="barcode">Barcode to compare to this barcode</param>
        internal bool TryMergeWith(ScanLine barcode)
        {
            // Barcodes at different angles or with different row counts are never merged.
            if ((angle != barcode.angle) || (rows != barcode.rows))
            {
                return false;
            }
            if ((dataColumns == barcode.dataColumns))
            {
                // With equal column counts MeasureColumns returns 0 when the edges fit together
                // and -1 when they do not.
                return MeasureColumns(barcode) == 0;
            }
            int origCols = this.dataColumns;
            int otherCols = barcode.dataColumns;
            // Both counts are set to -1 so that MeasureColumns estimates the count from the edge
            // distance. Every path below either sets a new count on both or restores the
            // originals.
            barcode.dataColumns = dataColumns = -1;
            int colsDiff = MeasureColumns(barcode);
            // The estimate must agree with one side. For example, counts 5 and 7 with an estimate
            // of 7 give both barcodes 7 columns; an estimate of 6 restores 5 and 7.
            if (((colsDiff == origCols) || (colsDiff == otherCols)))
            {
                barcode.dataColumns = dataColumns = colsDiff;
                return true;
            }
            else
            {
                dataColumns = origCols;
                barcode.dataColumns = otherCols;
                return false;
            }
        }

        /// <summary>Measures the distance between the edges of this barcode and another
        /// barcode. When this barcode's number of columns is -1 the number of columns
        /// is estimated from that distance.</summary>
        /// <returns>-1 if the barcodes do not fit together, otherwise zero or the
        /// estimated number of columns</returns>
        /// <param name="barcode">Barcode to compare to this barcode</param>
        private int MeasureColumns(ScanLine barcode)
        {
            // rows / 2 is integer division before conversion, so 7 rows gives 3.0. Both barcodes
            // are sampled at this same row value.
            double halfComputeEdgeY = (rows / 2);
            double curEdge1X = (halfComputeEdgeY - rowOffset) / rowSlope;
            double curEdge1Y = edgeSlope * curEdge1X + edgeOffset;
            double curEdge2X = (halfComputeEdgeY - barcode.rowOffset) / barcode.rowSlope;
            double curEdge2Y = barcode.edgeSlope * curEdge2X + barcode.edgeOffset;
            Geometry.Point2 p1 = new Geometry.Point2(curEdge1X, curEdge1Y);
            Geometry.Point2 p2 = new Geometry.Point2(curEdge2X, curEdge2Y);
            double dist = p1.DistanceTo(p2);

            // 1 / sqrt(m² + 1) is the cosine of the edge line's angle. Slope 0 gives 1.0; slope 1
            // gives about 0.707.
            double denom = System.Math.Sqrt(edgeSlope * edgeSlope + 1);
            double cosine = 1.0 / denom;
			int numbCols = 0;

            double exspected = System.Math.Abs(guardDistance * cosine);
            if ((dataColumns == -1))
            {
                // Truncation after subtracting 0.5 rounds down further. With dist 120,
                // guardDistance 10 and cosine 1, 12 - 0.5 = 11.5 gives 11 columns.
                numbCols = (int)(dist / guardDistance / cosine - 0.5);
                // Estimates outside 1..30 are reported as -1, which never equals a positive column
                // count in TryMergeWith.
                if (numbCols < 1 || numbCols > 30)
                {
                    numbCols = -1;
                }
            }
            else
            {
                // The distance is accepted within 3/4 to 4/3 of the expectation. With
                // guardDistance 10, cosine 1 and 5 columns, the expectation is 60, so 45..80
                // passes.
                exspected *= dataColumns + 1; // compute how far the other edge of last data col should be
                if (dist < exspected * 3.0 / 4.0 || dist > exspected * 4.0 / 3.0)
                {
                    return -1;
                }
            }
            // For 90 and 180 the other edge's value must not be below this one's; for 270 and 360
            // it must not be above. Swapping the two barcodes therefore changes the result.
            if ((angle == 90) && (curEdge2Y < curEdge1Y))
                return -1;
            if ((angle == 270) && (curEdge1Y < curEdge2Y))
                return -1;
            if ((angle == 180) && curEdge2Y < curEdge1Y)
                return -1;
            if ((angle == 360) && (curEdge1Y < curEdge2Y))
                return -1;
            // In the fixed-count branch numbCols is still 0, which TryMergeWith treats as a fit.
            return numbCols;
        }

        /// <summary>Determine if this bar code represents the same exact bar code.</summary>
        /// <returns>True if bar code is identical to the param</returns>
        /// <param name="barcode">Barcode to compare to this barcode</param>
        internal bool IsDuplicateOf(ScanLine barcode)
        {
            if (((angle != barcode.angle) || (rows != barcode.rows) 
                || (dataColumns != barcode.dataColumns) || (eccLevel != barcode.eccLevel) 
                || (GetEdgeSpan() != barcode.GetEdgeSpan())))
            {
                return false;
            }
			// Integer arithmetic truncates before Abs. A guardDistance of 10 on the other barcode
			// gives the range 7..13.
			if (((System.Math.Abs(guardDistance) < System.Math.Abs(barcode.guardDistance * 3 / 4)) 
				|| ((System.Math.Abs(guardDistance) > System.Math.Abs(barcode.guardDistance * 4 / 3)))))
			{
				return false;
			}
			double halfComputeEdgeY = (rows / 2);
			double curEdge1X = (halfComputeEdgeY - rowOffset) / rowSlope;
			double curEdge1Y = edgeSlope * curEdge1X + edgeOffset;
			double curEdge2X = (halfComputeEdgeY - barcode.rowOffset) / barcode.rowSlope;
			double curEdge2Y = barcode.edgeSlope * curEdge2X + barcode.edgeOffset;
			// guardDistance / 2 is integer division, so 7 gives 3. Both X and Y must differ by
			// strictly less than that.
			if ((((System.Math.Abs(curEdge1X - curEdge2X) < System.Math.Abs(((double)(guardDistance / 2)))) && (System.Math.Abs(curEdge1Y - curEdge2Y) < System.Math.Abs(((double)(guardDistance / 2)))))))
			{
				return true;
			}
			return false;
        }

        /// <summary>Debugging method.</summary>
        /// <returns>Debugging information about this barcode</returns>
        public string GetDescription()
        {
			return TextHelpers.DecodeBase64Text("UABEAEYANAAxADcAIAByAG8AdwAgAGkAbgBkAGkAYwBhAHQAbwByACAAaQBuAGYAbwA6ACAAcgBvAHcAcwAgAD0AIAA=") + rows
				+ TextHelpers.DecodeBase64Text("IAAgAGQAYQB0AGEAIABjAG8AbAB1AG0AbgBzACAAPQAgAA==") + dataColumns
				+ TextHelpers.DecodeBase64Text("IAAgAGUAcgByAG8AcgAgAGMAbwByAHIAZQBjAHQAaQBvAG4AIABsAGUAdgBlAGwAIAA9ACAA") + eccLevel;
        }

        /// <summary>Set a line segment to the edge of this barcode.</summary>
        /// <param name="to">Line segment the barcode edge is written to</param>
        /// <param name="dimension">Offset added to the X coordinates</param>
        /// <param name="quadHeight">Offset added to the Y coordinates</param>
        internal void ApplyEdgeBounds(Geometry.LineSegment to, int dimension,
            int quadHeight)
        {
            // These are the row-line crossings at 0.5 and rows + 0.5, and the edge-line values
            // there.
            double firstCol = (0.5 - rowOffset) / rowSlope;
            double firstColEdgeX = edgeSlope * firstCol + edgeOffset;
            double lastCol = (rows + 0.5 - rowOffset) / rowSlope;
            double lastColEdgeX = edgeSlope * lastCol + edgeOffset;
            double edge1EdgeX;
            double edge1FirstCol;
            double edge2LastCol;
            double edge2EdgeX;
            // For 90 and 270 the row-line coordinate goes to Y and the edge value to X; for other
            // angles the two are swapped. dimension is always added to X and quadHeight to Y.
            if ((angle == 90) || (angle == 270))
            {
                edge1EdgeX = firstCol;
                edge1FirstCol = firstColEdgeX;
                edge2LastCol = lastCol;
                edge2EdgeX = lastColEdgeX;
            }
            else
            {
                edge1EdgeX = firstColEdgeX;
                edge1FirstCol = firstCol;
                edge2LastCol = lastColEdgeX;
                edge2EdgeX = lastCol;
            }
            to.SetStartY(edge1EdgeX + quadHeight);
            to.SetStartX(edge1FirstCol + dimension);
            to.SetEndY(edge2LastCol + quadHeight);
            to.SetEndX(edge2EdgeX + dimension);
        }
    }
}
