// Stand-in for the Clipper 6 library (namespace ClipperLib), which NuGet as served here does not
// hold. Only the members ToolShapeParser calls; the clipping itself is handed on to the served
// package Clipper2 (Clipper2Lib.Clipper64).
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }

    public enum PolyType { ptSubject, ptClip }

    public enum ClipType { ctUnion }

    public enum PolyFillType { pftNonZero }

    public class Clipper
    {
        private readonly Clipper64 clipper = new Clipper64();

        public Clipper(int InitOptions) { }

        /// <summary>
        /// Clipper2 has no such option; the value is kept only.
        /// </summary>
        public bool StrictlySimple { get; set; }

        public bool PreserveCollinear
        {
            get { return clipper.PreserveCollinear; }
            set { clipper.PreserveCollinear = value; }
        }

        public void Clear()
        {
            clipper.Clear();
        }

        public bool AddPaths(List<List<IntPoint>> ppg, PolyType polyType, bool closed)
        {
            Paths64 paths = new Paths64(ppg.Select(p => new Path64(p.Select(ip => new Point64(ip.X, ip.Y)))));
            if (polyType == PolyType.ptSubject)
                clipper.AddSubject(paths);
            else
                clipper.AddClip(paths);
            return true;
        }

        public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            Paths64 result = new Paths64();
            bool succeeded = clipper.Execute(Clipper2Lib.ClipType.Union, FillRule.NonZero, result);
            solution.Clear();
            solution.AddRange(result.Select(p => p.Select(pt => new IntPoint(pt.X, pt.Y)).ToList()));
            return succeeded;
        }
    }
}
