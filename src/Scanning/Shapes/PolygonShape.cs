/*
 * Treats polygon regions as shapes that can be tested for overlap and compared for equality
 * regardless of starting vertex or winding direction. Overlap uses the inherited bounds and hit
 * tests. Equality compares bounds, point count and then the coordinates as a cycle, and the hash
 * is built from bounds alone.
 */
using Geometry.Regions;
using System;

namespace Scanning.Shapes
{
    internal class PolygonShape : PolygonRegion
    {
        internal PolygonShape(int[] x, int[] y, int n) : base(x, y, n) { }

        internal bool Overlaps(PolygonShape h)
        {
            int i = 0;
            // If the bounding rectangles do not intersect, overlap is ruled out before any region
            // hit test runs.
            if (GetBounds().IntersectsWith(h.GetBounds()))
            {
                for (i = 0; i < PointCount; i++)
                {
                    if (h.IsPointVisible(XCoords[i], YCoords[i]))
                    {
                        return true;
                    }
                }
                for (i = 0; i < h.PointCount; i++)
                {
                    if (IsPointVisible(h.XCoords[i], h.YCoords[i]))
                    {
                        return true;
                    }
                }
                // Vertices 0 and 2 must exist here. The midpoint of that diagonal in each shape is
                // tested for cases where no vertex of either shape lies inside the other.
                if (h.IsPointVisible((XCoords[0] + XCoords[2]) / 2, (YCoords[0] + YCoords[2]) / 2))
                {
                    return true;
                }
                if (IsPointVisible((h.XCoords[0] + h.XCoords[2]) / 2, (h.YCoords[0] + h.YCoords[2]) / 2))
                {
                    return true;
                }
            }
            return false;
        }

        public override bool Equals(object h)
        {
            if (!(h is PolygonShape))
            {
                return false;
            }
            PolygonShape shape = (PolygonShape)h;
            if (!shape.GetBounds().Equals(GetBounds()))
            {
                return false;
            }
            if (shape.PointCount != PointCount)
            {
                return false;
            }
            int i;
            // Finds the first position in shape that holds this shape's vertex 0, and only that
            // position is tried as the alignment.
            for (i = 0; i < PointCount; i++)
            {
                if (shape.XCoords[i] == XCoords[0] && shape.YCoords[i] == YCoords[0])
                {
                    break;
                }
            }
            if (i == PointCount)
            {
                return false;
            }
            int j;
            // Walks forward: comparing ours (A,B,C) with (C,A,B) gives i=1, so B is checked
            // against index 2 and C against index 3 wrapped to 0, and both match.
            for (j = 1; j < PointCount; j++)
            {
                int shapeIndex = i + j;
                if (shapeIndex >= PointCount)
                {
                    shapeIndex -= PointCount;
                }
                if (shape.XCoords[shapeIndex] != XCoords[j] || shape.YCoords[shapeIndex] != YCoords[j])
                {
                    break;
                }
            }
            if (j == PointCount)
            {
                return true;
            }
            // Walks backward to catch reversed order: against (A,C,B), i=0, so our index 2 maps to
            // -2+3=1 (C) and index 1 maps to 2 (B).
            for (j = PointCount - 1; j >= 0; j--)
            {
                int shapeIndex = i - j;
                if (shapeIndex < 0)
                {
                    shapeIndex += PointCount;
                }
                if (shape.XCoords[shapeIndex] != XCoords[j] || shape.YCoords[shapeIndex] != YCoords[j])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Equals checks bounds first, so equal shapes always share bounds and hashing the
            // bounds alone stays consistent with it.
            return GetBounds().GetHashCode();
        }

        public int GetOriginProduct()
        {
            // A first vertex at (4,5) gives 20.
            return XCoords[0] * YCoords[0];
        }
    }
}
