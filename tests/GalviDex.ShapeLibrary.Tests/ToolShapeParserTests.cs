/*
 * xUnit tests of ToolShapeParser that build tools either from temporary files or from in-memory
 * line lists. They then check the cutter, shaft and holder groups after each operation. Segments
 * are compared as formatted text rounded to three decimals, so tiny tolerance offsets and float
 * noise do not fail a match. Two fixture tools are used throughout: one has a single cutter run,
 * and the other has a shank groove splitting the cutter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalviDex.ShapeLibrary;
using Xunit;

namespace GalviDex.ShapeLibrary.Tests
{
    public class ToolShapeParserTests
    {
        /// <summary>
        /// Short aliases keep the long fixture lists readable.
        /// </summary>
        private const GEOIsCut C = GEOIsCut.cutter;
        private const GEOIsCut S = GEOIsCut.shank;
        private const GEOIsCut H = GEOIsCut.adapter;

        /// <summary>
        /// Subclass that exposes the parser's full Tool list, which holds every parsed segment.
        /// </summary>
        private class FileParser : ToolShapeParser
        {
            public FileParser(string path) : base(path) { }
            public List<GEOEntity> ToolGeos { get { return Tool; } }
        }

        private static GEOEntity L(GEOIsCut iscut, double p1x, double p1y, double p2x, double p2y)
        {
            return new GEOEntity(GEOType.line, iscut) { p1x = p1x, p1y = p1y, p2x = p2x, p2y = p2y };
        }

        private static string WriteTool(string text)
        {
            string path = Path.GetTempFileName();
            // Every space becomes a newline, so test strings write one KEY=value or ENDEntity
            // token per line, and values may not contain spaces.
            File.WriteAllText(path, text.Replace(" ", "\n"));
            return path;
        }

        private static string Seg(GEOEntity g)
        {
            // At most three decimals, so 1e-06 prints as 0 and 39.92929 as 39.929.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1:0.###},{2:0.###})-({3:0.###},{4:0.###})", g.iscut, g.p1x, g.p1y, g.p2x, g.p2y);
        }

        // cutter (50,0)-(50,5)-(30,5), shank (30,5)-(30,4)-(10,4), holder (10,4)-(10,15)-(0,15)-(0,0)
        private static List<GEOEntity> OneCutterTool()
        {
            return new List<GEOEntity> { L(C, 50, 0, 50, 5), L(C, 50, 5, 30, 5), L(S, 30, 5, 30, 4), L(S, 30, 4, 10, 4),
                L(H, 10, 4, 10, 15), L(H, 10, 15, 0, 15), L(H, 0, 15, 0, 0) };
        }

        // as OneCutterTool, with a shank groove (40,5)-(40,3)-(35,3)-(35,5) between two cutters
        private static List<GEOEntity> TwoCutterTool()
        {
            return new List<GEOEntity> { L(C, 50, 0, 50, 5), L(C, 50, 5, 40, 5), L(S, 40, 5, 40, 3), L(S, 40, 3, 35, 3), L(S, 35, 3, 35, 5),
                L(C, 35, 5, 30, 5), L(S, 30, 5, 30, 4), L(S, 30, 4, 10, 4), L(H, 10, 4, 10, 15), L(H, 10, 15, 0, 15), L(H, 0, 15, 0, 0) };
        }

        [Fact]
        public void ReadsToolFileIntoGroups()
        {
            // The second entity has zero length: it stays in Tool (count 4, Length 0), yet the
            // cutter group holds a single segment.
            FileParser parser = new FileParser(WriteTool(
                "TYPE=1 ISCUT=1 P1X=50 P1Y=1e-06 P2X=50 P2Y=5 ENDEntity " +
                "TYPE=1 ISCUT=1 P1X=50 P1Y=5 P2X=50 P2Y=5 ENDEntity " +
                "TYPE=1 ISCUT=2 P1X=50 P1Y=5 P2X=10 P2Y=4 ENDEntity " +
                "TYPE=1 ISCUT=3 P1X=10 P1Y=4 P2X=0.5 P2Y=0 ENDEntity"));

            Assert.Equal("cutter (50,0)-(50,5)", Seg(Assert.Single(parser.Cutter)));
            Assert.Equal("shank (50,5)-(10,4)", Seg(Assert.Single(parser.Shaft)));
            Assert.Equal("adapter (10,4)-(0.5,0)", Seg(Assert.Single(parser.Holder)));
            Assert.Equal(4, parser.ToolGeos.Count);
            Assert.Equal(0, parser.ToolGeos[1].Length);
        }

        [Fact]
        public void MalformedToolFileThrows()
        {
            // A token without '=' raises IndexOutOfRangeException, and an entity missing TYPE or
            // ISCUT raises KeyNotFoundException.
            Assert.Throws<IndexOutOfRangeException>(() => new ToolShapeParser(WriteTool("TYPE=1 ISCUT=1 P1X ENDEntity")));
            Assert.Throws<KeyNotFoundException>(() => new ToolShapeParser(WriteTool("ISCUT=1 P1X=1 ENDEntity")));
            string path = WriteTool("TYPE=1 P1X=1 ENDEntity");
            Assert.Throws<KeyNotFoundException>(() => new ToolShapeParser(path));
            // Opening with FileShare.None only succeeds if the parser released the file after
            // throwing.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void ListConstructorSortsByIsCut()
        {
            List<GEOEntity> tool = OneCutterTool();
            ToolShapeParser parser = new ToolShapeParser(tool);

            // GEOEntity has no Equals override, so this checks that the groups hold the very
            // instances passed in, in input order.
            Assert.Equal(tool.Take(2), parser.Cutter);
            Assert.Equal(tool.Skip(2).Take(2), parser.Shaft);
            Assert.Equal(tool.Skip(4), parser.Holder);
        }

        [Fact]
        public void IsNonCuttingOnceClosed()
        {
            ToolShapeParser parser = new ToolShapeParser(OneCutterTool());

            Assert.False(parser.IsNonCutting);
            parser.CalculateNonCuttingShape();
            Assert.True(parser.IsNonCutting);
        }

        [Fact]
        public void OneCutterIsClosedAndCached()
        {
            ToolShapeParser parser = new ToolShapeParser(OneCutterTool());
            List<GEOEntity> shape = parser.CalculateNonCuttingShape();

            // Closing adds the cutter line (30,5)-(30,0) down to the axis and a shank start line
            // (30,0)-(30,5) up from it, and leaves the holder unchanged.
            Assert.Equal(new[] { "cutter (50,0)-(50,5)", "cutter (50,5)-(30,5)", "cutter (30,5)-(30,0)",
                "shank (30,0)-(30,5)", "shank (30,5)-(30,4)", "shank (30,4)-(10,4)",
                "adapter (10,4)-(10,15)", "adapter (10,15)-(0,15)", "adapter (0,15)-(0,0)" }, shape.Select(Seg));
            // A second call returns the same list instance, so the result is cached.
            Assert.Same(shape, parser.CalculateNonCuttingShape());
        }

        [Fact]
        public void TwoCuttersPassTheShankOnItsOuterSide()
        {
            ToolShapeParser parser = new ToolShapeParser(TwoCutterTool());
            parser.CalculateNonCuttingShape();

            // PointRadius 0.1 (max y 15 / 100); the points lie in the groove, just off its walls
            Assert.Equal(new[] { "cutter (50,0)-(50,5)", "cutter (50,5)-(40,5)", "cutter (40,5)-(39.929,5.071)",
                "cutter (39.929,5.071)-(39.929,3.071)", "cutter (39.929,3.071)-(35.071,3.071)", "cutter (35.071,3.071)-(35.071,5.071)",
                "cutter (35.071,5.071)-(35,5)", "cutter (35,5)-(30,5)", "cutter (30,5)-(30,0)" }, parser.Cutter.Select(Seg));
            // The shaft now starts from the axis under the groove's first wall at x 40.
            Assert.Equal(new[] { "shank (40,0)-(40,5)", "shank (40,5)-(40,3)", "shank (40,3)-(35,3)", "shank (35,3)-(35,5)",
                "shank (35,5)-(30,0.001)", "shank (30,0.001)-(30,5)", "shank (30,5)-(30,4)", "shank (30,4)-(10,4)" }, parser.Shaft.Select(Seg));
        }

        [Fact]
        public void NoCutterGetsShaftStartLine()
        {
            // With no cutter segments, the shaft still gets a start line up from the axis at its
            // first point's x.
            ToolShapeParser parser = new ToolShapeParser(OneCutterTool().Skip(2).ToList());

            Assert.Equal(new[] { "shank (30,0)-(30,5)", "shank (30,5)-(30,4)", "shank (30,4)-(10,4)", "adapter (10,4)-(10,15)" },
                parser.CalculateNonCuttingShape().Take(4).Select(Seg));
            Assert.True(parser.Shaft.StartsAtXAxis);
        }

        [Fact]
        public void CutterEndingRightOfItsStartMovesTheFootAlongTheLine()
        {
            // the worked example: end (10,2), start (4,6), tolerantX 0.6 gives the foot at x ≈ 13.3
            ToolShapeParser parser = new ToolShapeParser(new List<GEOEntity> { L(C, 4, 6, 10, 2) });
            parser.CalculateNonCuttingShape();

            // The foot must lie on y 0 and to the right of the cutter's end at x 10.
            Assert.Equal("cutter (10,2)-(13.3,0)", Seg(parser.Cutter.EndGeo));
        }

        [Fact]
        public void ContinuousShapeOfOneAndTwoCutters()
        {
            foreach (List<GEOEntity> tool in new[] { OneCutterTool(), TwoCutterTool() })
            {
                ToolShapeParser parser = new ToolShapeParser(tool);
                parser.CalculateNonCuttingShape();
                // Snapshot of the closed cutter taken before building the outline, used as the
                // expected prefix.
                List<GEOEntity> cutter = new List<GEOEntity>(parser.Cutter);
                List<GEOEntity> shape = parser.CreateContinuousShape();

                Assert.NotNull(shape);
                Assert.Equal("cutter (50,0)-(50,5)", Seg(shape[0]));
                Assert.Equal("adapter (0,15)-(0,0)", Seg(shape.Last()));
                // Every cutter segment except the last, the closing line to the axis, opens the
                // outline unchanged.
                Assert.Equal(cutter.Take(cutter.Count - 1), shape.Take(cutter.Count - 1));
                // Exactly one segment sits at index cutter.Count-1, so the closing line and the
                // shaft segments before (30,4)-(10,4) are not in the outline.
                Assert.Equal("shank (30,4)-(10,4)", Seg(shape[cutter.Count]));
            }
        }

        [Fact]
        public void NullWhenNotClosedToTheAxis()
        {
            // CalculateNonCuttingShape was never called, so the outline does not reach the axis.
            Assert.Null(new ToolShapeParser(OneCutterTool()).CreateContinuousShape());
        }

        [Fact]
        public void CombineLinesMergesChainedLines()
        {
            ToolShapeParser parser = new ToolShapeParser(new List<GEOEntity> { L(C, 50, 5, 40, 5), L(C, 40, 5, 30, 5),
                L(S, 30, 5, 30, 4), L(S, 30, 4, 30, 2), L(H, 10, 4, 10, 15) });
            // Chained collinear lines merge within each group: two horizontal cutter lines give
            // one, and two vertical shank lines give one.
            parser.combineLines();

            Assert.Equal("cutter (50,5)-(30,5)", Seg(Assert.Single(parser.Cutter)));
            Assert.Equal("shank (30,5)-(30,2)", Seg(Assert.Single(parser.Shaft)));
        }

        [Fact]
        public void StraightenHolderGroove()
        {
            ToolShapeParser parser = new ToolShapeParser(new List<GEOEntity> { L(H, 10, 4, 10, 15), L(H, 10, 15, 6, 15),
                L(H, 6, 15, 6, 12), L(H, 6, 12, 3, 12), L(H, 3, 12, 0, 12), L(H, 0, 12, 0, 0) });
            // The holder groove (10,15)-(6,15)-(6,12)-(3,12) collapses to one line, while the
            // segments after it stay.
            parser.straigthenHolderGroove();

            Assert.Equal(new[] { "adapter (10,4)-(10,15)", "adapter (10,15)-(3,12)", "adapter (3,12)-(0,12)", "adapter (0,12)-(0,0)" },
                parser.Holder.Select(Seg));
        }

        [Fact]
        public void RemoveOverlayingGeos()
        {
            List<GEOEntity> geos = new List<GEOEntity> { L(S, 30, 0, 30, 5), L(S, 30, 5, 30, 2), L(S, 30, 2, 20, 2),
                L(S, 20, 2, 10, 2), L(S, 10, 2, 20, 2), L(S, 20, 2, 20, 1) };
            // An empty parser is enough, since the method works on the list passed in and edits it
            // in place.
            new ToolShapeParser(new List<GEOEntity>()).RemoveOverlayingGeos(geos);

            // The vertical back-and-forth trims to (30,0)-(30,2), and the pair (20,2)-(10,2),
            // (10,2)-(20,2) cancels completely.
            Assert.Equal(new[] { "shank (30,0)-(30,2)", "shank (30,2)-(20,2)", "shank (20,2)-(20,1)" }, geos.Select(Seg));

            // the reverse pair at the end goes; the first segment stays as it is
            geos = new List<GEOEntity> { L(S, 30, 5, 30, 2), L(S, 30, 2, 20, 2), L(S, 20, 2, 30, 5), L(S, 30, 5, 30, 0), L(S, 30, 0, 30, 5) };
            new ToolShapeParser(new List<GEOEntity>()).RemoveOverlayingGeos(geos);
            Assert.Equal(new[] { "shank (30,5)-(30,2)", "shank (30,2)-(20,2)", "shank (20,2)-(30,5)" }, geos.Select(Seg));
        }

#pragma warning disable CS0618
        /// <summary>
        /// CS0618 is suppressed because removeOverlayingLines is marked obsolete. Unlike
        /// RemoveOverlayingGeos, it runs over all three groups: the cutter and holder reversals
        /// vanish, leaving the holder empty, and the shank overlap leaves only (30,5)-(30,6).
        /// </summary>
        [Fact]
        public void ObsoleteRemoveOverlayingLinesOverAllGroups()
        {
            ToolShapeParser parser = new ToolShapeParser(new List<GEOEntity> { L(C, 50, 0, 50, 5), L(C, 50, 5, 30, 5),
                L(C, 30, 5, 50, 5), L(S, 30, 5, 30, 2), L(S, 30, 2, 30, 6), L(H, 10, 4, 10, 15), L(H, 10, 15, 10, 4) });
            parser.removeOverlayingLines();

            Assert.Equal(new[] { "cutter (50,0)-(50,5)" }, parser.Cutter.Select(Seg));
            Assert.Equal(new[] { "shank (30,5)-(30,6)" }, parser.Shaft.Select(Seg));
            Assert.Empty(parser.Holder);
        }
#pragma warning restore CS0618

        [Fact]
        public void CorrectAllNegativeY()
        {
            ToolShapeParser parser = new ToolShapeParser(new List<GEOEntity> { L(C, 50, -1, 50, 5), L(S, 30, 5, 30, -2), L(H, 0, -3, 0, -4) });
            // Negative y becomes 0 in every group, so a holder segment wholly below the axis
            // collapses to (0,0)-(0,0). ShaftHolder lists shaft segments before holder ones.
            parser.CorrectAllNegativeY();

            Assert.Equal(new[] { "cutter (50,0)-(50,5)", "shank (30,5)-(30,0)", "adapter (0,0)-(0,0)" },
                parser.Cutter.Concat(parser.ShaftHolder).Select(Seg));
        }
    }
}
