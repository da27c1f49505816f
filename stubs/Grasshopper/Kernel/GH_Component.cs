// Stand-in for Grasshopper's document objects and components (GH_DocumentObject, GH_ActiveObject, GH_Component),
// written from StreetDataInsight's callers: descriptions, runtime messages, expiry, menus, archiving and the solve
// that runs SolveInstance once per iteration of its inputs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { hidden = 0, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536 }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

    public class GH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subcategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subcategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        void RecordUndoEvent(string undoName);
    }

    public abstract partial class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        private IGH_Attributes attributes;

        protected GH_DocumentObject(GH_InstanceDescription tag) : this(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory) { }
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => iconOverride ?? Icon;

        /// <summary>The document the object was added to.</summary>
        public GH_Document Document { get; internal set; }

        public IGH_Attributes Attributes
        {
            get { if (attributes == null) CreateAttributes(); return attributes; }
            set => attributes = value;
        }

        public IGH_Attributes m_attributes { get => attributes; set => attributes = value; }

        public virtual void CreateAttributes() => attributes = new GH_ObjectAttributes(this);

        public virtual GH_Document OnPingDocument() => Document;

        public virtual void ExpireSolution(bool recompute) => Document?.Expire(this, recompute);

        /// <summary>
        /// Does nothing in this stub; in Grasshopper it expires the object's cached preview and,
        /// when redraw is true, redraws the Rhino viewports.
        /// </summary>
        public virtual void ExpirePreview(bool redraw) { }

        /// <summary>Grasshopper's undo record; the host keeps no undo history.</summary>
        public void RecordUndoEvent(string undoName) { }

        /// <summary>
        /// Adds only the object's additional items in this stub; Grasshopper first adds its
        /// standard items, such as the name box and the preview and enable toggles, around the call
        /// to AppendAdditionalMenuItems.
        /// </summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalMenuItems(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// Writes and reads nothing in this stub and always reports success, unlike Grasshopper,
        /// whose base Write stores the object's instance guid, name, nickname and attributes and
        /// whose Read restores them.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, null, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked) => Menu_AppendItem(menu, text, click, null, enabled, @checked);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon) => Menu_AppendItem(menu, text, click, icon, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text, icon) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu?.Items.Add(separator);
            return separator;
        }

        public override string ToString() => $"{Name} ({NickName})";

        /// <summary>Called when the document's context changes (opened, closed...).</summary>
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        private Bitmap iconOverride;

        /// <summary>Shows another icon in place of the object's own until reset with null.</summary>
        public void SetIconOverride(Bitmap icon) => iconOverride = icon;

        /// <summary>Asks the canvas to redraw the object; the host draws the canvas only when asked for a PNG.</summary>
        public void OnDisplayExpired(bool redraw) { }
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_SolutionPhase Phase { get; set; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        bool Locked { get; set; }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_SolutionPhase Phase { get; set; }
        public bool Locked { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (messages) return messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : messages.Max(m => m.Key); }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (messages) return messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (messages)
                if (!messages.Any(m => m.Key == level && m.Value == text)) messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public virtual void ClearRuntimeMessages() { lock (messages) messages.Clear(); }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_Component : IGH_ActiveObject, IGH_PreviewObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public int RunCount { get; private set; }
        /// <summary>
        /// Fixed to false and an empty box in this stub; in Grasshopper a component's preview
        /// capability and clipping box come from its output parameters.
        /// </summary>
        public virtual bool IsPreviewCapable => false;
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        /// <summary>
        /// Both draw nothing in this stub, unlike Grasshopper, where a component draws the preview
        /// geometry of its output parameters.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            base.AddRuntimeMessage(level, text);
            if (level == GH_RuntimeMessageLevel.Error) Phase = GH_SolutionPhase.Failed;
        }

        /// <summary>Collects the inputs and runs SolveInstance once per iteration (Grasshopper's longest-list matching).</summary>
        public void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Input) { p.CollectData(); foreach (var lvl in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error }) foreach (var m in p.RuntimeMessages(lvl)) AddRuntimeMessage(lvl, m); }
            foreach (var p in Params.Output) { p.ClearData(); p.ClearRuntimeMessages(); }
            Phase = GH_SolutionPhase.Computing;
            foreach (var p in Params.Input)
            {
                if (p.Optional || p.VolatileDataCount > 0) continue;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                Phase = GH_SolutionPhase.Computed;
                return;
            }
            var access = new GH_DataAccess(this);
            BeforeSolveInstance();
            while (access.NextIteration())
            {
                try { SolveInstance(access); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + (ex.InnerException ?? ex).Message); }
                RunCount++;
            }
            AfterSolveInstance();
            foreach (var p in Params.Output) foreach (var m in p.RuntimeMessages(GH_RuntimeMessageLevel.Error)) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, m);
            if (Phase != GH_SolutionPhase.Failed) Phase = GH_SolutionPhase.Computed;
        }
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
        Rhino.Display.RhinoViewport Viewport { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        int DefaultCurveThickness { get; }
    }

    public enum GH_LibraryLicense { unset, opensource, free, trial, commercial, developer }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => AssemblyVersion;
        public virtual string AssemblyVersion => null;
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;
    }
}
