/*
 * Reads tool outline geometry, either from a text file of NAME=value blocks or from a ready list,
 * and sorts each entity by its cut type into a cutter list, a shaft list and a holder list.
 * CalculateNonCuttingShape splits the whole Tool sequence into alternating cutter and shank
 * groups, redraws the cutter and shaft outlines so they close along the x axis, and caches the
 * joined result. Other public methods clean the lists in place: they merge collinear lines, drop
 * back-and-forth or overlapping verticals and clamp negative y. CreateContinuousShape unions the
 * cutter outline with the shaft-and-holder outline through Clipper and rebuilds one ordered chain
 * of the existing entities. The role lists and Tool hold the same entity objects, so an edit made
 * through one list is seen through the others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Globalization;
using ClipperLib;

namespace GalviDex.ShapeLibrary
{
    /// <summary>
    /// Most methods read or replace the role lists in place, so call order matters; for example
    /// CalculateNonCuttingShape keeps its first result and ignores later changes.
    /// </summary>
    public class ToolShapeParser
    {
        /// <summary>
        /// Cutting edge entities; CreateNonCuttingCAMShape replaces this with a new list that
        /// closes on the x axis.
        /// </summary>
        public CutGeoList Cutter;
        public ShankGeoList Shaft;
        /// <summary>
        /// Holder or adapter entities; the single-cutter path may insert a connecting adapter line
        /// at index 0.
        /// </summary>
        public List<GEOEntity> Holder;

        /// <summary>
        /// Every parsed entity in order, including zero-length ones that the role lists skip;
        /// GetShapeGroups groups this sequence, not the role lists.
        /// </summary>
        protected List<GEOEntity> Tool;
        /// <summary>
        /// Filled on the first CalculateNonCuttingShape call and returned unchanged afterwards.
        /// </summary>
        protected List<GEOEntity> NonCuttingToolShape;

        /// <summary>
        /// Builds a fresh list on each call, shaft first and then holder; the list is new but its
        /// entities are the objects in Shaft and Holder.
        /// </summary>
        public List<GEOEntity> ShaftHolder
        {
            get
            {
                var shape = new List<GEOEntity>(this.Shaft);
                shape.AddRange(this.Holder);
                return shape;
            }
        }
        /// <summary>
        /// Collects lines until an "ENDEntity" line and then turns that block into one entity;
        /// lines after the last ENDEntity are discarded.
        /// </summary>
        public ToolShapeParser(string filePath)
        {
            using StreamReader sReader = File.OpenText(filePath);
            List<string> elements = new List<string>();
            this.Cutter = new CutGeoList();
            this.Holder = new List<GEOEntity>();
            this.Shaft = new ShankGeoList();
            this.Tool = new List<GEOEntity>();
            while (sReader.Peek() >= 0)
            {
                string line = sReader.ReadLine();

                if (line.Equals("ENDEntity"))// Wird ein Element Beendet?
                {
                    parseElement(elements); // alle Daten der Zeile
                    elements = new List<string>();
                }
                else
                {
                    elements.Add(line);
                }
            }
            sReader.Close();
        }
        /// <summary>
        /// Entities whose iscut is not cutter, shank or adapter stay only in Tool. Tool becomes the
        /// caller's list itself, so later changes to that list affect GetShapeGroups.
        /// </summary>
        public ToolShapeParser(List<GEOEntity> toolShape)
        {
            this.Cutter = new CutGeoList();
            this.Holder = new List<GEOEntity>();
            this.Shaft = new ShankGeoList();
            Tool = toolShape;
            foreach (GEOEntity geoE in toolShape)
            {
                switch (geoE.iscut)
                {
                    case GEOIsCut.cutter:
                        Cutter.Add(geoE);
                        break;
                    case GEOIsCut.shank:
                        Shaft.Add(geoE);
                        break;
                    case GEOIsCut.adapter:
                        Holder.Add(geoE);
                        break;
                }
            }
        }

        /// <summary>
        /// The cutter must both start and end on the x axis, and the tool must then continue from
        /// the axis, through the shaft start or else through the first holder entity's start
        /// height; an empty holder does not count.
        /// </summary>
        public bool IsNonCutting
        {
            get
            {
                return 
                    this.Cutter.ClosedWithXAxis && 
                (
                this.Shaft.StartsAtXAxis || 
                    (
                        Holder.Count > 0 ? Holder[0].p1y.TolerantEquals(0) : false
                    )
                );
            }
        }
        /// <summary>
        /// On a cache miss it groups Tool, rewrites the role lists, retags vertical shaft and
        /// holder lines, and caches Cutter, Shaft and Holder joined in that order. The cached list
        /// itself is returned, so a caller that modifies it modifies the cache.
        /// </summary>
        public List<GEOEntity> CalculateNonCuttingShape()
        {
            if (NonCuttingToolShape == null)
            {
                NonCuttingGeometry shapeGroups = GetShapeGroups();
                // With no groups, for example when Tool holds only points or starts with an
                // adapter, the role lists are left as they are.
                if (shapeGroups.Count >= 1)
                {
                    CreateNonCuttingCAMShape(shapeGroups);
                }
                // Runs after the rewrite so that vertical lines added there also take a
                // neighbour's cut type.
                CheckShaftHolderCutTypes();
                NonCuttingToolShape = new List<GEOEntity>(Cutter);
                NonCuttingToolShape.AddRange(Shaft);
                NonCuttingToolShape.AddRange(Holder);
            }
            return NonCuttingToolShape;
        }

       
       
        /// <summary>
        /// Gives each vertical line in the shaft-then-holder sequence the cut type of a neighbour.
        /// A retagged entity stays in its original list even when its iscut now names the other
        /// role.
        /// </summary>
        private void CheckShaftHolderCutTypes()
        {
            List<GEOEntity> shaftholder = new List<GEOEntity>(this.Shaft);
            shaftholder.AddRange(this.Holder);
            // Set GeoCutType for all shaft geos
            for (int i = 0; i < shaftholder.Count; i++)
            {
                // Processing stops at the first entity with no cut type, and every entity after it
                // keeps its type.
                if(shaftholder[i].iscut == GEOIsCut.NOTSET)
                    return;
                if (shaftholder[i].p1x == shaftholder[i].p2x)
                {
                    // The previous entity may already be retagged in this loop, so a run of
                    // downward verticals all take the type found before the run. A downward first
                    // entity uses the next entity instead, and an upward last entity keeps its
                    // type.
                    if(shaftholder[i].p1y > shaftholder[i].p2y && i>0)
                        shaftholder[i].iscut = shaftholder[i-1].iscut;
                    else if(i < shaftholder.Count - 1) 
                        shaftholder[i].iscut = shaftholder[i+1].iscut;
                }
            }
        }

        /// <summary>
        /// Chooses one of three rebuilds by the number of cutter groups: several cutters become one
        /// chain that detours around the shanks between them, a single cutter gets a foot line to
        /// the axis plus shank or adapter links, and no cutter only makes the shaft start on the
        /// axis.
        /// </summary>
        protected virtual void CreateNonCuttingCAMShape(NonCuttingGeometry ShapeGroups)
        {
            if (ShapeGroups.CuttingShapes.Count > 1)
            {
                // Offset for the detour points is one hundredth of the largest y in any group, but
                // at least 0.1: a largest y of 25 gives 0.25, and a largest y of 5 gives 0.05,
                // which is raised to 0.1.
                double PointRadius = Math.Max(ShapeGroups.Values.Max(sg => sg.MaxRadius()) / 100, 0.1);

                #region Cutter
                // Erstelle Schneide
                CutGeoList lastCutter = null;
                // cutter is the highest-keyed cutter group, whose end is closed down to the axis
                // after the loop.
                CutGeoList cutter = ShapeGroups.LastCutter();
                CutGeoList firstCutter = ShapeGroups.FirstCutter();
                CutGeoList cutGeoList = new CutGeoList();
                GEOEntity junction = new GEOEntity();
                // Only keys 1 to Count-2 are visited. Groups alternate between cutter and shank,
                // so a visited cutter is always followed by a shank group.
                for (int i = 1; i < ShapeGroups.Count-1; i++)
                {
                    if(ShapeGroups[i] is CutGeoList)
                    {
                        if (ShapeGroups[i] == firstCutter && ShapeGroups[i].StartGeo.p1y > 0)
                        {
                            // The entry point on the axis lies 90% of the way from the last
                            // cutter's end x towards the first cutter's start x, or 1e-06 past the
                            // end x when the start is not to its right. End x 10 and start x 20
                            // give deltaX 9 and an entry at (19, 0).
                            double deltaX = Math.Max((cutter.EndGeo.p2x - firstCutter.StartGeo.p1x) * -1 * 0.9, 1e-06);
                            GEOEntity firstLine = GEOEntity.NewCuttingLine();
                            firstLine.startPoint = new Point(cutter.EndGeo.p2x + deltaX, 0);
                            firstLine.endPoint = firstCutter.StartGeo.startPoint;
                            cutGeoList.Insert(0, firstLine);
                        }
                        CutGeoList cut = ShapeGroups[i] as CutGeoList;
                        cutGeoList.AddRange(cut);

                        // The chain runs from this cutter's end through every detour point of the
                        // following shank, in order.
                        IEnumerable<Point> points = (ShapeGroups[i + 1] as ShankGeoList).CutterPoints(PointRadius);
                        junction = GEOEntity.NewCuttingLine();
                        junction.startPoint = cut.EndGeo.endPoint;
                        junction.endPoint = points.First();
                        cutGeoList.Add(junction);
                        for (int p = 0; p < points.Count() - 1; p++)
                        {
                            junction = GEOEntity.NewCuttingLine();
                            junction.startPoint = points.ElementAt(p);
                            junction.endPoint = points.ElementAt(p + 1);
                            cutGeoList.Add(junction);
                        }
                        // When a cutter follows the shank, the chain jumps to its start. The extra
                        // i++ plus the loop increment lands on that cutter, so its own detour is
                        // built next. With C1,S2,C3,S4,C5, key 1 links to C3, key 3 links to C5,
                        // and C5 is appended after the loop.
                        if (ShapeGroups.ContainsKey(i + 2))
                        {
                            lastCutter = ShapeGroups[i + 2] as CutGeoList;
                            junction = GEOEntity.NewCuttingLine();
                            junction.startPoint = points.Last();
                            junction.endPoint = lastCutter.StartGeo.startPoint;
                            cutGeoList.Add(junction);
                            i++;
                        }
                    }
                }
                // Every earlier cutter was already added inside the loop; only the last one
                // reached as lastCutter is still missing.
                cutGeoList.AddRange(lastCutter);

                // Closes the chain straight down from the last cutter's end to the axis at the
                // same x.
                GEOEntity lastGeo = cutter.EndGeo;
                junction = GEOEntity.NewCuttingLine();
                junction.startPoint = lastGeo.endPoint;
                junction.endPoint = new Point(lastGeo.p2x, 0);
                cutGeoList.Insert(cutGeoList.Count, junction);

                // The later reuse of the local cutGeoList does not change this.Cutter.
                this.Cutter = cutGeoList;

                #endregion

                #region Shaft

                ShankGeoList shankBefore = null;
                ShankGeoList shankAfter = null;

                ShankGeoList shankGeoList = new ShankGeoList();

                GEOEntity entity = new GEOEntity();
                // For each cutter group, the shank before it is stitched to the shank after it
                // through a point just above the axis below the cutter's end.
                for (int i = 1; i < ShapeGroups.Count; i++)
                {
                    if (ShapeGroups[i] is CutGeoList)
                    {
                        cutGeoList = ShapeGroups[i] as CutGeoList;

                        // A cutter at key 1 has no shank before it, so the shaft opens with one
                        // vertical shank line from the axis up to that cutter's end point.
                        if (!ShapeGroups.ContainsKey(i - 1))
                        {
                            shankBefore = new ShankGeoList();
                            GEOEntity firstLine = GEOEntity.NewShankLine();
                            firstLine.startPoint = new Point(ShapeGroups[i].EndGeo.p2x, 0);
                            firstLine.endPoint = ShapeGroups[i].EndGeo.endPoint;
                            shankBefore.Add(firstLine);

                            shankGeoList.AddRange(shankBefore);
                        }
                        else
                        {
                            shankBefore = ShapeGroups[i - 1] as ShankGeoList;
                            // This needs a shank group after the cutter. If there is none,
                            // shankAfter is null and StartGeo throws.
                            shankAfter = ShapeGroups[i + 1] as ShankGeoList;
                            shankGeoList.AddRange(shankBefore);

                            junction = GEOEntity.NewShankLine();
                            junction.startPoint = shankGeoList.EndGeo.endPoint;
                            // Stops at y 0.001 rather than 0, so the shaft stays just off the axis
                            // where the cutter chain closes.
                            junction.endPoint = new Point(cutGeoList.EndGeo.p2x, 0.001);
                            shankGeoList.Add(junction);

                            entity = GEOEntity.NewShankLine();
                            entity.startPoint = junction.endPoint;
                            entity.endPoint = shankAfter.StartGeo.startPoint;
                            shankGeoList.Add(entity);
                            // Skips the shank after, which is appended either as the next cutter's
                            // shank before or after the loop.
                            i++;
                        }
                    }
                }
                // shankAfter stays null when no cutter had a shank before it.
                if (shankAfter != null)
                    shankGeoList.AddRange(shankAfter);
                this.Shaft = shankGeoList;
                #endregion
            }
            else if (ShapeGroups.CuttingShapes.Count == 1)
            {
                int cutterKey;
                // The cutter group's own list is extended and becomes Cutter; the shank groups
                // directly before and after it, when present, feed the new shaft.
                CutGeoList cutter = ShapeGroups.FirstCutter(out cutterKey);
                ShankGeoList shankGroup1 = null;
                ShankGeoList shankGroup2 = null;
                if (ShapeGroups.ContainsKey(cutterKey - 1))
                {
                    shankGroup1 = ShapeGroups[cutterKey - 1] as ShankGeoList;
                }
                if (ShapeGroups.ContainsKey(cutterKey + 1))
                {
                    shankGroup2 = ShapeGroups[cutterKey + 1] as ShankGeoList;
                }
                // A tenth of the cutter's summed horizontal length, at least 1e-06; a length of 8
                // gives 0.8.
                double tolerantX = Math.Max(cutter.HorizontalLength / 10, 1e-06);
                GEOEntity last = cutter.EndGeo;
                GEOEntity first = cutter.StartGeo;

                GEOEntity footLine = GEOEntity.NewCuttingLine();
                footLine.startPoint = last.endPoint;
                footLine.endPoint = new Point(last.p2x, 0);

                if(last.endPoint.x - first.startPoint.x > 0)
                {
                    // The foot moves to where the line from the last end point towards a point
                    // tolerantX left of the first start meets y 0. First start (0, 2), last end
                    // (10, 4) and tolerantX 1 give dx 11 and slope 2/11; 4 divided by 2/11 is 22,
                    // so the foot lands at x -12.
                    double lastToFirstLineDX = (last.endPoint.x - (first.startPoint.x - tolerantX));
                    double lastToFirstLineSlope = (last.endPoint.y - first.startPoint.y) / lastToFirstLineDX;
                    footLine.p2x -= last.endPoint.y / lastToFirstLineSlope;
                }
                else if (first.startPoint.x <= last.endPoint.x + tolerantX)
                {
                    // Reached when the cutter ends at or left of its start, with the start at most
                    // tolerantX to the right; the foot moves left by 1.1 tolerantX, so by 1.1 when
                    // tolerantX is 1. A start further right leaves the foot vertical.
                    footLine.p2x -= tolerantX + tolerantX / 10;
                }
                // Insert at Count appends, so footLine becomes cutter.EndGeo, which the holder
                // link below uses as its start.
                cutter.Insert(cutter.Count, footLine);

                ShankGeoList shank = new ShankGeoList();
                if (shankGroup1 != null)
                {
                    // A cutting line from the axis, tolerantX right of the foot, up to the cutter
                    // start opens the cutter chain.
                    GEOEntity startLine = GEOEntity.NewCuttingLine();
                    startLine.startPoint = new Point(footLine.p2x + tolerantX, 0);
                    startLine.endPoint = first.startPoint;
                    cutter.Insert(0, startLine);

                    shank.AddRange(shankGroup1);

                    // The shank runs down to 0.001 above that entry point, along y 0.001 to the
                    // foot x, then up to the cutter's last end, so it wraps the cutter without
                    // touching the axis.
                    GEOEntity shankDown = GEOEntity.NewShankLine();
                    shankDown.startPoint = shank.EndGeo.endPoint;
                    shankDown.endPoint = new Point(startLine.p1x, startLine.p1y + 0.001);
                    shank.Add(shankDown);

                    GEOEntity shankAlongAxis = GEOEntity.NewShankLine();
                    shankAlongAxis.startPoint = new Point(shankDown.p2x, 0.001);
                    shankAlongAxis.endPoint = new Point(footLine.p2x, 0.001);
                    shank.Add(shankAlongAxis);

                    GEOEntity shankUp = GEOEntity.NewShankLine();
                    shankUp.startPoint = new Point(footLine.p2x, footLine.p2y + 0.001);
                    shankUp.endPoint = footLine.startPoint;
                    shank.Add(shankUp);
                }
                else if (shankGroup2 != null)
                {
                    // Used only when there is no shank before: a shank line bridges the foot on
                    // the axis to the start of the shank after.
                    GEOEntity toShank = GEOEntity.NewShankLine();
                    toShank.startPoint = footLine.endPoint;
                    toShank.endPoint = shankGroup2.StartGeo.startPoint;
                    shank.Add(toShank);
                }
                else if(Holder.Count > 0) // insert adapter line to connect cutter with holder
                {
                    // With neither shank group, an adapter line joins the foot end to the first
                    // holder entity, and Shaft ends up empty.
                    GEOEntity toHolder = new GEOEntity(GEOType.line, GEOIsCut.adapter);
                    toHolder.startPoint = cutter.EndGeo.endPoint;
                    toHolder.endPoint = Holder[0].startPoint;

                    Holder.Insert(0, toHolder);
                }

                this.Cutter = cutter;
                // When a shank before exists, the shank after is appended without a bridge line to
                // it.
                if (shankGroup2 != null)
                    shank.AddRange(shankGroup2);
                this.Shaft = shank;
            }
            else
            {
                // No cutter groups: a vertical shank line from the axis is added below the shaft
                // start unless the shaft already starts there.
                if(!this.Shaft.StartsAtXAxis)
                {
                    GEOEntity horizontal = GEOEntity.NewShankLine();
                    horizontal.startPoint = new Point(this.Shaft.StartGeo.p1x, 0);
                    horizontal.endPoint = this.Shaft.StartGeo.startPoint;
                    this.Shaft.Insert(0, horizontal);
                }
            }
        }
        /// <summary>
        /// Keys run 1, 2, 3 and so on, with a new group whenever the cut type changes. The first
        /// adapter ends the scan, so holder entities never form a group. Entities before it must be
        /// cutter or shank, because GetInstanceByCutType returns null for any other type.
        /// </summary>
        protected NonCuttingGeometry GetShapeGroups()
        {
            NonCuttingGeometry shapeGroups = new NonCuttingGeometry();
            GEOEntity lastGeo = null;
            GeoList cutGroup = null;
            int shapeCount = 0;
            foreach (GEOEntity geo in Tool)
            {
                // Points do not update lastGeo, so a point between two cutter entities does not
                // split their group.
                if (geo.type != GEOType.point)
                {
                    if (geo.iscut == GEOIsCut.adapter)
                        break; // its a holder / adapter line
                    // Example: cutter, cutter, shank, cutter gives key 1 with two cutter entities,
                    // key 2 with the shank and key 3 with the last cutter.
                    if (lastGeo == null || lastGeo.iscut != geo.iscut)
                    {
                        cutGroup = GeoList.GetInstanceByCutType(geo.iscut);
                        shapeGroups.Add(++shapeCount, cutGroup);
                    }
                    cutGroup.Add(geo);
                    lastGeo = geo;
                }
                
            }
            return shapeGroups;
        }
       
        /// <summary>
        /// Values are read as invariant-culture doubles, and each public field of GEOEntity is
        /// filled from the key equal to its name in upper case. The entity then goes into a role
        /// list by its ISCUT value and always into Tool.
        /// </summary>
        private void parseElement(List<String> elements)
        {
            string[] arrLine;
            Dictionary<string, double> parsedVariables = new Dictionary<string, double>();
            GEOEntity nextElement = new GEOEntity();
            foreach (string s in elements)
            {
                // arrLine[1] is the text after the first '=' up to any second one; a line without
                // '=' fails here, and a repeated key fails at Add.
                arrLine = s.Split('=');
				double num = Convert.ToDouble(arrLine[1], CultureInfo.InvariantCulture);
				if (num == 1e-06) num = 0;
                parsedVariables.Add(arrLine[0], num);
            }
            foreach (System.Reflection.FieldInfo f in nextElement.GetType().GetFields())
            {
				// Int32 and enum fields must have a key in the block, or the lookup throws;
				// Convert.ToInt32 rounds the double to the nearest integer. Other fields are set
				// only when their key is present.
				if (f.FieldType.Name.Equals("Int32") || f.FieldType.IsEnum) // geotype und iscut enumeratoren sind zahlen
                {
                    f.SetValue(nextElement, Convert.ToInt32(parsedVariables[f.Name.ToUpper()]));
                }
                else if (parsedVariables.ContainsKey(f.Name.ToUpper()))
                {
                    f.SetValue(nextElement, parsedVariables[f.Name.ToUpper()]);

                }
            }
            // ISCUT 1, 2 and 3 select cutter, shank and holder; an entity whose Length is not
            // positive is left out of these lists but still goes into Tool.
            switch (parsedVariables["ISCUT"] == 1)
            {
                case true:
                    if (nextElement.Length > 0)
                    {
                        this.Cutter.Add(nextElement);
                    }
                    break;
            }
            
            switch (parsedVariables["ISCUT"] == 2)
            {
                case true:
                    if (nextElement.Length > 0)
                    {
                        this.Shaft.Add(nextElement);
                    }
                    break;
            }

            switch (parsedVariables["ISCUT"] == 3)
            {
                case true:
                    if (nextElement.Length > 0)
                    {
                        this.Holder.Add(nextElement);
                    }
                    break;
            }

            this.Tool.Add(nextElement);
        }

        /// <summary>
        /// Die Geometrie der Holder wird vereinfacht, Erklärung im Code!! 
        /// </summary>
        public void straigthenHolderGroove()
        {
            // Wenn der Schaft, mit genau zwei Linien geschlossen wird, sind beide Linien zu löschen, um die Nuten zu kreieren. 
            // else der Schaft hat nur eine verbindene Liinie zu der Einspannung und kann von der Software verarbeitet werden!

            GEOEntity toReplaceItem = Holder[Holder.Count - 3];
            // Needs at least five holder entities. The third-from-last entity takes the start of
            // the fifth-from-last, and the fourth- and fifth-from-last are removed: h0 to h5
            // become h0, h3, h4, h5, with h3 starting where h1 started.
            toReplaceItem.p1x = Holder[Holder.Count - 5].p1x;
            toReplaceItem.p1y = Holder[Holder.Count - 5].p1y;
            // Removing at Count-4 twice deletes two different entities, because the first removal
            // shortens the list.
            Holder.RemoveAt(Holder.Count - 4);
            Holder.RemoveAt(Holder.Count - 4);
        }

        public void combineLines()
        {
            // Die verbinden der Geos, die eigentlich Unnötig sind. (Senkrecht/Waagerecht)
            // Cutter:
            List<GEOEntity> cutterToRemove = RemovableElementsOf(Cutter.FindAll(ge => ge.type == GEOType.line));
            foreach (GEOEntity g in cutterToRemove)
            {
                Cutter.Remove(g);
            }
            // Shaft:
            List<GEOEntity> shaftToRemove = RemovableElementsOf(Shaft);
            foreach (GEOEntity g in shaftToRemove)
            {
                Shaft.Remove(g);
            }
            // Holder: 
            List<GEOEntity> holderToRemove = RemovableElementsOf(Holder);
            foreach (GEOEntity g in holderToRemove)
            {
                Holder.Remove(g);
            }
        }

        /// <summary>
        /// Returns the entities to drop and stretches their successors as a side effect. Horizontal
        /// lines (0,5)-(2,5) and (2,5)-(7,5) leave (0,5)-(7,5). The stretched line becomes the
        /// current one for the next comparison, so a run of three merges into the last.
        /// </summary>
        private List<GEOEntity> RemovableElementsOf(List<GEOEntity> shape)
        {
            GEOEntity currentGeo = null;
            List<GEOEntity> removableLines = new List<GEOEntity>();
            foreach (GEOEntity g in shape)
            {
                if (currentGeo != null)
                {
                    if (currentGeo.IsHorizontalLine && g.IsHorizontalLine 
                        && currentGeo.endPoint.Equals(g.startPoint))
                    {
                        g.p1x = currentGeo.p1x;
                        removableLines.Add(currentGeo);
                    }
                    else if (currentGeo.IsVerticalLine && g.IsVerticalLine 
                            && currentGeo.endPoint.Equals(g.startPoint))
                    {
                        g.p1y = currentGeo.p1y;
                        removableLines.Add(currentGeo);
                    }
                }
                currentGeo = g;
            }
            return removableLines;
        }

        /// <summary>
        /// Removals are collected and applied after each pass, so the list is not changed while it
        /// is enumerated.
        /// </summary>
        public void RemoveOverlayingGeos(List<GEOEntity> Geos)
        {
            GEOEntity previous = null;
            List<GEOEntity> toRemove = new List<GEOEntity>();

            // Geometrien, die am selben Ort beginnen und enden, werden gelöscht.
            foreach (GEOEntity ge in Geos)
            {
                // Exact coordinates only: (3,0)-(3,5) followed by (3,5)-(3,0) removes both.
                if (previous != null && previous.p1y == ge.p2y && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x)
                {
                    toRemove.Add(previous);
                    toRemove.Add(ge);
                }
                previous = ge;
            }
            toRemove.ForEach(r => Geos.Remove(r));
            toRemove.Clear();
            previous = null;

            // Überlappende senkrechte Geometrien werden in den Vorgänger bzw. Nachfolger zusammengefasst.
            foreach (GEOEntity ge in Geos)
            {
                if (previous != null)
                {
                    // previous must be vertical, and ge must start at its end and end at the same
                    // x, with the y ranges overlapping as tested below.
                    if (((previous.p1y <= ge.p2y && previous.p2y >= ge.p2y) || (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)) && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x && previous.p2x == previous.p1x)
                    {
                        // previous runs upward and ge returns to a height inside it: (3,0)-(3,10)
                        // then (3,10)-(3,4) leaves (3,0)-(3,4).
                        if (previous.p1y <= ge.p2y && previous.p2y >= ge.p2y)
                        {
                            previous.p2y = ge.p2y;
                            toRemove.Add(ge);
                        }
                        else if (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)
                        {
                            // ge runs upward from previous's end past previous's start:
                            // (3,10)-(3,4) then (3,4)-(3,12) leaves (3,10)-(3,12).
                            ge.p1y = previous.p1y;
                            toRemove.Add(previous);
                        }
                    }
                }
                previous = ge;
            }
            toRemove.ForEach(r => Geos.Remove(r));
        }

        /// <summary>
        /// Only start and end y are changed; every negative value becomes 0.
        /// </summary>
        public void CorrectAllNegativeY()
        {
            CorrectNegativeY(Cutter);
            CorrectNegativeY(Shaft);
            CorrectNegativeY(Holder);
        }

        private void CorrectNegativeY(List<GEOEntity> Geos)
        {
            foreach (GEOEntity ge in Geos)
            {
                if (ge.p1y < 0)
                    ge.p1y = 0;
                if (ge.p2y < 0)
                    ge.p2y = 0;
            }
        }

        /// <summary>
        /// Treats Cutter, Shaft and Holder as one continuous sequence in both passes, so the last
        /// cutter entity is compared with the first shaft entity, and each removal goes to the list
        /// that holds that entity.
        /// </summary>
        [Obsolete("Use the generalized version -> RemoveOverlayingGeos(List<GEOEntity> Geos)")]
        public void removeOverlayingLines()
        {
            GEOEntity previous = null;

            List<GEOEntity> cutterToRemove = new List<GEOEntity>();
            List<GEOEntity> shaftToRemove = new List<GEOEntity>();
            List<GEOEntity> holderToRemove = new List<GEOEntity>();

            // Alle Punkte, die in der Cuttergruppe Platz finden und im selben Ort beginnen und enden werden gelöscht.
            // Senkrechte Pfeile:
            foreach (GEOEntity ge in Cutter)
            {
                if (previous != null && previous.p1y == ge.p2y && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x)
                {
                    cutterToRemove.Add(previous);
                    cutterToRemove.Add(ge);
                }
                previous = ge;
            }
            foreach (GEOEntity ge in Shaft)
            {
                if (previous != null && previous.p1y == ge.p2y && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x)
                {
                    // previous may still be the last cutter entity, so membership decides which
                    // list loses it.
                    if (Cutter.Contains(previous))
                        cutterToRemove.Add(previous);
                    else
                        shaftToRemove.Add(previous);
                    if (Cutter.Contains(ge))
                        cutterToRemove.Add(ge);
                    else
                        shaftToRemove.Add(ge);
                }
                previous = ge;
            }
            foreach (GEOEntity ge in Holder)
            {
                if (previous != null)
                {
                    if (previous.p1y == ge.p2y && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x)
                    {
                        if (Cutter.Contains(previous))
                            cutterToRemove.Add(previous);
                        else if (Shaft.Contains(previous))
                            shaftToRemove.Add(previous);
                        else
                            holderToRemove.Add(previous);
                        if (Cutter.Contains(ge))
                            cutterToRemove.Add(ge);
                        else if (Shaft.Contains(ge))
                            shaftToRemove.Add(ge);
                        else
                            holderToRemove.Add(ge);
                    }
                    previous = ge;
                }
            }
            foreach (GEOEntity geoToRemove in cutterToRemove)
            {
                Cutter.Remove(geoToRemove);
            }
            foreach (GEOEntity geoToRemove in shaftToRemove)
            {
                Shaft.Remove(geoToRemove);
            }
            foreach (GEOEntity geoToRemove in holderToRemove)
            {
                Holder.Remove(geoToRemove);
            }

            cutterToRemove.Clear();
            shaftToRemove.Clear();
            holderToRemove.Clear();

            // Resets previous so the second pass starts at the first cutter entity.
            previous = null;
            // Alle Punkte, die bis zu 60% die Linien des Vorgängers überschneiten, werden in den Vorgänger collabierdt.
            // Waagerecht-Senkrechte Pfeile: shaft   
            foreach (GEOEntity ge in Cutter)
            {
                if (previous != null)
                {
                    // 4-10) Prüft ob aktuel. Geometrie NICHT VORNE ÜBERRAGT WIRD
                    if (((previous.p1y <= ge.p2y && previous.p2y >= ge.p2y) || (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)) && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x && previous.p2x == previous.p1x)
                    {
                        // 6)ige < pre: und umgekehrt.
                        if (previous.p1y <= ge.p2y && previous.p2y >= ge.p2y)
                        {
                            previous.p2y = ge.p2y;
                            cutterToRemove.Add(ge);
                        }
                        else if (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)
                        {
                            ge.p1y = previous.p1y;
                            cutterToRemove.Add(previous);
                        }
                    }
                }
                previous = ge;
            }

            foreach (GEOEntity ge in Shaft)
            {
                if (previous != null)
                {
                    // 4-10) Prüft ob aktuel. Geometrie NICHT VORNE ÜBERRAGT WIRD
                    if (((previous.p1y <= ge.p2y && previous.p2y >= ge.p2y) || (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)) && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x && previous.p2x == previous.p1x)
                    {
                        if (previous.p1y <= ge.p2y && previous.p2y >= ge.p2y)
                        {
                            previous.p2y = ge.p2y;
                            if (Cutter.Contains(ge))
                                cutterToRemove.Add(ge);
                            else
                                shaftToRemove.Add(ge);
                        }
                        else if (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)
                        {
                            ge.p1y = previous.p1y;
                            if (Cutter.Contains(previous))
                                cutterToRemove.Add(previous);
                            else
                                shaftToRemove.Add(previous);
                        }
                    }
                }
                previous = ge;
            }
            foreach (GEOEntity ge in Holder)
            {
                if (previous != null)
                {
                    if (((previous.p1y <= ge.p2y && previous.p2y >= ge.p2y) || (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)) && previous.p1x == ge.p2x && ge.p1y == previous.p2y && ge.p1x == previous.p2x && previous.p2x == previous.p1x)
                    {
                        if (previous.p1y <= ge.p2y && previous.p2y >= ge.p2y)
                        {
                            previous.p2y = ge.p2y;
                            if (Cutter.Contains(ge))
                                cutterToRemove.Add(ge);
                            else if (Shaft.Contains(ge))
                                shaftToRemove.Add(ge);
                            else
                                holderToRemove.Add(ge);
                        }
                        else if (ge.p1y <= previous.p1y && ge.p2y >= previous.p1y)
                        {
                            ge.p1y = previous.p1y;
                            if (Cutter.Contains(previous))
                                cutterToRemove.Add(previous);
                            else if (Shaft.Contains(previous))
                                shaftToRemove.Add(previous);
                            else
                                holderToRemove.Add(previous);
                        }
                    }
                }
                previous = ge;
            }

            foreach (GEOEntity geoToRemove in cutterToRemove)
            {
                Cutter.Remove(geoToRemove);
            }
            foreach (GEOEntity geoToRemove in shaftToRemove)
            {
                Shaft.Remove(geoToRemove);
            }
            foreach (GEOEntity geoToRemove in holderToRemove)
            {
                Holder.Remove(geoToRemove);
            }
        }
        /// <summary>
        /// Returns a new list with g.Copy() of each entity, in the same order.
        /// </summary>
        protected List<GEOEntity> CreateCopy(List<GEOEntity> gl)
        {
            List<GEOEntity> copyList = new List<GEOEntity>();
            foreach (GEOEntity g in gl)
            {
                copyList.Add(g.Copy());
            }
            return copyList;
        }

        /// <summary>
        /// Unions the two outlines, removes the axis points inside the tool's span, rotates the
        /// point ring to start at (maxX, 0) and matches each consecutive point pair to an existing
        /// entity with those ends. Returns those entities in order, or null when a pair has no
        /// match or any step throws.
        /// </summary>
        public List<GEOEntity> CreateContinuousShape()
        {
            try
            {
                List<List<IntPoint>> shaftHolderPaths = new List<List<IntPoint>>();

                // Each outline becomes one Clipper path made only from entity end points, so arcs
                // enter the union as chords.
                GetPath(shaftHolderPaths, this.ShaftHolder);
                List<List<IntPoint>> cutterPaths = new List<List<IntPoint>>();
                GetPath(cutterPaths, this.Cutter);

                // maxX is the larger of the greatest start x among cutter and among shaft-holder
                // entities that start on the axis; minX is the smaller of the greatest end x among
                // those that end on the axis. An empty selection makes Max throw, and the catch
                // returns null.
                double maxX = Math.Max(Cutter.Where(cu => cu.p1y.TolerantEquals(0)).Max(g => g.p1x),
                                       ShaftHolder.Where(cu => cu.p1y.TolerantEquals(0)).Max(g => g.p1x));
                double minX = Math.Min(Cutter.Where(cu => cu.p2y.TolerantEquals(0)).Max(g => g.p2x),
                                       ShaftHolder.Where(cu => cu.p2y.TolerantEquals(0)).Max(g => g.p2x));
                
                List<Point> points = new List<Point>();

                List<List<IntPoint>> union = new List<List<IntPoint>>();
                // PreserveCollinear keeps vertices that lie on straight runs, which the matching
                // below needs, because each entity's end points must appear in the union.
                Clipper clipper = new Clipper(0)
                {
                    StrictlySimple = false,
                    PreserveCollinear = true
                };
                clipper.Clear();
                clipper.AddPaths(shaftHolderPaths, PolyType.ptClip, true);
                clipper.AddPaths(cutterPaths, PolyType.ptSubject, true);
                clipper.Execute(ClipType.ctUnion, union, PolyFillType.pftNonZero,
                    PolyFillType.pftNonZero);
                // Kurven mit zu geringer x absolute auslassen.
                List<IntPoint> axisPoints = new List<IntPoint>();

                // Only the first polygon of the union is used; its points at or below y 0 whose
                // scaled x lies strictly between minX and maxX are dropped.
                foreach (IntPoint p in union[0])
                {
                    if (p.Y <= 0 && p.X > minX.RoundAndFactor()
                        && p.X < maxX.RoundAndFactor())
                    {
                        axisPoints.Add(p);            
                    }
                }
                axisPoints = axisPoints.OrderBy(u => u.X).ToList();
                axisPoints.ForEach(t => union[0].Remove(t));

                points = new List<Point>();
                foreach (IntPoint p in union[0])
                {
                    points.Add(new Point(p.X / ClipperExtensions.ToIntFactor.ToDouble(), p.Y / ClipperExtensions.ToIntFactor.ToDouble()));
                }
                // If no point lies at (maxX, 0), index is -1, GetRange throws, and the catch
                // returns null.
                int index = points.FindIndex(g => g.x.TolerantEquals(maxX) && g.y.TolerantEquals(0));

                List<Point> reordered = new List<Point>();
                reordered.AddRange(points.GetRange(index, points.Count - index));
                reordered.AddRange(points.GetRange(0, index));
                points = reordered;

                bool isValid = true;
                List<GEOEntity> newCuterList = new List<GEOEntity>();
                {
                    
                    // These copy the lists, not the entities; each matched entity is taken out so
                    // it is used only once.
                    List<GEOEntity> cutCopy = new List<GEOEntity>(this.Cutter);
                    List<GEOEntity> shankCopy = new List<GEOEntity>(this.ShaftHolder);


                    newCuterList.Clear();
                    // Only pairs i and i+1 are matched, so there is no segment from the last point
                    // back to the first.
                    for (int i = 0; i < points.Count; i++)
                    {
                        if (i + 1 < points.Count)
                        {
                            Point start = points[i];
                            Point end = points[i + 1];
                            List<GEOEntity> removeCut = new List<GEOEntity>();
                            List<GEOEntity> removeShank = new List<GEOEntity>();

                            // Cutter entities are tried first, matching both ends tolerantly in
                            // point order; a shaft or holder entity is tried only when no cutter
                            // entity fits, and an entity running the other way does not match.
                            removeCut = cutCopy.FindAll(cu => cu.startPoint.TolerantEquals(start) && cu.endPoint.TolerantEquals(end));
                            if (removeCut.Count == 0)
                            {
                                removeShank = shankCopy.FindAll(cu => cu.startPoint.TolerantEquals(start) && cu.endPoint.TolerantEquals(end));
                                if (removeShank.Count == 0)
                                {
                                    // A pair with no match marks the result invalid, but the loop
                                    // continues.
                                    isValid = false;
                                }
                            }

                            newCuterList.AddRange(removeCut);
                            cutCopy = cutCopy.Except(removeCut).ToList();
                            newCuterList.AddRange(removeShank);
                            shankCopy = shankCopy.Except(removeShank).ToList();
                        }
                    }
                    // The returned list holds the same entity objects, so starts that combineLines
                    // stretches in the role lists also change entities in the result.
                    combineLines();
                    return isValid ? newCuterList : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Replaces the contents of paths with one path: each entity's start point and then the
        /// last entity's end point, converted by RoundAndFactor. An empty geos leaves paths empty.
        /// </summary>
        private void GetPath(List<List<IntPoint>> paths, List<GEOEntity> geos)
        {
            paths.Clear();
            List<IntPoint> path = new List<IntPoint>();
            if (geos.Count > 0)
            {
                foreach (GEOEntity g in geos)
                {
                    path.Add(new IntPoint(g.p1x.RoundAndFactor(), g.p1y.RoundAndFactor()));
                }
                path.Add(new IntPoint(geos.GetLast().p2x.RoundAndFactor(),
                                            geos.GetLast().p2y.RoundAndFactor()));
                paths.Add(path);
            }
        }
        /// <summary>
        /// The lookups below index this[i] for every key from 1 to Count, so the keys must be
        /// consecutive as GetShapeGroups builds them.
        /// </summary>
        protected class NonCuttingGeometry : Dictionary<int, GeoList>
        {
            public List<CutGeoList> CuttingShapes
            {
                get
                {
                    List<CutGeoList> cutShapeGroups = new List<CutGeoList>();
                    foreach (GeoList geoL in this.Values)
                    {
                        if(geoL is CutGeoList)
                            cutShapeGroups.Add(geoL as CutGeoList);

                    }
                    return cutShapeGroups;
                }
            }
            public CutGeoList FirstCutter()
            {
                int i;
                return FirstCutter(out i) ;
            }
            /// <summary>
            /// Scans keys upward from 1 and returns null with index Count+1 when no group is a
            /// cutter.
            /// </summary>
            public CutGeoList FirstCutter(out int index)
            {
                CutGeoList first=null;
                var i = 1;
                for (; i <= this.Count; i++)
                {
                    if (this[i] is CutGeoList)
                    {
                        first = this[i] as CutGeoList;
                        break;
                    }
                }
                index = i;
                return first;
            }
            /// <summary>
            /// Scans keys downward from Count and returns null when no group is a cutter.
            /// </summary>
            public CutGeoList LastCutter()
            {
                CutGeoList last = null;
                for (int i = this.Count; i > 0; i--)
                {
                    if (this[i] is CutGeoList)
                    {
                        last = this[i] as CutGeoList;
                        break;
                    }
                }
                return last;
            }
            public List<ShankGeoList> ShankShapes
            {
                get
                {
                    List<ShankGeoList> shankShapeGroups = new List<ShankGeoList>();
                    foreach (GeoList geoL in this.Values)
                    {
                        if (geoL is ShankGeoList)
                            shankShapeGroups.Add(geoL as ShankGeoList);

                    }
                    return shankShapeGroups;
                }
            }
        }
        public abstract class GeoList : List<GEOEntity>
        {
            protected GeoList() { }
            /// <summary>
            /// This value is never set and stays 0.
            /// </summary>
            public int IsCut { get; private set; }
            /// <summary>
            /// True only when every entity is a horizontal line; an empty list leaves the nullable
            /// unset, and reading Value throws InvalidOperationException.
            /// </summary>
            public bool IsHorizontalLine
            {
                get
                {
                    bool? isEqual = null;
                    foreach (GEOEntity e in this)
                    {
                        if (isEqual.HasValue)
                            isEqual = isEqual.Value && e.IsHorizontalLine;
                        else
                            isEqual = e.IsHorizontalLine;
                    }
                    return isEqual.Value;
                }
            }
            public double HorizontalLength
            {
                get
                {
                    double length = 0;
                    foreach (GEOEntity geo in this)
                    {
                        length += geo.HorizontalLength;
                    }
                    return length;
                }
            }
            public GEOEntity EndGeo { get { return this.Count == 0 ? null : this[Count - 1]; } }
            public GEOEntity StartGeo { get { return this.Count == 0 ? null : this[0]; } }
            /// <summary>
            /// A new straight line from the first entity's start to the last entity's end, tagged
            /// cutter for a CutGeoList and shank otherwise.
            /// </summary>
            public GEOEntity StartEndLine
            {
                get
                {
                    return new GEOEntity(GEOType.line, this is CutGeoList ? GEOIsCut.cutter : GEOIsCut.shank)
                        {startPoint = this.StartGeo.startPoint, endPoint = this.EndGeo.endPoint};
                }
            }
            /// <summary>
            /// Largest start or end y of any entity; Max throws on an empty list.
            /// </summary>
            public double MaxRadius()
            {
                return this.Max(e => Math.Max(e.p1y, e.p2y));
            }
            /// <summary>
            /// False when empty or when the only entity is a start-point entity; otherwise both the
            /// first start and the last end must lie on y 0 within 1e-06.
            /// </summary>
            public bool ClosedWithXAxis { get { return this.Count == 1 && this[0].IsGeoStartPoint ? false : this.Count > 0 ? (StartsAtXAxis && EndsAtXAxis) : false; } }
            public bool StartsAtXAxis { get { return this.Count > 0 ? Calculations.TolerantEquals(StartGeo.startPoint.y, 0, 1e-06, true) : false; } }
            public bool EndsAtXAxis { get { return this.Count > 0 ? Calculations.TolerantEquals(EndGeo.endPoint.y, 0, 1e-06, true) : false; } }

            /// <summary>
            /// Any cut type other than cutter and shank gives null.
            /// </summary>
            public static GeoList GetInstanceByCutType(GEOIsCut iscut)
            {
                switch (iscut)
                {
                    case GEOIsCut.cutter: return new CutGeoList();
                    case GEOIsCut.shank: return new ShankGeoList();
                    default: return null;
                }
            }
        }
        public class CutGeoList : GeoList
        {
            public CutGeoList() { }
        }
        public class ShankGeoList : GeoList
        {
            public ShankGeoList() { }
            /// <summary>
            /// Builds points with PolarToPoint at PointRadius: one from the chain start, one per
            /// joint between neighbours or from the midpoint of a single entity, and one from the
            /// chain end. n entities give n+1 points, and a single entity gives 3.
            /// </summary>
            public List<Point> CutterPoints(double PointRadius)
            {
               
                List<Point> points = new List<Point>();
                
                double beginningAngle, middleAngle;
                // Single entity: the point comes from its midpoint, at its start angle plus a
                // quarter turn.
                if (Count == 1)
                {
                    beginningAngle = this[0].startPointAngle;
                    middleAngle = beginningAngle  + (Math.PI / 2);
                    points.Add(new Point((this[0].p1x + this[0].p2x) / 2, (this[0].p1y + this[0].p2y) / 2).PolarToPoint(PointRadius, middleAngle));

                }
                else
                {
                    for (int i = 0; i < Count - 1; i++)
                    {
                        beginningAngle = this[i].endPointAngle;
                        double startOfNext = this[i + 1].startPointAngle;
                        // The difference from this end angle to the next start angle is brought
                        // into 0 to 2π. The point angle is half of the remaining turn added to the
                        // next start angle: end 0 and next start π/2 give a difference of π/2 and
                        // an angle of 3π/4 + π/2 = 5π/4.
                        middleAngle = (startOfNext - beginningAngle);
                        if (middleAngle < 0)
                        {
                            middleAngle = 2 * Math.PI + middleAngle;
                        }
                        middleAngle = (2 * Math.PI - middleAngle) / 2 + startOfNext;
                        points.Add(this[i].endPoint.PolarToPoint(PointRadius, middleAngle));
                    }
                }

                // The front point uses the chain start angle plus π/4, and the last point uses the
                // chain end angle minus π/4.
                beginningAngle = StartGeo.startPointAngle;
                middleAngle = beginningAngle + (Math.PI / 4);
                points.Insert(0, StartGeo.startPoint.PolarToPoint(PointRadius, middleAngle));

                middleAngle = EndGeo.endPointAngle - (Math.PI / 4);
                points.Add(EndGeo.endPoint.PolarToPoint(PointRadius, middleAngle));

                return points;
            }
        }
    }
}
