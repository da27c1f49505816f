// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds PolyCurve and the curve
// enums Continuity, CurveSimplifyOptions and CurveKnotStyle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum Continuity
    {
        None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5,
        C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10,
        Cinfinity_continuous = 11, Gsmooth_continuous = 12,
    }

    [Flags]
    public enum CurveSimplifyOptions
    {
        None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63,
    }

    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }

    /// <summary>Curve segments joined end to end; segment i runs over its own domain shifted to follow segment i-1.</summary>
    public class PolyCurve : Curve
    {
        private readonly List<Curve> segments;

        internal PolyCurve(IEnumerable<Curve> segments) { this.segments = segments.Select(s => s.DuplicateCurve()).ToList(); }

        internal override Point3d[] Nodes()
        {
            var p = new List<Point3d>();
            foreach (var s in segments)
            {
                var q = s.Nodes();
                p.AddRange(p.Count == 0 ? q : q.Skip(1));
            }
            return p.ToArray();
        }

        internal override double[] NodeParameters()
        {
            var t = new List<double>();
            foreach (var s in segments)
            {
                var q = s.NodeParameters();
                double shift = t.Count == 0 ? 0 : t[t.Count - 1] - q[0];
                t.AddRange((t.Count == 0 ? q : q.Skip(1)).Select(x => x + shift));
            }
            return t.ToArray();
        }

        /// <summary>Replaces nested poly curves by their segments; true if any was nested.</summary>
        public bool RemoveNesting()
        {
            bool nested = segments.Any(s => s is PolyCurve);
            var flat = new List<Curve>();
            foreach (var s in segments)
            {
                if (s is PolyCurve pc) { pc.RemoveNesting(); flat.AddRange(pc.segments); }
                else flat.Add(s);
            }
            segments.Clear();
            segments.AddRange(flat);
            return nested;
        }

        /// <summary>Copies of the segments.</summary>
        public Curve[] Explode() => segments.Select(s => s.DuplicateCurve()).ToArray();

        public override bool Reverse()
        {
            segments.Reverse();
            foreach (var s in segments) s.Reverse();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var s in segments) s.Transform(xform);
            return true;
        }

        public override GeometryBase Duplicate() => new PolyCurve(segments);
    }
}
