// Stand-in for Grasshopper's point cloud goo and parameter (Rhino 8's GH_PointCloud and Param_PointCloud), written
// from StreetDataInsight's callers: a goo wrapping a Rhino PointCloud and the parameter that carries it.
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_PointCloud : GH_GeometricGoo<PointCloud>
    {
        public GH_PointCloud() { }
        public GH_PointCloud(PointCloud value) : base(value) { }
        public override string TypeName => "Point Cloud";
        public override string ToString() => m_value == null ? "Null Point Cloud" : $"Point Cloud ({m_value.Count} points)";
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_PointCloud : GH_PersistentParam<GH_PointCloud>
    {
        public Param_PointCloud() : base(new GH_InstanceDescription("Point Cloud", "Cloud", "Contains a collection of point clouds", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("d73c9fb0-365d-458f-9fb5-f4141399311f");
    }
}
