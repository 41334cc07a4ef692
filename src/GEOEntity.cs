using System;

namespace GalviDex.ShapeLibrary
{
    public enum GEOType
    {
        point = 0,
        line = 1
    }

    public enum GEOIsCut
    {
        NOTSET = 0,
        cutter = 1,
        shank = 2,
        adapter = 3
    }

    /// <summary>
    /// One segment of the tool outline. parseElement sets the public fields by reflection from the
    /// file's keys (P1X, P1Y, P2X, P2Y, TYPE, ISCUT), so it has no other fields.
    /// </summary>
    public class GEOEntity
    {
        public double p1x;
        public double p1y;
        public double p2x;
        public double p2y;
        public GEOType type;
        public GEOIsCut iscut;

        public GEOEntity() { }
        public GEOEntity(GEOType type, GEOIsCut iscut)
        {
            this.type = type;
            this.iscut = iscut;
        }

        public Point startPoint
        {
            get { return new Point(p1x, p1y); }
            set { p1x = value.x; p1y = value.y; }
        }
        public Point endPoint
        {
            get { return new Point(p2x, p2y); }
            set { p2x = value.x; p2y = value.y; }
        }
        public double Length { get { return type == GEOType.point ? 0 : Math.Sqrt((p2x - p1x) * (p2x - p1x) + (p2y - p1y) * (p2y - p1y)); } }
        public bool IsHorizontalLine { get { return type == GEOType.line && p1y.TolerantEquals(p2y); } }
        public bool IsVerticalLine { get { return type == GEOType.line && p1x.TolerantEquals(p2x); } }
        public double HorizontalLength { get { return Math.Abs(p2x - p1x); } }
        public bool IsGeoStartPoint { get { return type == GEOType.point; } }
        /// <summary>
        /// The direction in which the start point lies, seen from the end point (radians).
        /// </summary>
        public double startPointAngle { get { return Math.Atan2(p1y - p2y, p1x - p2x); } }
        /// <summary>
        /// The direction in which the end point lies, seen from the start point (radians).
        /// </summary>
        public double endPointAngle { get { return Math.Atan2(p2y - p1y, p2x - p1x); } }

        public GEOEntity Copy()
        {
            return (GEOEntity)this.MemberwiseClone();
        }
        public static GEOEntity NewCuttingLine()
        {
            return new GEOEntity(GEOType.line, GEOIsCut.cutter);
        }
        public static GEOEntity NewShankLine()
        {
            return new GEOEntity(GEOType.line, GEOIsCut.shank);
        }
    }
}
