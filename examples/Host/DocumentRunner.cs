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
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace StreetDataInsight.Host
{
    public partial class DocumentRunner
    {
        /// <summary>
        /// Created once per process on the UI thread that StartWinForms starts; every runner's
        /// documents are run through this editor's thread.
        /// </summary>
        private static GH_DocumentEditor editor;
        private static GH_ComponentServer server;

        public GH_Document Document { get; } = new GH_Document();
        public Dictionary<string, GH_Component> Components { get; } = new Dictionary<string, GH_Component>();

        /// <summary>Parameters placed on the canvas on their own (not inputs or outputs of a component).</summary>
        public Dictionary<string, IGH_Param> FloatingParams { get; } = new Dictionary<string, IGH_Param>();

        /// <summary>What each parameter was given (a value or a wire), so a save can give it again to the same position.</summary>
        private readonly Dictionary<IGH_Param, JToken> given = new Dictionary<IGH_Param, JToken>();

        /// <summary>
        /// Creates the Grasshopper window and its canvas on a UI thread of their own that runs the message loop; documents
        /// run there. WinForms must start before OpenCV's native library loads (see DESIGN.md).
        /// </summary>
        public static void StartWinForms()
        {
            // Only the first call starts the thread and preloads the native libraries, so the load
            // order below happens once per process.
            if (editor != null) return;
            // Magick's native library has to be in before WinForms brings libgdiplus and the
            // system GLib in.
            PreloadNative($"libMagick.Native-Q8-{NativeArchitecture}.dll.so");
            // Makes the caller wait until the UI thread has assigned editor, so editor is never
            // read as null after this method returns.
            var ready = new System.Threading.ManualResetEventSlim();
            var ui = new System.Threading.Thread(() =>
            {
                editor = new GH_DocumentEditor();
                // Reading Handle creates the window handles on this thread, and InvokeRequired and
                // Invoke rely on those handles.
                var handles = new[] { editor.Handle, editor.Canvas.Handle };
                ready.Set();
                // A message loop with no main form, kept running for the life of the process;
                // IsBackground lets the process exit while it still runs.
                Application.Run();
            }) { IsBackground = true, Name = "Grasshopper UI" };
            // WinForms controls need a single-threaded apartment, and this has to be set before
            // Start.
            ui.SetApartmentState(System.Threading.ApartmentState.STA);
            ui.Start();
            ready.Wait();
            // OpenCV's native library has to load after WinForms, or libgdiplus would bind to
            // OpenCV's libjpeg.
            PreloadNative("libOpenCvSharpExtern.so");
        }

        /// <summary>Loads StreetDataInsight.dll through the component server (once per process).</summary>
        public static GH_ComponentServer LoadPlugin()
        {
            if (server != null) return server;
            // The native preloads run before the plug-in's assembly is loaded.
            StartWinForms();
            var dir = Path.GetDirectoryName(typeof(DocumentRunner).Assembly.Location);
            // The plug-in is read from the folder of the host's own assembly, not from the current
            // directory.
            Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(dir, "StreetDataInsight.dll")));
            return server = Instances.ComponentServer;
        }

        /// <summary>
        /// What the host made, kept alive and never finalized: an OpenGL component's finalizer disposes its OpenTK window
        /// (closing that window's X display) on the finalizer thread, and the next GL call on a thread whose current
        /// context was that window's then crashes.
        /// </summary>
        private static readonly List<IGH_DocumentObject> made = new List<IGH_DocumentObject>();

        /// <summary>
        /// The list is never cleared, so everything passed here stays alive for the whole process;
        /// the lock covers calls from both the caller's thread and the UI thread.
        /// </summary>
        private static IGH_DocumentObject Keep(IGH_DocumentObject obj)
        {
            lock (made) made.Add(obj);
            GC.SuppressFinalize(obj);
            return obj;
        }

        /// <summary>Name, nickname and type of every object the plug-in offers (each created once, to read its names).</summary>
        private static List<Tuple<string, string, Type>> catalog;

        /// <summary>
        /// EmitObjects creates one instance of every object, and each instance is kept. ToList
        /// makes sure this happens only on the first read.
        /// </summary>
        private static IEnumerable<Tuple<string, string, Type>> Catalog =>
            catalog ?? (catalog = LoadPlugin().EmitObjects().Select(Keep).Where(o => o is GH_Component || o is IGH_Param)
                .Select(o => Tuple.Create(o.Name, o.NickName, o.GetType())).ToList());

        public static GH_Component Create(string nameOrNick) =>
            CreateObject(nameOrNick) as GH_Component ?? throw new ArgumentException($"No component named '{nameOrNick}'.");

        /// <summary>A component, or a parameter placed on the canvas on its own.</summary>
        public static IGH_DocumentObject CreateObject(string nameOrNick)
        {
            // A name or nickname shared by several objects resolves to the first one emitted.
            var entry = Catalog.FirstOrDefault(e => e.Item1 == nameOrNick || e.Item2 == nameOrNick)
                ?? throw new ArgumentException($"No component or parameter named '{nameOrNick}'.");
            // A fresh instance on every call, kept alive like the catalog's instances.
            return Keep((IGH_DocumentObject)Activator.CreateInstance(entry.Item3));
        }

        /// <summary>
        /// Components are looked up first; an id found in neither dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        private IGH_DocumentObject Object(string id) =>
            Components.TryGetValue(id, out var c) ? c : (IGH_DocumentObject)FloatingParams[id];

        /// <summary>
        /// A match on Name anywhere in the list wins over a match on NickName.
        /// </summary>
        private static IGH_Param Find(List<IGH_Param> list, string name) =>
            list.FirstOrDefault(p => p.Name == name) ?? list.FirstOrDefault(p => p.NickName == name)
            ?? throw new ArgumentException($"No parameter named '{name}'.");

        /// <summary>Runs a document and returns what the host prints. Relative file paths resolve against baseDir.</summary>
        public string Run(string json, string baseDir = null)
        {
            StartWinForms();
            // Re-enters on the UI thread and blocks until it returns, so the whole document runs
            // on that thread.
            if (editor.InvokeRequired) return (string)editor.Invoke(new Func<string>(() => Run(json, baseDir)));
            // The current directory belongs to the whole process. It is changed only for this run
            // and restored in finally, even when the run throws.
            string cwd = Directory.GetCurrentDirectory();
            if (baseDir != null) Directory.SetCurrentDirectory(baseDir);
            try { return RunDocument(json, baseDir); }
            finally { Directory.SetCurrentDirectory(cwd); }
        }

        private string RunDocument(string json, string baseDir)
        {
            var doc = JObject.Parse(json);
            var specs = (JArray)doc["components"];
            // Components that ask for the active document or canvas get this document.
            Instances.ActiveDocument = Document;
            Instances.ActiveCanvas.Document = Document;
            // Every object is created before any wiring, so a wire may name an object listed later
            // in the JSON.
            foreach (JObject spec in specs)
            {
                var obj = CreateObject((string)spec["name"]);
                // The id defaults to the name. A repeated id replaces the earlier dictionary
                // entry, but both objects stay in the document.
                string id = (string)spec["id"] ?? (string)spec["name"];
                if (obj is GH_Component c) Components[id] = c; else FloatingParams[id] = (IGH_Param)obj;
                // Objects are spaced 600 units apart vertically: the first goes at y 100, the
                // second at 700, the third at 1300.
                obj.Attributes.Pivot = new System.Drawing.PointF(100, 100 + 600 * Document.ObjectCount);
                Document.AddObject(obj, false);
            }
            foreach (JObject spec in specs)
            {
                var obj = Object((string)spec["id"] ?? (string)spec["name"]);
                if (obj is GH_Component c)
                    foreach (var input in (spec["inputs"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        SetInput(Find(c.Params.Input, input.Name), input.Value);
                else if (spec["source"] != null) SetInput((IGH_Param)obj, spec["source"]);
            }
            Document.NewSolution(true);
            WaitForScheduled();
            var sb = new StringBuilder(RhinoChanges());
            foreach (JObject spec in specs)
            {
                string id = (string)spec["id"] ?? (string)spec["name"];
                var actions = ((spec["actions"] as JArray) ?? new JArray()).Cast<JObject>().ToList();
                for (int i = 0; i < actions.Count; i++)
                {
                    // A dialog entry belongs to the action just before it and is never run on its
                    // own.
                    if (actions[i]["dialog"] != null) continue; // answered while the action before it runs
                    // Only the dialog entries that directly follow this action, stopping at the
                    // first entry that is not a dialog.
                    var dialogs = actions.Skip(i + 1).TakeWhile(a => a["dialog"] != null).ToList();
                    sb.Append(WithDialogs(dialogs, baseDir, () => RunAction(id, spec, actions[i], baseDir)));
                    // Lets UI events raised by the action run before waiting for the solutions
                    // they schedule.
                    Application.DoEvents();
                    WaitForScheduled();
                    sb.Append(RhinoChanges());
                }
                if (spec["png"] != null && (Components.ContainsKey(id) || FloatingParams.ContainsKey(id))) sb.Append(WritePng(id, Object(id), (string)spec["png"], baseDir));
            }
            // Printed after every action has run, so the output shows the final state: components
            // first, then floating parameters.
            foreach (var kv in Components) sb.Append(Print(kv.Key, kv.Value));
            foreach (var kv in FloatingParams) sb.Append(Print(kv.Key, kv.Value));
            return sb.ToString();
        }

        /// <summary>
        /// Gives scheduled solutions (and the work that schedules them) time to finish: pumps the UI thread's messages
        /// (calls handed to Rhino's UI thread) and runs scheduled solutions while any is pending or a component's
        /// worker thread is still running.
        /// </summary>
        public void WaitForScheduled(int timeoutMs = 30000)
        {
            if (editor.InvokeRequired) { editor.Invoke(new Action(() => WaitForScheduled(timeoutMs))); return; }
            // Defaults to 30 s. On timeout the method returns quietly and does not throw.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                bool ran = Document.RunScheduledSolution();
                if (!Document.HasScheduledSolution && !WorkerRunning())
                {
                    // Handles what the worker handed back before the second check below.
                    Application.DoEvents();   // what a finished worker handed back just before it ended
                    // Both conditions are checked again because that handed-back call may itself
                    // schedule a new solution.
                    if (!Document.HasScheduledSolution && !WorkerRunning()) break;
                }
                // Sleeps only when no solution ran, so solutions scheduled back to back still run
                // without a pause.
                if (!ran) System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>True while a thread that a component keeps in one of its fields is alive (its work not yet handed back).</summary>
        private bool WorkerRunning() => Components.Values.Any(c => c.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Any(f => f.FieldType == typeof(System.Threading.Thread) && (f.GetValue(c) as System.Threading.Thread)?.IsAlive == true));

        /// <summary>
        /// Records the token before it is applied, whether it is a wire or a value.
        /// </summary>
        private void SetInput(IGH_Param param, JToken value)
        {
            given[param] = value;
            // A string starting with '=' is always a wire, either "=id" for a floating parameter
            // or "=id.Output". So a text value that begins with '=' can't be given this way.
            if (value.Type == JTokenType.String && ((string)value).StartsWith("="))
            {
                // The split is limited to two parts, so an output name may itself contain dots.
                var parts = ((string)value).Substring(1).Split(new[] { '.' }, 2);
                param.AddSource(parts.Length == 1 && FloatingParams.TryGetValue(parts[0], out var floating) ? floating : Find(Components[parts[0]].Params.Output, parts[1]));
                return;
            }
            // Branch keys are parsed as Grasshopper paths such as "{0;1}"; a key that doesn't
            // parse goes to path {0}.
            if (value is JObject o && o["tree"] is JObject tree)
            {
                var branches = new List<KeyValuePair<GH_Path, List<object>>>();
                foreach (var b in tree.Properties())
                    branches.Add(new KeyValuePair<GH_Path, List<object>>(GH_Path.TryParse(b.Name, out var path) ? path : new GH_Path(0), ((JArray)b.Value).Select(ToValue).ToList()));
                param.SetPersistentValue(branches);
                return;
            }
            // A JSON array becomes one list of items; any other token becomes a single item.
            param.SetPersistentValue(value is JArray a ? a.Select(ToValue).ToList() : ToValue(value));
        }

        /// <summary>
        /// Z defaults to 0 when only two coordinates are given.
        /// </summary>
        private static Point3d ToPoint(JToken t) => new Point3d((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);

        /// <summary>A JSON value as the plain value or Rhino geometry it describes.</summary>
        public static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                // Integers arrive as doubles, so an integer input receives a double.
                case JTokenType.Integer: return (double)t;
                case JTokenType.Float: return (double)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.String: return (string)t;
                case JTokenType.Null: return null;
            }
            if (t is JObject o)
            {
                // Keys are tried in this order, so an object with both "point" and "line" reads as
                // a point.
                if (o["point"] != null) return ToPoint(o["point"]);
                if (o["vector"] != null) return new Vector3d(ToPoint(o["vector"]));
                if (o["line"] != null) return new Line(ToPoint(o["line"][0]), ToPoint(o["line"][1]));
                if (o["polyline"] != null)
                {
                    var pl = new Polyline(o["polyline"].Select(ToPoint));
                    // "closed" appends the first point unless it is already last (an exact
                    // comparison). An empty polyline is left as it is.
                    if ((bool?)o["closed"] == true && pl.Count > 0 && pl[0] != pl[pl.Count - 1]) pl.Add(pl[0]);
                    return pl.ToPolylineCurve();
                }
            }
            throw new ArgumentException($"Cannot read the value {t.ToString(Newtonsoft.Json.Formatting.None)}.");
        }

        /// <summary>Runs one action on an object of the document and returns what it reports.</summary>
        private string RunAction(string id, JObject spec, JObject action, string baseDir)
        {
            var obj = Object(id);
            // Only the first key matched in this order runs; any other keys in the same action are
            // ignored.
            if (action["menu"] != null) return ClickMenu(id, obj, (string)action["menu"], action["value"]);
            if (action["mouse"] != null) return Mouse(obj, action);
            if (action["keys"] != null) return TypeKeys((string)action["keys"]);
            if (action["png"] != null) return WritePng(id, obj, (string)action["png"], baseDir);
            if (action["wait"] != null) return Wait((int)action["wait"]);
            if (action["save"] != null) return Save(id, spec);
            if (action["remove"] != null) return Remove(id);
            if (action["webmessage"] != null) return PostWebMessage((string)action["webmessage"]);
            // Only for components, because the cast fails on a floating parameter.
            if (action["inputs"] is JObject inputs) return SetInputs(id, (GH_Component)obj, inputs);
            throw new NotSupportedException($"Action {action.ToString(Newtonsoft.Json.Formatting.None)} is not supported.");
        }

        /// <summary>The user sets inputs after an earlier action (e.g. a menu that added them), then the component solves.</summary>
        private string SetInputs(string id, GH_Component c, JObject inputs)
        {
            foreach (var input in inputs.Properties())
            {
                var p = Find(c.Params.Input, input.Name);
                // Existing wires are removed first, so the new value or wire replaces them instead
                // of being added.
                p.RemoveAllSources();
                SetInput(p, input.Value);
            }
            // Expires this component and asks for a new solution, which WaitForScheduled then lets
            // finish.
            c.ExpireSolution(true);
            return $"{id}> inputs {string.Join(", ", inputs.Properties().Select(i => i.Name))}\n";
        }

        /// <summary>Every item of an output (or of a floating parameter, with output null), as text.</summary>
        public List<string> Output(string id, string output) =>
            (output == null ? FloatingParams[id] : Find(Components[id].Params.Output, output)).VolatileData.AllData(false).Cast<object>().Select(x => x?.ToString() ?? "<null>").ToList();

        /// <summary>The runtime messages of a component at one level.</summary>
        public IList<string> Messages(string id, GH_RuntimeMessageLevel level) => Components[id].RuntimeMessages(level);

        public string Print(string id, IGH_Param p)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== {id}: {p.Name}");
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in p.RuntimeMessages(level)) sb.AppendLine($"  {level}: {m}");
            var tree = p.VolatileData;
            sb.AppendLine($"  {p.NickName}: {tree.DataCount} item(s)");
            for (int i = 0; i < tree.PathCount; i++)
            {
                sb.AppendLine($"    {tree.Paths[i]}");
                foreach (var item in tree.get_Branch(i)) sb.AppendLine($"      {item?.ToString() ?? "<null>"}");
            }
            return sb.ToString();
        }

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
            // Fresh args on every call, so counts from one call never mix with another's.
            var args = new PreviewArgs();
            // A drawing exception becomes part of the printed text and does not stop the run.
            try { c.DrawViewportWires(args); c.DrawViewportMeshes(args); }
            catch (Exception ex) { return "failed: " + ex.Message; }
            // Returning null means Print writes no preview line at all.
            if (args.Display.Drawn.Count == 0) return null;
            // Equal entries are counted together, listed in the order they first appear.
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

        /// <summary>
        /// Any architecture other than Arm64 is treated as x64.
        /// </summary>
        private static string NativeArchitecture =>
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

        /// <summary>
        /// Mono loads native libraries into the global symbol scope, so a library that carries its own copy of a common
        /// library binds to whichever copy came first: Magick.NET's native (own GLib, cairo, freetype) aborts once libgdiplus
        /// has brought the system GLib in, and OpenCvSharpExtern (own libjpeg) crashes writing a JPEG through the system
        /// libjpeg that libgdiplus loaded. Loaded beforehand with RTLD_DEEPBIND, each keeps to its own copies. Magick goes
        /// before WinForms; OpenCV after it, or libgdiplus would in turn bind to OpenCV's libjpeg.
        /// </summary>
        private static void PreloadNative(string fileName)
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(DocumentRunner).Assembly.Location), fileName);
            // A missing file is skipped without error. The handle is discarded, so the library
            // stays loaded for the process. The flags combine to 9.
            if (File.Exists(path)) dlopen(path, 1 /* RTLD_LAZY */ | 8 /* RTLD_DEEPBIND */);
        }

        [System.Runtime.InteropServices.DllImport("libdl.so.2")] private static extern IntPtr dlopen(string fileName, int flags);
    }
}
