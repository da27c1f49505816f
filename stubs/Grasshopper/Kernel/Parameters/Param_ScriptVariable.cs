// Stand-in for Grasshopper's script variable parameter and its type hints (Param_ScriptVariable, IGH_TypeHint,
// Grasshopper.Kernel.Parameters.Hints), written from StreetDataInsight's callers. The hint casts each value the
// parameter collects, as a script component would before handing it to the script.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Parameters
{
    public interface IGH_TypeHint
    {
        Guid HintID { get; }
        string TypeName { get; }
        bool Cast(object data, out object target);
    }

    public class Param_ScriptVariable : GH_Param<IGH_Goo>
    {
        public Param_ScriptVariable()
            : base(new GH_InstanceDescription("Script Variable", "x", "A script input variable", "Maths", "Script")) { Access = GH_ParamAccess.item; }

        public override Guid ComponentGuid => new Guid("f7062962-689c-4f1c-92c4-b6135099dd90");
        public override string TypeName => "Generic Data";

        /// <summary>A blank 24x24 placeholder for Grasshopper's icon of this parameter.</summary>
        protected override Bitmap Icon => icon;
        private static readonly Bitmap icon = new Bitmap(24, 24);

        /// <summary>The hint values are cast through; null passes them on as they are.</summary>
        public IGH_TypeHint TypeHint { get; set; }

        /// <summary>The hints this parameter offers.</summary>
        public List<IGH_TypeHint> Hints { get; } = new List<IGH_TypeHint>
        {
            new GH_BooleanHint_CS(), new GH_IntegerHint_CS(), new GH_StringHint_CS(), new GH_DoubleHint_CS(), new GH_DateTimeHint(),
            new GH_ColorHint(), new GH_Point3dHint(), new GH_Vector3dHint(), new GH_PlaneHint(), new GH_IntervalHint(),
            new GH_TransformHint(), new GH_LineHint(), new GH_Rectangle3dHint(),
        };

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Item Access", (s, e) => { Access = GH_ParamAccess.item; ExpireSolution(true); }, true, Access == GH_ParamAccess.item);
            Menu_AppendItem(menu, "List Access", (s, e) => { Access = GH_ParamAccess.list; ExpireSolution(true); }, true, Access == GH_ParamAccess.list);
            Menu_AppendItem(menu, "Tree Access", (s, e) => { Access = GH_ParamAccess.tree; ExpireSolution(true); }, true, Access == GH_ParamAccess.tree);
            Menu_AppendSeparator(menu);
            var hints = Menu_AppendItem(menu, "Type hint");
            Menu_AppendItem(hints.DropDown, "No Type Hint", (s, e) => { TypeHint = null; ExpireSolution(true); }, true, TypeHint == null);
            // The menu offers only these thirteen hints, unlike Grasshopper's script parameter,
            // which also lists geometry hints such as Curve, Brep and Mesh.
            foreach (var hint in Hints)
            {
                var h = hint;
                Menu_AppendItem(hints.DropDown, h.TypeName, (s, e) => { TypeHint = h; ExpireSolution(true); }, true, TypeHint?.HintID == h.HintID);
            }
        }

        /// <summary>Collects the data, then casts each item through the type hint.</summary>
        public override void CollectData()
        {
            base.CollectData();
            if (TypeHint == null) return;
            var collected = new GH_Structure<IGH_Goo>(m_data, false);
            m_data.Clear();
            for (int i = 0; i < collected.PathCount; i++)
                foreach (var item in collected.get_Branch(i))
                {
                    if (item != null && TypeHint.Cast(item, out object value)) { m_data.Append(GH_Convert.ToGoo(value), collected.Paths[i]); continue; }
                    if (item != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.TypeName} to {TypeHint.TypeName}");
                    m_data.Append(null, collected.Paths[i]);
                }
        }
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    internal static class HintCast
    {
        public static bool To(Type type, object data, out object target) => GH_Convert.TryCast(data, type, out target);
    }

    public class GH_BooleanHint_CS : IGH_TypeHint
    {
        public Guid HintID => new Guid("23b29668-b6b8-47fa-96f4-96992d756e99");
        public string TypeName => "bool";
        public bool Cast(object data, out object target) => HintCast.To(typeof(bool), data, out target);
    }

    public class GH_IntegerHint_CS : IGH_TypeHint
    {
        public Guid HintID => new Guid("36b30441-c1a9-49ea-b2b2-660df1f91830");
        public string TypeName => "int";
        public bool Cast(object data, out object target) => HintCast.To(typeof(int), data, out target);
    }

    public class GH_StringHint_CS : IGH_TypeHint
    {
        public Guid HintID => new Guid("a2a03b9e-7d0d-4a4e-a8fa-fdd333720397");
        public string TypeName => "string";
        public bool Cast(object data, out object target) => HintCast.To(typeof(string), data, out target);
    }

    public class GH_DoubleHint_CS : IGH_TypeHint
    {
        public Guid HintID => new Guid("91390e37-75cb-4d42-84f3-90cfa2f821f1");
        public string TypeName => "double";
        public bool Cast(object data, out object target) => HintCast.To(typeof(double), data, out target);
    }

    public class GH_DateTimeHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("7b0552bc-96d8-403b-99f4-24830e5ad00d");
        public string TypeName => "DateTime";
        public bool Cast(object data, out object target) => HintCast.To(typeof(DateTime), data, out target);
    }

    public class GH_ColorHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("83e72768-ad9b-41de-aa0c-1a3a2ad5754c");
        public string TypeName => "Color";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Color), data, out target);
    }

    public class GH_Point3dHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("7ce000f0-f036-4d91-8d91-585222c6695f");
        public string TypeName => "Point3d";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Point3d), data, out target);
    }

    public class GH_Vector3dHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("2e417a41-65b9-41b4-b57b-cf2f5381c457");
        public string TypeName => "Vector3d";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Vector3d), data, out target);
    }

    public class GH_PlaneHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("d5526529-ef84-4b74-832c-30d5244b6fbf");
        public string TypeName => "Plane";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Plane), data, out target);
    }

    public class GH_IntervalHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("7676795a-21e1-4d71-aa96-bb5cd4e8ba16");
        public string TypeName => "Interval";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Interval), data, out target);
    }

    public class GH_TransformHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("b9c6ca3a-decd-4f71-8607-a8af174fde3f");
        public string TypeName => "Transform";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Transform), data, out target);
    }

    public class GH_LineHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("0a1cb367-c569-45bf-b8e1-151ed063bdf5");
        public string TypeName => "Line";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Line), data, out target);
    }

    public class GH_Rectangle3dHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("4872fdf5-1378-4afd-9731-d7536c6bf5a1");
        public string TypeName => "Rectangle3d";
        public bool Cast(object data, out object target) => HintCast.To(typeof(Rectangle3d), data, out target);
    }
}
