// The document runner's canvas actions: what a user does on Grasshopper's canvas, done through the canvas control:
// context-menu clicks, mouse events on an object's box, typing, modal dialogs answered by button text, PNGs of what the
// canvas draws, saving (write, read into a new instance), removing, and waiting while timers run.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight.Host
{
    public partial class DocumentRunner
    {
        /// <summary>The margin around an object in its PNG: mouse point (x, y) from the object's top-left is PNG pixel (x + 16, y + 16).</summary>
        public const int PngMargin = 16;

        private MouseButtons heldButton = MouseButtons.None;
        private System.Drawing.Color viewportBackground = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;

        private static void Raise(Control control, string method, EventArgs e) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });

        /// <summary>Reports a change of the Rhino stand-in's viewport background since the last report.</summary>
        private string RhinoChanges()
        {
            var now = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
            if (now == viewportBackground) return "";
            viewportBackground = now;
            return $"rhino: viewport background {now.R},{now.G},{now.B}\n";
        }

        /// <summary>Finds a menu item by its text (or a path "Item > Sub item"), searching submenus too.</summary>
        private static ToolStripItem FindItem(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem item in items)
            {
                string label = (item as ToolStripControlHost)?.Control.Text ?? item.Text;
                if ((label ?? "").Trim() == text) return item;
                if (item is ToolStripDropDownItem d && FindItem(d.DropDownItems, text) is ToolStripItem found) return found;
            }
            return null;
        }

        /// <summary>Builds the object's context menu and clicks an item, or sets the control the item hosts (or the one after its label).</summary>
        private string ClickMenu(string id, IGH_DocumentObject obj, string path, JToken value)
        {
            using (var menu = new ContextMenuStrip())
            {
                obj.AppendMenuItems(menu);
                var items = menu.Items;
                ToolStripItem item = null;
                foreach (var part in path.Split('>').Select(p => p.Trim()))
                {
                    item = FindItem(items, part) ?? throw new ArgumentException($"No menu item '{part}' on {id}.");
                    items = (item as ToolStripDropDownItem)?.DropDownItems;
                }
                if (value == null)
                {
                    if (item is ToolStripControlHost h && h.Control is CheckBox box) box.Checked = !box.Checked;
                    else item.PerformClick();
                    return $"{id}> menu '{path}'\n";
                }
                var host = item as ToolStripControlHost;
                if (host == null && item is ToolStripLabel)
                {
                    var siblings = item.Owner.Items;
                    host = siblings[siblings.IndexOf(item) + 1] as ToolStripControlHost;
                }
                switch (host?.Control)
                {
                    case TextBox t: t.Text = (string)value; break;
                    case NumericUpDown n: n.Value = (decimal)value; break;
                    case CheckBox c: c.Checked = (bool)value; break;
                    default: throw new ArgumentException($"Menu item '{path}' on {id} holds no control to set.");
                }
                return $"{id}> menu '{path}' = {value}\n";
            }
        }

        /// <summary>A mouse event at (x, y) from the object's top-left, sent to the canvas control.</summary>
        private string Mouse(IGH_DocumentObject obj, JObject action)
        {
            var canvas = Instances.ActiveCanvas;
            obj.Attributes.PerformLayout();
            var box = obj.Attributes.Bounds;
            var at = Point.Round(canvas.Viewport.ProjectPoint(new PointF(box.X + (float)action["x"], box.Y + (float)action["y"])));
            string kind = (string)action["mouse"];
            var button = action["button"] != null ? (MouseButtons)Enum.Parse(typeof(MouseButtons), (string)action["button"], true)
                : kind == "move" ? heldButton : MouseButtons.Left;
            switch (kind)
            {
                case "down": heldButton = button; Raise(canvas, "OnMouseDown", new MouseEventArgs(button, 1, at.X, at.Y, 0)); break;
                case "move": Raise(canvas, "OnMouseMove", new MouseEventArgs(button, 0, at.X, at.Y, 0)); break;
                case "up": heldButton = MouseButtons.None; Raise(canvas, "OnMouseUp", new MouseEventArgs(button, 1, at.X, at.Y, 0)); break;
                case "double": Raise(canvas, "OnMouseDoubleClick", new MouseEventArgs(button, 2, at.X, at.Y, 0)); break;
                default: throw new ArgumentException($"Unknown mouse event '{kind}'.");
            }
            return "";
        }

        /// <summary>Types into the text box open on the canvas (the focused one, else the newest); "\n" presses Enter.</summary>
        private static string TypeKeys(string keys)
        {
            var boxes = Instances.ActiveCanvas.Controls.OfType<TextBox>().ToList();
            var box = boxes.FirstOrDefault(b => b.Focused) ?? boxes.LastOrDefault() ?? throw new InvalidOperationException("No text box is open on the canvas.");
            foreach (char ch in keys)
            {
                if (ch == '\n') Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                else box.SelectedText = ch.ToString();
            }
            return "";
        }

        private string Wait(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Document.RunScheduledSolution();
                System.Threading.Thread.Sleep(10);
            }
            return "";
        }

        /// <summary>Writes the object (and the floating objects wired from it) as the canvas draws it.</summary>
        private string WritePng(string id, IGH_DocumentObject obj, string file, string baseDir)
        {
            var canvas = Instances.ActiveCanvas;
            foreach (var o in Document.Objects) o.Attributes.PerformLayout();
            var region = obj.Attributes.Bounds;
            var outputs = obj is GH_Component c ? c.Params.Output : new List<IGH_Param> { (IGH_Param)obj };
            foreach (var r in outputs.SelectMany(p => p.Recipients).Where(r => r.Owner == null && Document.Objects.Contains(r)))
                region = RectangleF.Union(region, r.Attributes.Bounds);
            region.Inflate(PngMargin, PngMargin);
            var size = Size.Ceiling(region.Size);
            canvas.Viewport.Zoom = 1;
            canvas.Viewport.Tx = -region.X;
            canvas.Viewport.Ty = -region.Y;
            Instances.DocumentEditor.ClientSize = size;
            Instances.DocumentEditor.PerformLayout();
            string path = Path.Combine(baseDir ?? Directory.GetCurrentDirectory(), file);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var bmp = new Bitmap(size.Width, size.Height))
            {
                canvas.DrawToBitmap(bmp, new Rectangle(Point.Empty, size));
                bmp.Save(path, ImageFormat.Png);
            }
            return $"{id}> png {file} ({size.Width}x{size.Height})\n";
        }

        /// <summary>A control drawn with its children (Mono's DrawToBitmap draws the control alone).</summary>
        private static Bitmap Snapshot(Control control)
        {
            var size = control is Form f ? f.ClientSize : control.Size;
            var bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            control.DrawToBitmap(bmp, new Rectangle(Point.Empty, size));
            using (var g = Graphics.FromImage(bmp))
                foreach (var child in control.Controls.Cast<Control>().Reverse().Where(ch => ch.Visible))
                    using (var image = Snapshot(child)) g.DrawImage(image, child.Left, child.Top);
            return bmp;
        }

        /// <summary>Runs an action while modal dialogs it opens are answered in turn: PNG written, named fields set, button clicked.</summary>
        private string WithDialogs(List<JObject> dialogs, string baseDir, Func<string> action)
        {
            var pending = new Queue<JObject>(dialogs);
            var report = new System.Text.StringBuilder();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                if (dialog == null) return;
                if (pending.Count == 0)
                {
                    report.Append($"dialog '{dialog.Text}' was not expected: closed\n");
                    dialog.DialogResult = DialogResult.Cancel;
                    return;
                }
                var spec = pending.Dequeue();
                if (spec["png"] != null)
                {
                    string path = Path.Combine(baseDir ?? Directory.GetCurrentDirectory(), (string)spec["png"]);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    using (var bmp = Snapshot(dialog)) bmp.Save(path, ImageFormat.Png);
                }
                foreach (var field in (spec["fields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    dialog.Controls.Find(field.Name, true).First().Text = (string)field.Value;
                string buttonText = (string)spec["dialog"];
                var button = All(dialog).OfType<Button>().FirstOrDefault(b => b.Text == buttonText);
                report.Append($"dialog '{dialog.Text}' answered {buttonText}" + (spec["png"] != null ? $", png {spec["png"]}" : "") + "\n");
                if (button != null) button.PerformClick();
                else { report.Append($"  no button '{buttonText}': closed\n"); dialog.DialogResult = DialogResult.Cancel; }
            };
            timer.Start();
            try { report.Insert(0, action()); }
            finally { timer.Stop(); timer.Dispose(); }
            foreach (var spec in pending) report.Append($"dialog {spec["dialog"]} expected, none opened\n");
            return report.ToString();
        }

        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(ch => new[] { ch }.Concat(All(ch)));

        /// <summary>Saves the object (Write to a GH_IO chunk, as XML), reads it into a new instance that takes its place, and solves.</summary>
        private string Save(string id, JObject spec)
        {
            var old = Object(id);
            var chunk = new GH_LooseChunk("Object");
            old.Write(chunk);
            string xml = chunk.Serialize_Xml();

            var copy = Keep((IGH_DocumentObject)Activator.CreateInstance(old.GetType()));
            copy.CreateAttributes();
            copy.Attributes.Pivot = old.Attributes.Pivot;
            var archive = new GH_LooseChunk("Object");
            archive.Deserialize_Xml(xml);
            copy.Read(archive);

            if (copy is GH_Component c)
            {
                var before = (GH_Component)old;
                Components[id] = c;
                for (int k = 0; k < before.Params.Input.Count && k < c.Params.Input.Count; k++)   // by position: a menu may have renamed them
                    if (given.TryGetValue(before.Params.Input[k], out var value)) SetInput(c.Params.Input[k], value);
                for (int k = 0; k < before.Params.Output.Count && k < c.Params.Output.Count; k++)
                    foreach (var r in before.Params.Output[k].Recipients.ToList())
                    {
                        r.RemoveSource(before.Params.Output[k]);
                        r.AddSource(c.Params.Output[k]);
                    }
            }
            else
            {
                FloatingParams[id] = (IGH_Param)copy;
                if (spec["source"] != null) SetInput((IGH_Param)copy, spec["source"]);
                foreach (var r in ((IGH_Param)old).Recipients.ToList())
                {
                    r.RemoveSource((IGH_Param)old);
                    r.AddSource((IGH_Param)copy);
                }
            }
            // The wires move to the copy before the old object goes, as removing it drops its wires.
            Document.RemoveObject(old, false);
            Document.AddObject(copy, false);
            Document.NewSolution(false);
            return $"{id}> saved ({chunk.ItemCount} items, {xml.Length} characters of XML), read into a new instance\n";
        }

        /// <summary>Deletes the object from the document, as the canvas's Delete does.</summary>
        private string Remove(string id)
        {
            Document.RemoveObject(Object(id), false);
            Components.Remove(id);
            FloatingParams.Remove(id);
            Document.NewSolution(false);
            return $"{id}> removed from the document\n";
        }
    }
}
