/*
 * Sets Rhino's global viewport background color from a color input, separately for each
 * Grasshopper document. Static dictionaries map each document to its registered component
 * instances and to its last resolved color. A document's color comes from the first registered
 * instance that has a color and is neither hidden nor locked; otherwise it is the background
 * captured at the first solve. A color is written only while its document is on the active canvas,
 * and switching canvas documents reapplies the stored color. Events and a two-second timer,
 * registered once, restore the captured color on Rhino closing or document removal, or when
 * Grasshopper, the canvas or all instances disappear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace StreetDataInsight
{
    public class Rhino_ViewportColor : GH_Component
    {
        /// <summary>
        /// Captured at the first SolveInstance of any instance. Color.Empty means nothing has been
        /// captured yet, and restoring is skipped while it is empty.
        /// </summary>
        private static Color originalColor = Color.Empty;
        /// <summary>
        /// Makes RegisterGlobalEvents hook the static events and start the timer only once, however
        /// many instances exist.
        /// </summary>
        private static bool eventsRegistered = false;
        private static int rhinoInstanceId = -1;
        /// <summary>
        /// Set by DetectMultipleRhinoInstances. When true, changes need an enabled color instance
        /// in the active document, and writes also need the canvas window to have focus.
        /// </summary>
        private static bool isMultiRhinoDetected = false;

        // Track instances per document
        private static Dictionary<GH_Document, List<Rhino_ViewportColor>> docInstances =
            new Dictionary<GH_Document, List<Rhino_ViewportColor>>();
        /// <summary>
        /// Last resolved color per document, read when the active canvas switches documents.
        /// </summary>
        private static Dictionary<GH_Document, Color> docColors =
            new Dictionary<GH_Document, Color>();

        // Instance fields with unique names
        private GH_Document thisDoc;
        /// <summary>
        /// Null when the input had no data; only instances holding a value take part in choosing a
        /// document's color.
        /// </summary>
        private Color? inputColor;
        /// <summary>
        /// Snapshots of Hidden and Locked, used by OnObjectChanged to detect a toggle.
        /// </summary>
        private bool previousHidden;
        private bool previousLocked;

        public Rhino_ViewportColor()
          : base("Rhino | Viewport Color", "Viewport Color", "Set Rhino viewport background colour linked to GH document.", "StreetDataInsight", "10 | Utilities")
        {
            // Initialize candidate states
            previousHidden = Hidden;
            previousLocked = Locked;

            // Both handlers are detached in RemovedFromDocument.
            Params.ParameterSourcesChanged += OnParameterSourcesChanged;
            ObjectChanged += OnObjectChanged;
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddColourParameter("Color", "Color", "Viewport background color.", GH_ParamAccess.item);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // No outputs
        }

        // Detect multiple Rhino instances
        private static void DetectMultipleRhinoInstances()
        {
            try
            {
                // Counts processes named "Rhino"; more than one sets the flag. Any exception
                // leaves the flag false, which treats Rhino as a single process.
                Process[] rhinoProcesses = Process.GetProcessesByName("Rhino");
                isMultiRhinoDetected = rhinoProcesses.Length > 1;

                // Store this instance's ID for comparison
                if (rhinoInstanceId == -1)
                {
                    rhinoInstanceId = Process.GetCurrentProcess().Id;
                }

                // Clean up process objects
                foreach (var process in rhinoProcesses)
                {
                    process.Dispose();
                }
            }
            catch
            {
                isMultiRhinoDetected = false;
            }
        }

        // Check if we should apply color changes (avoid cross-instance interference)
        private static bool ShouldApplyColorChanges()
        {
            DetectMultipleRhinoInstances();
            // With one Rhino process this is always true. With several, it is true only when the
            // active canvas document has an instance with a color that is neither hidden nor
            // locked. Each call enumerates processes again.
            return !isMultiRhinoDetected || HasActiveColorComponents();
        }

        // Check if there are active components with color settings
        private static bool HasActiveColorComponents()
        {
            foreach (var docEntry in docInstances)
            {
                if (ReferenceEquals(Instances.ActiveCanvas?.Document, docEntry.Key))
                {
                    foreach (var instance in docEntry.Value)
                    {
                        if (instance.inputColor.HasValue && !instance.Hidden && !instance.Locked)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void OnParameterSourcesChanged(object sender, GH_ParamServerEventArgs e)
        {
            // Rewiring the color input recomputes the solution so the new source's value is read.
            if (e.Parameter == Params.Input[0])
            {
                ExpireSolution(true);
            }
        }

        private void OnObjectChanged(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e)
        {
            // ObjectChanged is handled only for this instance's own changes.
            if (!ReferenceEquals(sender, this))
                return;

            bool hiddenChanged = Hidden != previousHidden;
            bool lockedChanged = Locked != previousLocked;

            // Hiding or locking changes which instance supplies the color, so the color is
            // recomputed at once, before the expired solution runs.
            if (hiddenChanged || lockedChanged)
            {
                previousHidden = Hidden;
                previousLocked = Locked;

                // Immediately apply color changes without recomputing
                ApplyColorsImmediate();

                // Expire solution to update preview properly
                ExpireSolution(true);
            }
        }

        // Immediate color application without recomputing entire solution
        private void ApplyColorsImmediate()
        {
            // thisDoc stays null until this instance's first SolveInstance.
            if (thisDoc == null || !ShouldApplyColorChanges())
                return;

            Color color = originalColor;

            if (docInstances.ContainsKey(thisDoc))
            {
                foreach (var instance in docInstances[thisDoc])
                {
                    // The first qualifying instance in registration order wins. For example, with
                    // A (red, locked) and B (blue) the result is blue, and with none qualifying it
                    // is originalColor.
                    if (instance.inputColor.HasValue && !instance.Hidden && !instance.Locked)
                    {
                        color = instance.inputColor.Value;
                        break;
                    }
                }
            }

            docColors[thisDoc] = color;

            if (ReferenceEquals(Instances.ActiveCanvas?.Document, thisDoc))
            {
                SafeApplyViewportColor(color);
            }
        }

        /// <summary>
        /// Writes Rhino's application-wide setting, which affects every viewport. When several
        /// Rhino processes are found, it writes only while the Grasshopper canvas form contains
        /// focus. Exceptions are swallowed.
        /// </summary>
        private static void SafeApplyViewportColor(Color color)
        {
            try
            {
                if (!isMultiRhinoDetected ||
                    Instances.ActiveCanvas?.FindForm()?.ContainsFocus == true)
                {
                    Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = color;
                }
            }
            catch { }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Color inputColor_local = Color.Empty;
            // GetData returns false when nothing is supplied, and inputColor then becomes null.
            bool hasColorInput = DA.GetData(0, ref inputColor_local);

            if (thisDoc == null)
            {
                thisDoc = OnPingDocument();
            }

            // Save original color once
            if (originalColor == Color.Empty)
            {
                // Static, so the background before any instance changed it is captured once and
                // shared by all documents.
                originalColor = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor;
            }

            inputColor = hasColorInput ? inputColor_local : null;

            // Register this instance in the docInstances
            if (!docInstances.ContainsKey(thisDoc))
            {
                docInstances[thisDoc] = new List<Rhino_ViewportColor>();
            }
            if (!docInstances[thisDoc].Contains(this))
            {
                docInstances[thisDoc].Add(this);
            }

            RegisterGlobalEvents();

            // Register the doc's SolutionEnd event to apply colors
            if (thisDoc != null)
            {
                // Removing before adding keeps a single ApplyColors handler per instance on the
                // document across repeated solves.
                thisDoc.SolutionEnd -= ApplyColors;
                thisDoc.SolutionEnd += ApplyColors;
            }

            // Apply colors at start of solution
            ApplyColors(null, EventArgs.Empty);
        }

        private void RegisterGlobalEvents()
        {
            if (eventsRegistered)
                return;

            // Detect multiple Rhino instances once when registering events
            DetectMultipleRhinoInstances();

            // Register viewport change event
            if (Instances.ActiveCanvas != null)
            {
                // A canvas that exists at registration is hooked here; canvases created later are
                // hooked through OnCanvasCreated.
                Instances.ActiveCanvas.DocumentChanged += OnDocumentChanged;
            }

            // Register Rhino and Grasshopper events
            Instances.CanvasCreated += OnCanvasCreated;
            RhinoApp.Closing += OnRhinoClosing;
            Instances.DocumentServer.DocumentRemoved += OnDocumentRemoved;

            // Register timer to check status
            var statusTimer = new System.Timers.Timer(2000); // 2 seconds interval for safety
            statusTimer.Elapsed += CheckGrasshopperStatus;
            statusTimer.AutoReset = true;
            statusTimer.Start();

            eventsRegistered = true;
        }

        private void OnCanvasCreated(GH_Canvas canvas)
        {
            if (canvas != null)
            {
                canvas.DocumentChanged += OnDocumentChanged;
            }
        }

        // When the viewport changes, apply the color for the new document
        private void OnDocumentChanged(object sender, EventArgs e)
        {
            ApplyColorForActiveDocument();
        }

        // Charge the active document and apply its color
        private void ApplyColorForActiveDocument()
        {
            if (Instances.ActiveCanvas?.Document == null)
                return;

            if (!ShouldApplyColorChanges())
                return;

            var doc = Instances.ActiveCanvas.Document;
            // A document with no stored color falls back to the captured original.
            var color = docColors.ContainsKey(doc) ? docColors[doc] : originalColor;

            SafeApplyViewportColor(color);
        }

        /// <summary>
        /// Handles both direct calls from SolveInstance and this document's SolutionEnd event. It
        /// resolves the color with the same first-qualifying-instance rule as ApplyColorsImmediate.
        /// </summary>
        private void ApplyColors(object sender, EventArgs e)
        {
            if (thisDoc == null)
                return;

            // Check user interaction status
            if (!ShouldApplyColorChanges())
                return;

            Color color = originalColor;

            if (docInstances.ContainsKey(thisDoc))
            {
                foreach (var instance in docInstances[thisDoc])
                {
                    if (instance.inputColor.HasValue && !instance.Hidden && !instance.Locked)
                    {
                        color = instance.inputColor.Value;
                        break;
                    }
                }
            }

            // Save the color for this document
            docColors[thisDoc] = color;

            // Apply only if the viewport is in the active document
            if (ReferenceEquals(Instances.ActiveCanvas?.Document, thisDoc))
            {
                SafeApplyViewportColor(color);
            }
        }

        private static void OnRhinoClosing(object sender, EventArgs e)
        {
            RestoreOriginalColor();
        }

        /// <summary>
        /// Drops the removed document's entries. Once no document has a stored color, the original
        /// background is restored.
        /// </summary>
        private static void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            docInstances.Remove(doc);
            docColors.Remove(doc);

            // if there are no more documents, restore the original color
            if (docColors.Count == 0)
            {
                RestoreOriginalColor();
            }
        }

        private static void CheckGrasshopperStatus(object sender, ElapsedEventArgs e)
        {
            try
            {
                DetectMultipleRhinoInstances();

                // Restores the original and stops the timer when the Grasshopper plug-in object is
                // unavailable, there is no active canvas, or no document holds an instance. An
                // exception takes the same path.
                if (RhinoApp.GetPlugInObject("Grasshopper") == null ||
                    Instances.ActiveCanvas == null ||
                    !docInstances.Values.Any(list => list.Count > 0))
                {
                    RestoreOriginalColor();
                    ((System.Timers.Timer)sender).Stop();
                }
            }
            catch
            {
                RestoreOriginalColor();
                ((System.Timers.Timer)sender).Stop();
            }
        }

        private static void RestoreOriginalColor()
        {
            // Restoring needs a captured original and Rhino not exiting, and must pass
            // ShouldApplyColorChanges. With several Rhino processes, that means an enabled color
            // instance in the active document.
            if (originalColor != Color.Empty && !RhinoApp.IsExiting && ShouldApplyColorChanges())
            {
                try
                {
                    Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = originalColor;
                }
                catch { }
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Clean up event handlers
            Params.ParameterSourcesChanged -= OnParameterSourcesChanged;
            ObjectChanged -= OnObjectChanged;

            // Remove from instances tracking
            if (thisDoc != null && docInstances.ContainsKey(thisDoc))
            {
                docInstances[thisDoc].Remove(this);
                if (docInstances[thisDoc].Count == 0)
                {
                    docInstances.Remove(thisDoc);
                    if (docColors.ContainsKey(thisDoc))
                    {
                        docColors.Remove(thisDoc);

                        // Check if this is the only document; if so, restore original color
                        if (ReferenceEquals(Instances.ActiveCanvas?.Document, thisDoc))
                        {
                            SafeApplyViewportColor(originalColor);
                        }
                    }
                }
                else
                {
                    // Recalculate color for this document
                    ApplyColorForDocument(thisDoc);
                }
            }

            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Static counterpart of ApplyColors for a given document; it returns early for documents
        /// with no registered instances.
        /// </summary>
        private static void ApplyColorForDocument(GH_Document doc)
        {
            if (doc == null || !docInstances.ContainsKey(doc) || !ShouldApplyColorChanges())
                return;

            Color color = originalColor;

            // Search for indexed instances
            foreach (var instance in docInstances[doc])
            {
                if (instance.inputColor.HasValue && !instance.Hidden && !instance.Locked)
                {
                    color = instance.inputColor.Value;
                    break;
                }
            }

            // Update and apply color
            docColors[doc] = color;

            if (ReferenceEquals(Instances.ActiveCanvas?.Document, doc))
            {
                SafeApplyViewportColor(color);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Rhino;
        public override bool IsPreviewCapable => true;
        public override Guid ComponentGuid => new Guid("477F49BD-B0CE-4460-810A-7BBC37E5FC06");
    }
}
