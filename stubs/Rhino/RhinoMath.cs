// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds RhinoMath (constants, angle helpers).
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        /// <summary>The value Rhino uses for "not set".</summary>
        public const double UnsetValue = -1.23432101234321e+308;
        /// <summary>2^-32, Rhino's zero tolerance.</summary>
        public const double ZeroTolerance = 2.3283064365386963e-10;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }
}
