using System;
using System.Collections.Generic;

namespace GalviDex.ShapeLibrary
{
    public static class Calculations
    {
        /// <summary>
        /// inclusive: a difference equal to the tolerance still counts as equal.
        /// </summary>
        public static bool TolerantEquals(this double a, double b, double tolerance = 1e-06, bool inclusive = true)
        {
            return inclusive ? Math.Abs(a - b) <= tolerance : Math.Abs(a - b) < tolerance;
        }

        public static GEOEntity GetLast(this List<GEOEntity> geos)
        {
            return geos[geos.Count - 1];
        }
    }
}
