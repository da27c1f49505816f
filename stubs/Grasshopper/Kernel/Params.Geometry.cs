// Stand-in for Grasshopper's component param managers, written from StreetDataInsight's callers: more Add*Parameter
// methods (lines, Breps, meshes, times, generic geometry).
using System;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public abstract partial class GH_ParamManager
        {
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Line>(name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Brep>(name, nickname, description, access, null);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Mesh>(name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access, null);
            public int AddTimeParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Time>(name, nickname, description, access, null);
            public int AddTimeParameter(string name, string nickname, string description, GH_ParamAccess access, DateTime @default) => Add<Param_Time>(name, nickname, description, access, new object[] { @default });
        }
    }
}
