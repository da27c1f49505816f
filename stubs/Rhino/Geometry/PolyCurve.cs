// Stand-in for RhinoCommon's PolyCurve (Rhino 3D's API), written from StreetDataInsight's callers (OSM_CityBlockBuilder,
// which explodes one into its segments): a curve made of curves joined end to end, evaluated through its segments' nodes.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class PolyCurve : Curve
    {
        private readonly List<Curve> segments = new List<Curve>();

        public PolyCurve() { }

        /// <summary>Appends a segment (a copy) at the end.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null) return false;
            segments.Add(curve.DuplicateCurve());
            return true;
        }

        /// <summary>Replaces segments that are polycurves by their own segments.</summary>
        public bool RemoveNesting()
        {
            bool nested = false;
            for (int i = segments.Count - 1; i >= 0; i--)
            {
                if (!(segments[i] is PolyCurve inner)) continue;
                inner.RemoveNesting();
                segments.RemoveAt(i);
                segments.InsertRange(i, inner.segments);
                nested = true;
            }
            return nested;
        }

        public Curve[] Explode() => segments.Select(s => s.DuplicateCurve()).ToArray();

        /// <summary>Segment i spans parameters i..i+1.</summary>
        internal override Point3d[] Nodes() =>
            segments.SelectMany((s, i) => s.Nodes().Skip(i == 0 ? 0 : 1)).ToArray();

        internal override double[] NodeParameters()
        {
            var result = new List<double>();
            for (int i = 0; i < segments.Count; i++)
            {
                var t = segments[i].NodeParameters();
                double t0 = t[0], t1 = t[t.Length - 1];
                result.AddRange(t.Skip(i == 0 ? 0 : 1).Select(x => i + (t1 > t0 ? (x - t0) / (t1 - t0) : 0)));
            }
            return result.ToArray();
        }

        public override bool Reverse()
        {
            segments.Reverse();
            foreach (var s in segments) s.Reverse();
            return true;
        }

        public override bool Transform(Transform xform) => segments.All(s => s.Transform(xform));

        public override GeometryBase Duplicate()
        {
            var copy = new PolyCurve();
            foreach (var s in segments) copy.Append(s);
            return copy;
        }
    }
}
