// Stand-in for Grasshopper's parameters (IGH_Param, GH_Param<T>, Param_* and the component param managers), written
// from StreetDataInsight's callers. A parameter holds the data it collected from its wires or its persistent value.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ParamKind { input, output, floating }
    public enum GH_DataMapping { None, Flatten, Graft }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool MutableNickName { get; set; }
        GH_ParamKind Kind { get; }
        /// <summary>The component the parameter belongs to (null for a floating parameter).</summary>
        IGH_DocumentObject Owner { get; set; }
        GH_DataMapping DataMapping { get; set; }
        Type Type { get; }
        string TypeName { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void ClearData();
        void CollectData();
        void AddVolatileData(GH_Path path, int index, object data);
        void SetPersistentValue(object value);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        internal GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> sources = new List<IGH_Param>();
        private readonly List<IGH_Param> recipients = new List<IGH_Param>();

        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool MutableNickName { get; set; } = true;
        public GH_ParamKind Kind => Owner is GH_Component c ? (c.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output) : GH_ParamKind.floating;
        public IGH_DocumentObject Owner { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).Name.Replace("GH_", "").Replace("IGoo", "Generic Data");
        public IList<IGH_Param> Sources => sources;
        public IList<IGH_Param> Recipients => recipients;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        /// <summary>
        /// Wiring a source here only updates the two lists and raises no ParameterSourcesChanged,
        /// unlike Grasshopper, where a change of sources is reported through the owner's param
        /// server.
        /// </summary>
        public void AddSource(IGH_Param source)
        {
            if (sources.Contains(source)) return;
            sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            sources.Remove(source);
            source.Recipients.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in sources.ToList()) RemoveSource(s);
        }

        public virtual void ClearData() => m_data.Clear();

        /// <summary>Casts any value to this parameter's goo, or reports the failure and gives null.</summary>
        protected internal T Convert(object value)
        {
            if (value == null) return null;
            if (value is T t) return t;
            if (GH_Convert.TryCast(value, typeof(T), out object result)) return (T)result;
            string from = value is IGH_Goo g ? g.TypeName : value.GetType().Name;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {from} to {TypeName}");
            return null;
        }

        public void AddVolatileData(GH_Path path, int index, object data) => m_data.Insert(Convert(data), path, index);

        public virtual void SetPersistentValue(object value) => throw new InvalidOperationException($"{Name} keeps no value of its own.");

        /// <summary>Gathers the data of the wired sources (or the persistent value), applying the data mapping.</summary>
        public virtual void CollectData()
        {
            m_data.Clear();
            ClearRuntimeMessages();
            if (sources.Count > 0)
            {
                foreach (var source in sources)
                {
                    var tree = source.VolatileData;
                    for (int i = 0; i < tree.PathCount; i++)
                        m_data.AppendRange(tree.get_Branch(i).Cast<object>().Select(Convert), tree.Paths[i]);
                }
            }
            else CollectPersistentData();
            if (DataMapping == GH_DataMapping.Flatten)
            {
                var all = m_data.AllData(false).ToList();
                m_data.Clear();
                m_data.AppendRange(all, new GH_Path(0));
            }
            else if (DataMapping == GH_DataMapping.Graft)
            {
                var old = new GH_Structure<T>(m_data, true);
                m_data.Clear();
                for (int i = 0; i < old.PathCount; i++)
                    for (int j = 0; j < old.get_Branch(i).Count; j++) m_data.Append(old.get_Branch(i)[j], old.Paths[i].AppendElement(j));
            }
        }

        protected virtual void CollectPersistentData() { }
    }

    /// <summary>A parameter that can keep values of its own (the defaults given when it is registered).</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values)
            {
                var goo = Convert(v);
                if (goo != null || v == null) PersistentData.Append(goo, new GH_Path(0));   // a value that can't be cast is not kept
            }
        }

        public override void SetPersistentValue(object value)
        {
            if (value is IEnumerable<KeyValuePair<GH_Path, List<object>>> tree)
            {
                PersistentData.Clear();
                foreach (var branch in tree) PersistentData.AppendRange(branch.Value.Select(Convert), branch.Key);
            }
            else if (value is System.Collections.IEnumerable list && !(value is string)) SetPersistentData(list.Cast<object>().ToArray());
            else SetPersistentData(value);
        }

        protected override void CollectPersistentData()
        {
            for (int i = 0; i < PersistentData.PathCount; i++)
                m_data.AppendRange(PersistentData.get_Branch(i).Select(x => x == null ? null : (T)x.Duplicate()), PersistentData.Paths[i]);
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base(new GH_InstanceDescription("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0");
        public override string TypeName => "Generic Data";
    }

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base(new GH_InstanceDescription("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base(new GH_InstanceDescription("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public class Param_FilePath : GH_PersistentParam<GH_String>
    {
        public Param_FilePath() : base(new GH_InstanceDescription("File Path", "File", "Contains a collection of file paths", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("06953bda-1d37-4d58-9b38-4b3c74e54c8f");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base(new GH_InstanceDescription("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("fbac3e32-f100-4292-8692-77240a42fd1a");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base(new GH_InstanceDescription("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base(new GH_InstanceDescription("Plane", "Pln", "Contains a collection of three-dimensional planes", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }

    public class Param_Line : GH_PersistentParam<GH_Line>
    {
        public Param_Line() : base(new GH_InstanceDescription("Line", "Ln", "Contains a collection of line segments", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("8529dbdf-9b6f-42e9-8e1f-c7a2bde56a70");
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base(new GH_InstanceDescription("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }

    public class Param_Rectangle : GH_PersistentParam<GH_Rectangle>
    {
        public Param_Rectangle() : base(new GH_InstanceDescription("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("abf9c670-5462-4cd8-acb3-f1ab0256dbf3");
    }

    public class Param_Transform : GH_PersistentParam<GH_Transform>
    {
        public Param_Transform() : base(new GH_InstanceDescription("Transform", "X", "Contains a collection of transformations", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("ca2a6b05-3a5a-4b0e-a9c7-5ac1a8ac3e9d");
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base(new GH_InstanceDescription("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("1e936df3-0eea-4246-8549-514cb8862b7a");
    }

    public class Param_Brep : GH_PersistentParam<GH_Brep>
    {
        public Param_Brep() : base(new GH_InstanceDescription("Brep", "Brep", "Contains a collection of Breps", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("919e146f-30ae-4aae-be34-4d72f555e7da");
    }

    public class Param_Surface : GH_PersistentParam<GH_Surface>
    {
        public Param_Surface() : base(new GH_InstanceDescription("Surface", "Srf", "Contains a collection of generic surfaces", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("deaf8653-5528-4286-807c-3de8b8dad781");
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base(new GH_InstanceDescription("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
        public override string TypeName => "Geometry";
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base(new GH_InstanceDescription("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("203a91c3-287a-43b6-a9c5-ebb96240a650");
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base(new GH_InstanceDescription("Domain", "Dom", "Contains a collection of one-dimensional domains", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("15b7afe5-d0d0-43e1-b894-34fcfe3be384");
    }

    public class Param_Time : GH_PersistentParam<GH_Time>
    {
        public Param_Time() : base(new GH_InstanceDescription("Time", "Time", "Contains a collection of times", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new Guid("81dfff08-0c83-4f1b-a358-14791d642d9e");
    }
}

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        /// <summary>Registers a component's inputs or outputs (Grasshopper's pManager).</summary>
        public abstract partial class GH_ParamManager
        {
            private readonly GH_Component owner;
            private readonly bool input;

            protected GH_ParamManager(GH_Component owner, bool input) { this.owner = owner; this.input = input; }

            private List<IGH_Param> List => input ? owner.Params.Input : owner.Params.Output;
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                if (input) owner.Params.RegisterInputParam(parameter); else owner.Params.RegisterOutputParam(parameter);
                return List.Count - 1;
            }

            public void AddParameter(IGH_Param parameter) { if (input) owner.Params.RegisterInputParam(parameter); else owner.Params.RegisterOutputParam(parameter); }

            private int Add<P>(string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where P : IGH_Param, new()
            {
                var p = new P();
                int index = AddParameter(p, name, nickname, description, access);
                if (input && defaults != null && defaults.Length > 0) p.SetPersistentValue(defaults.Length == 1 ? defaults[0] : defaults);
                return index;
            }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add<Param_Number>(name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add<Param_Integer>(name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Boolean>(name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add<Param_Boolean>(name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_String>(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add<Param_String>(name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add<Param_Point>(name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Vector>(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add<Param_Vector>(name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Plane>(name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add<Param_Plane>(name, nickname, description, access, new object[] { @default });
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access, null);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Rectangle>(name, nickname, description, access, null);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Transform>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Colour>(name, nickname, description, access, null);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Surface>(name, nickname, description, access, null);

            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Interval>(name, nickname, description, access, null);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, true) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
        }
    }

    /// <summary>A component's inputs and outputs.</summary>
    public class GH_ComponentParamServer
    {
        private readonly GH_Component owner;

        internal GH_ComponentParamServer(GH_Component owner) { this.owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index)
        {
            Input.Insert(index, param);
            param.Owner = owner;
            return true;
        }

        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            Output.Insert(index, param);
            param.Owner = owner;
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param) { param.RemoveAllSources(); return Input.Remove(param); }
        /// <summary>
        /// isolate is ignored here and in the output overload: the wires are always cut, unlike
        /// Grasshopper, which removes a parameter's connections only when isolate is true.
        /// </summary>
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => UnregisterInputParameter(param);
        public bool UnregisterOutputParameter(IGH_Param param)
        {
            foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            return Output.Remove(param);
        }
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => UnregisterOutputParameter(param);

        public event EventHandler<GH_ParamServerEventArgs> ParameterChanged;

        public void OnParametersChanged()
        {
            owner.m_attributes?.ExpireLayout();
            ParameterChanged?.Invoke(this, new GH_ParamServerEventArgs(owner));
        }

        /// <summary>Raised when the wires into a parameter change.</summary>
        public event EventHandler<GH_ParamServerEventArgs> ParameterSourcesChanged;
    }

    public class GH_ParamServerEventArgs : EventArgs
    {
        public GH_ParamServerEventArgs(GH_Component owner) { Owner = owner; }
        public GH_Component Owner { get; }
        public IGH_Param Parameter { get; internal set; }
    }
}
