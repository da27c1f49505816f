// Builds a Grasshopper document from a JSON description (components, inputs, wires, actions), solves it and prints,
// per component, its runtime messages, each output's branches and items, and a preview summary. The tests use it too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace StreetDataInsight.Host
{
    public class DocumentRunner
    {
        private static Form winforms;
        private static GH_ComponentServer server;

        public GH_Document Document { get; } = new GH_Document();
        public Dictionary<string, GH_Component> Components { get; } = new Dictionary<string, GH_Component>();

        /// <summary>WinForms must start before OpenCV's native library loads (see DESIGN.md).</summary>
        public static void StartWinForms()
        {
            if (winforms != null) return;
            winforms = new Form { ShowInTaskbar = false };
            winforms.CreateControl();
        }

        /// <summary>Loads StreetDataInsight.dll through the component server (once per process).</summary>
        public static GH_ComponentServer LoadPlugin()
        {
            if (server != null) return server;
            StartWinForms();
            var dir = Path.GetDirectoryName(typeof(DocumentRunner).Assembly.Location);
            Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(dir, "StreetDataInsight.dll")));
            return server = Instances.ComponentServer;
        }

        /// <summary>
        /// What the host made, kept alive and never finalized: an OpenGL component's finalizer disposes its OpenTK window
        /// (closing that window's X display) on the finalizer thread, and the next GL call on a thread whose current
        /// context was that window's then crashes.
        /// </summary>
        private static readonly List<IGH_DocumentObject> made = new List<IGH_DocumentObject>();

        private static IGH_DocumentObject Keep(IGH_DocumentObject obj)
        {
            lock (made) made.Add(obj);
            GC.SuppressFinalize(obj);
            return obj;
        }

        public static GH_Component Create(string nameOrNick) =>
            LoadPlugin().EmitObjects().Select(Keep).OfType<GH_Component>().FirstOrDefault(c => c.Name == nameOrNick || c.NickName == nameOrNick)
            ?? throw new ArgumentException($"No component named '{nameOrNick}'.");

        private static IGH_Param Find(List<IGH_Param> list, string name) =>
            list.FirstOrDefault(p => p.Name == name) ?? list.FirstOrDefault(p => p.NickName == name)
            ?? throw new ArgumentException($"No parameter named '{name}'.");

        /// <summary>Runs a document and returns what the host prints. Relative file paths resolve against baseDir.</summary>
        public string Run(string json, string baseDir = null)
        {
            var doc = JObject.Parse(json);
            var specs = (JArray)doc["components"];
            Instances.ActiveDocument = Document;
            foreach (JObject spec in specs)
            {
                var c = Create((string)spec["name"]);
                Components[(string)spec["id"] ?? c.NickName] = c;
                Document.AddObject(c, false);
            }
            foreach (JObject spec in specs)
            {
                var c = Components[(string)spec["id"] ?? (string)spec["name"]];
                foreach (var input in (spec["inputs"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    SetInput(Find(c.Params.Input, input.Name), input.Value);
            }
            Document.NewSolution(true);
            WaitForScheduled();
            var sb = new StringBuilder();
            foreach (JObject spec in specs)
            {
                string id = (string)spec["id"] ?? (string)spec["name"];
                foreach (JObject action in (spec["actions"] as JArray) ?? new JArray())
                    sb.Append(RunAction(Components[id], action, baseDir));
            }
            foreach (var kv in Components) sb.Append(Print(kv.Key, kv.Value));
            return sb.ToString();
        }

        /// <summary>Gives scheduled solutions (and the work that schedules them) time to finish.</summary>
        public void WaitForScheduled(int timeoutMs = 30000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (Document.HasScheduledSolution && DateTime.Now < until)
            {
                Application.DoEvents();
                if (!Document.RunScheduledSolution()) System.Threading.Thread.Sleep(20);
            }
        }

        private void SetInput(IGH_Param param, JToken value)
        {
            if (value.Type == JTokenType.String && ((string)value).StartsWith("="))
            {
                var parts = ((string)value).Substring(1).Split(new[] { '.' }, 2);
                param.AddSource(Find(Components[parts[0]].Params.Output, parts[1]));
                return;
            }
            if (value is JObject o && o["tree"] is JObject tree)
            {
                var branches = new List<KeyValuePair<GH_Path, List<object>>>();
                foreach (var b in tree.Properties())
                    branches.Add(new KeyValuePair<GH_Path, List<object>>(GH_Path.TryParse(b.Name, out var path) ? path : new GH_Path(0), ((JArray)b.Value).Select(ToValue).ToList()));
                param.SetPersistentValue(branches);
                return;
            }
            param.SetPersistentValue(value is JArray a ? a.Select(ToValue).ToList() : ToValue(value));
        }

        private static Point3d ToPoint(JToken t) => new Point3d((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);

        /// <summary>A JSON value as the plain value or Rhino geometry it describes.</summary>
        public static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Integer: return (double)t;
                case JTokenType.Float: return (double)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.String: return (string)t;
                case JTokenType.Null: return null;
            }
            if (t is JObject o)
            {
                if (o["point"] != null) return ToPoint(o["point"]);
                if (o["vector"] != null) return new Vector3d(ToPoint(o["vector"]));
                if (o["line"] != null) return new Line(ToPoint(o["line"][0]), ToPoint(o["line"][1]));
                if (o["polyline"] != null)
                {
                    var pl = new Polyline(o["polyline"].Select(ToPoint));
                    if ((bool?)o["closed"] == true && pl.Count > 0 && pl[0] != pl[pl.Count - 1]) pl.Add(pl[0]);
                    return pl.ToPolylineCurve();
                }
            }
            throw new ArgumentException($"Cannot read the value {t.ToString(Newtonsoft.Json.Formatting.None)}.");
        }

        private string RunAction(GH_Component c, JObject action, string baseDir)
        {
            if (action["menu"] != null)
            {
                var menu = new ContextMenuStrip();
                c.AppendMenuItems(menu);
                var item = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == (string)action["menu"])
                    ?? throw new ArgumentException($"No menu item '{action["menu"]}' on {c.Name}.");
                item.PerformClick();
                WaitForScheduled();
                return "";
            }
            throw new NotSupportedException($"Action {action.ToString(Newtonsoft.Json.Formatting.None)} is not supported.");
        }

        /// <summary>Every item of an output, as text.</summary>
        public List<string> Output(string id, string output) =>
            Find(Components[id].Params.Output, output).VolatileData.AllData(false).Cast<object>().Select(x => x?.ToString() ?? "<null>").ToList();

        /// <summary>The runtime messages of a component at one level.</summary>
        public IList<string> Messages(string id, GH_RuntimeMessageLevel level) => Components[id].RuntimeMessages(level);

        public string Print(string id, GH_Component c)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== {id}: {c.Name}" + (string.IsNullOrEmpty(c.Message) ? "" : $" [{c.Message}]"));
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in c.RuntimeMessages(level)) sb.AppendLine($"  {level}: {m}");
            foreach (var p in c.Params.Output)
            {
                var tree = p.VolatileData;
                sb.AppendLine($"  {p.Name} ({p.NickName}): {tree.DataCount} item(s)");
                for (int i = 0; i < tree.PathCount; i++)
                {
                    sb.AppendLine($"    {tree.Paths[i]}");
                    foreach (var item in tree.get_Branch(i)) sb.AppendLine($"      {item?.ToString() ?? "<null>"}");
                }
            }
            string preview = PreviewSummary(c);
            if (preview != null) sb.AppendLine($"  preview: {preview}");
            return sb.ToString();
        }

        /// <summary>What the component draws in the viewport, counted per kind, or null if it draws nothing.</summary>
        public static string PreviewSummary(GH_Component c)
        {
            if (!c.IsPreviewCapable) return null;
            var args = new PreviewArgs();
            try { c.DrawViewportWires(args); c.DrawViewportMeshes(args); }
            catch (Exception ex) { return "failed: " + ex.Message; }
            if (args.Display.Drawn.Count == 0) return null;
            return string.Join(", ", args.Display.Drawn.GroupBy(d => d).Select(g => $"{g.Key} x{g.Count()}"));
        }

        private class PreviewArgs : IGH_PreviewArgs
        {
            public Rhino.Display.DisplayPipeline Display { get; } = new Rhino.Display.DisplayPipeline();
            public Rhino.Display.RhinoViewport Viewport => Display.Viewport;
            public System.Drawing.Color WireColour => System.Drawing.Color.FromArgb(150, 0, 0);
            public System.Drawing.Color WireColour_Selected => System.Drawing.Color.FromArgb(0, 150, 0);
            public int DefaultCurveThickness => 1;
        }
    }
}
