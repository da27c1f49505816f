// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Interval.
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Length => T1 - T0;
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

        /// <summary>The value at a normalized parameter (0 = T0, 1 = T1).</summary>
        public double ParameterAt(double normalizedParameter) =>
            RhinoMath.IsValidDouble(normalizedParameter) ? (1 - normalizedParameter) * T0 + normalizedParameter * T1 : RhinoMath.UnsetValue;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);

        public double Min => System.Math.Min(T0, T1);
        public double Max => System.Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
    }
}
