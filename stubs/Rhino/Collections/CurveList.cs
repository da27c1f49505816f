// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the Rhino.Collections
// namespace (imported by Drape, nothing called).
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    /// <summary>
    /// A plain List&lt;Curve&gt; here; RhinoCommon's derives from RhinoList&lt;Curve&gt;.
    /// </summary>
    public class CurveList : List<Curve>
    {
    }
}
