// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the curve enums
// CurveSimplifyOptions and CurveKnotStyle (street geometry jobs).
using System;

namespace Rhino.Geometry
{
    [Flags]
    public enum CurveSimplifyOptions
    {
        None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63,
    }

    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }
}
