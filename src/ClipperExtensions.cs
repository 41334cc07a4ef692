using System;

namespace GalviDex.ShapeLibrary
{
    /// <summary>
    /// Clipper works on integers: coordinates are multiplied by ToIntFactor.
    /// </summary>
    public static class ClipperExtensions
    {
        public const long ToIntFactor = 1000000;

        public static long RoundAndFactor(this double value)
        {
            return (long)Math.Round(value * ToIntFactor);
        }

        public static double ToDouble(this long value)
        {
            return value;
        }
    }
}
