/*
 * Models a line segment as two mutable Point2 endpoints, with coordinate accessors, an integer
 * bounding rectangle, projection onto the segment's infinite line, and growth along that line.
 * ProjectPoint is the core step: DistanceTo measures against its result, and ExtendWith passes
 * each endpoint of another segment to ExtendToPoint, which projects it and moves whichever
 * endpoint the projection lies beyond.
 */
using Geometry;
using System;
using System.Drawing;

namespace Geometry
{
    internal class LineSegment
    {
        internal LineSegment(double x1, double y1, double x2, double y2)
        {
            start = new Point2(x1, y1);
            end = new Point2(x2, y2);
        }
        internal Point2 StartPoint()
        {
            Point2 h = start;
            return h;
        }
        internal Point2 EndPoint()
        {
            Point2 h = end;
            return h;
        }
        internal double StartX()
        {
            double h = start.GetX();
            return h;
        }
        internal void SetStartX(double h)
        {
            start.SetX(h);
        }
        internal double StartY()
        {
            double h = start.GetY();
            return h;
        }
        internal void SetStartY(double h)
        {
            start.SetY(h);
        }
        internal double EndX()
        {
            double h = end.GetX();
            return h;
        }
        internal void SetEndX(double h)
        {
            end.SetX(h);
        }
        internal double EndY()
        {
            double h = end.GetY();
            return h;
        }
        internal void SetEndY(double h)
        {
            end.SetY(h);
        }
        /// <summary>
        /// Each coordinate is truncated toward zero before use, so start (1.7, 5) and end (4.2, 2)
        /// give x values 1 and 4 and y values 5 and 2, hence Rectangle(1, 2, 3, 3).
        /// </summary>
        internal Rectangle GetBounds()
        {
            int h = Math.Min((int)StartX(), (int)EndX());
            int n = Math.Min((int)StartY(), (int)EndY());
            int p = Math.Abs((int)StartX() - (int)EndX());
            int s = Math.Abs((int)StartY() - (int)EndY());
            Rectangle w = new Rectangle(h, n, p, s);
            return w;
        }
        /// <summary>
        /// Returns the foot of the perpendicular from point onto the infinite line through start
        /// and end, without clamping to the segment: start (0,0), end (2,0) and point (1,3) give
        /// (1,0). When start equals end the denominator is zero, so the division yields NaN or
        /// infinity.
        /// </summary>
        internal Point2 ProjectPoint(Point2 point)
        {
            double dx = start.GetX() - end.GetX();
            double dy = start.GetY() - end.GetY();
            double dx2 = dx * dx;
            double dy2 = dy * dy;
            double x = (dy2 * start.GetX() + dx2 * point.GetX() + dx * dy * (point.GetY() - start.GetY())) / (dx2 + dy2);
            double y = (dx2 * start.GetY() + dy2 * point.GetY() + dx * dy * (point.GetX() - start.GetX())) / (dx2 + dy2);
            return new Point2(x, y);
        }
        /// <summary>
        /// Measures to the infinite line, so a point on the line far past an endpoint still
        /// measures zero.
        /// </summary>
        internal double DistanceTo(Point2 h)
        {
            Point2 n = ProjectPoint(h);
            double p = n.DistanceTo(h);
            return p;
        }
        internal void Translate(int h, int n)
        {
            Point2 p = start;
            p.SetX(p.GetX() + h);
            Point2 s = start;
            s.SetY(s.GetY() + n);
            Point2 w = end;
            w.SetX(w.GetX() + h);
            Point2 x = end;
            x.SetY(x.GetY() + n);
        }
        /// <summary>
        /// The second call projects against the segment as already stretched by the first.
        /// </summary>
        internal void ExtendWith(LineSegment h)
        {
            ExtendToPoint(h.StartPoint());
            ExtendToPoint(h.EndPoint());
        }
        private void ExtendToPoint(Point2 point)
        {
            Point2 projected = ProjectPoint(point);
            double toStart = projected.DistanceTo(start);
            double toEnd = projected.DistanceTo(end);
            double length = start.DistanceTo(end);
            
            // This is false only when the projection lies beyond end: farther from start than the
            // segment's length and farther from start than from end. With start (0,0), end (2,0)
            // and projection (5,0), toStart is 5, which exceeds both 2 and 3, so end moves to
            // (5,0). A projection between the endpoints changes nothing.
            bool inRange = !(toStart > length) || !(toStart > toEnd);
            
            if (!inRange)
            {
                end.SetX(projected.GetX());
                end.SetY(projected.GetY());
            }
            else
            {
                inRange = !(toEnd > length) || !(toEnd > toStart);
                
                if (!inRange)
                {
                    start.SetX(projected.GetX());
                    start.SetY(projected.GetY());
                }
            }
        }

        Point2 start;
        Point2 end;
    }
}
