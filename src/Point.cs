/*
 * Mutable 2D point with two kinds of comparison. One is tolerant per coordinate and the other is
 * exact. It also offers a polar offset helper.
 */
using System;

namespace GalviDex.ShapeLibrary
{
    public struct Point
    {
        public double x;
        public double y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Each coordinate may differ by up to 1e-06 inclusive, the TolerantEquals default.
        /// </summary>
        public bool TolerantEquals(Point other)
        {
            return x.TolerantEquals(other.x) && y.TolerantEquals(other.y);
        }

        /// <summary>
        /// The point at radius and angle (radians, counter-clockwise from +x) from this one.
        /// </summary>
        public Point PolarToPoint(double radius, double angle)
        {
            return new Point(x + radius * Math.Cos(angle), y + radius * Math.Sin(angle));
        }

        /// <summary>
        /// Exact comparison, unlike TolerantEquals, so points that match within tolerance can still
        /// be unequal here and hash differently.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Point && ((Point)obj).x == x && ((Point)obj).y == y;
        }
        public override int GetHashCode()
        {
            return x.GetHashCode() ^ y.GetHashCode();
        }
    }
}
