/*
 * Command-line demo that parses the tool shape file named by its single argument and prints each
 * resulting segment list. It prints the cutter, shaft and holder groups, then the non-cutting
 * shape, then the continuous outline. IsNonCutting is printed both before and after
 * CalculateNonCuttingShape, so the output shows whether that call changed it. Any other argument
 * count writes usage to stderr and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalviDex.ShapeLibrary;

namespace ToolShapeExample
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ToolShapeExample <tool shape file>");
                return 1;
            }
            ToolShapeParser parser = new ToolShapeParser(args[0]);
            Print("Cutter", parser.Cutter);
            Print("Shaft", parser.Shaft);
            Print("Holder", parser.Holder);
            Console.WriteLine("IsNonCutting: " + parser.IsNonCutting);
            Print("CalculateNonCuttingShape", parser.CalculateNonCuttingShape());
            Console.WriteLine("IsNonCutting: " + parser.IsNonCutting);
            List<GEOEntity> continuous = parser.CreateContinuousShape();
            // A null result gets its own message, because Print would iterate over the list.
            if (continuous == null)
                Console.WriteLine("CreateContinuousShape: no continuous outline found");
            else
                Print("CreateContinuousShape", continuous);
            return 0;
        }

        private static void Print(string title, List<GEOEntity> geos)
        {
            Console.WriteLine(title + ":");
            foreach (GEOEntity g in geos)
            {
                // Invariant culture keeps a decimal point in coordinates whatever the machine's
                // locale.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1} ({2},{3}) - ({4},{5})",
                    g.iscut, g.type, g.p1x, g.p1y, g.p2x, g.p2y));
            }
        }
    }
}
