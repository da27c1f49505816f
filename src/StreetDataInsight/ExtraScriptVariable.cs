/*
 * Replaces the standard script-variable parameter's context menu, removing its access options and
 * built-in hint chooser and adding a fixed "Type Hints" submenu in their place.
 * AppendAdditionalMenuItems strips those entries, then walks MenuStructure to add one checkable
 * item per hint and a separator for each null. Each item carries the hint to apply in its Tag,
 * taken from the base Hints collection by HintID when it is there. Clicking an item assigns
 * TypeHint and triggers a new solution. Icons are borrowed from registered parameter proxies, and
 * GH_FilePathHint supplies the one hint type defined here rather than by Grasshopper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System.Drawing;


namespace StreetDataInsight
{
    /// <summary>
    /// Custom script variable param providing persistent extended type hints (no chooser dialog).
    /// </summary>
    public class ExtraScriptVariable : Param_ScriptVariable
    {
        /// <summary>
        /// Fixed identifier under which saved documents record this parameter type, so it must keep
        /// this value.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A17F6B83-CC1D-4E22-BD3F-6C89AB7DC0E2");

        /// <summary>
        /// Builds the global list of type hints used by this parameter.
        /// </summary>
        public static List<IGH_TypeHint> BuildHints()
        {
            // Holds the same fourteen hints, in the same order, as MenuStructure with its
            // separators dropped; each call returns fresh instances.
            return new List<IGH_TypeHint>
            {
                new GH_BooleanHint_CS(),
                new GH_IntegerHint_CS(),
                new GH_StringHint_CS(),
                new GH_DoubleHint_CS(),
                new GH_DateTimeHint(),
                new GH_ColorHint(),
                new GH_FilePathHint(),
                new GH_Point3dHint(),
                new GH_Vector3dHint(),
                new GH_PlaneHint(),
                new GH_IntervalHint(),
                new GH_TransformHint(),
                new GH_LineHint(),
                new GH_Rectangle3dHint(),
            };
        }

        // Desired menu structure with separators (null represents a separator)
        private static readonly object[] MenuStructure = new object[]
        {
            new GH_BooleanHint_CS(), new GH_IntegerHint_CS(), new GH_StringHint_CS(), new GH_DoubleHint_CS(), null,
            new GH_DateTimeHint(), new GH_ColorHint(), new GH_FilePathHint(), null,
            new GH_Point3dHint(), new GH_Vector3dHint(), new GH_PlaneHint(), new GH_IntervalHint(), new GH_TransformHint(), null,
            new GH_LineHint(), new GH_Rectangle3dHint()
        };

        /// <summary>
        /// The removal passes below can only find the base entries because
        /// base.AppendAdditionalMenuItems runs first.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu); // keep standard actions

            // Access-mode entries are matched on trimmed text in any casing, so "list access" or "
            // Tree " are dropped as well.
            var itemsToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Item", "List", "Tree", "Item Access", "List Access", "Tree Access" };
            // Walks backwards so RemoveAt does not shift the indices of items not yet visited.
            for (int i = menu.Items.Count - 1; i >= 0; i--)
            {
                string text = (menu.Items[i].Text ?? string.Empty).Trim();
                if (itemsToRemove.Contains(text)) menu.Items.RemoveAt(i);
            }

            // Remove the original Type Hints entry before adding our own
            for (int i = menu.Items.Count - 1; i >= 0; i--)
            {
                string text = menu.Items[i].Text ?? string.Empty;
                // Unlike the first pass, this comparison does not trim, so only the exact labels
                // "Type Hints" or "Type hint", in any casing, are removed.
                if (text.Equals("Type Hints", StringComparison.OrdinalIgnoreCase) || text.Equals("Type hint", StringComparison.OrdinalIgnoreCase))
                    menu.Items.RemoveAt(i);
            }

            // The submenu reuses the generic-object parameter icon, or gets none if that proxy is
            // not loaded.
            var hintsMenu = GH_DocumentObject.Menu_AppendItem(menu, "Type Hints", null, GetGenericIcon());

            foreach (var entry in MenuStructure)
            {
                if (entry == null)
                {
                    hintsMenu.DropDown.Items.Add(new ToolStripSeparator());
                    continue;
                }

                if (entry is IGH_TypeHint hint)
                {
                    // Matches by HintID rather than by reference, so the checkmark appears even
                    // when TypeHint is a different instance from the static one in MenuStructure.
                    bool isCurrent = TypeHint != null && TypeHint.HintID == hint.HintID;
                    var mi = GH_DocumentObject.Menu_AppendItem(hintsMenu.DropDown, hint.TypeName, OnHintClicked, GetHintIcon(hint), true, isCurrent);
                    // Prefers the base parameter's own hint object with the same ID; the static
                    // MenuStructure instance is used only when Hints is null or has no match.
                    mi.Tag = FindMatchingHint(hint.HintID) ?? hint;
                }
            }
        }

        private void OnHintClicked(object sender, EventArgs e)
        {
            // Ignores events from anything other than a menu item that carries a hint in its Tag.
            if (!(sender is ToolStripMenuItem mi)) return;
            if (!(mi.Tag is IGH_TypeHint hint)) return;
            // Force a hint (no auto-detection)
            TypeHint = hint;
            // Passing true expires this parameter and requests a new solution, so the chosen hint
            // applies right away.
            ExpireSolution(true);
        }

        private IGH_TypeHint FindMatchingHint(Guid id)
        {
            if (Hints == null) return null;
            // Returns the first non-null hint with that ID in enumeration order, or null when none
            // matches.
            foreach (var h in Hints) if (h != null && h.HintID == id) return h;
            return null;
        }

        private Bitmap GetGenericIcon()
        {
            // Attempt to retrieve icon of Param_GenericObject from loaded proxies
            foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                // Linear scan over every loaded object proxy; returns null if Param_GenericObject
                // is not registered.
                if (proxy.Type == typeof(Param_GenericObject)) return proxy.Icon;
            }
            return null;
        }

        private Bitmap GetHintIcon(IGH_TypeHint hint)
        {
            // Custom handling for FilePath hint
            if (hint is GH_FilePathHint)
            {
                // Checked before the table below because this hint type is defined in this file
                // rather than by Grasshopper.
                return GetIconForParam(typeof(Param_FilePath));
            }

            // Map standard hints to the Param_ proxies
            Type paramType = null;
            if (hint is GH_BooleanHint_CS) paramType = typeof(Param_Boolean);
            else if (hint is GH_IntegerHint_CS) paramType = typeof(Param_Integer);
            else if (hint is GH_DoubleHint_CS) paramType = typeof(Param_Number);
            else if (hint is GH_StringHint_CS) paramType = typeof(Param_String);
            else if (hint is GH_DateTimeHint) paramType = typeof(Param_Time);
            else if (hint is GH_ColorHint) paramType = typeof(Param_Colour);
            else if (hint is GH_Point3dHint) paramType = typeof(Param_Point);
            else if (hint is GH_Vector3dHint) paramType = typeof(Param_Vector);
            else if (hint is GH_PlaneHint) paramType = typeof(Param_Plane);
            else if (hint is GH_IntervalHint) paramType = typeof(Param_Interval);
            else if (hint is GH_TransformHint) paramType = typeof(Param_Transform);
            else if (hint is GH_LineHint) paramType = typeof(Param_Line);
            else if (hint is GH_Rectangle3dHint) paramType = typeof(Param_Rectangle);
            
            // Hints not listed in the table get no icon, and a parameter type with no loaded proxy
            // also yields null.
            return paramType != null ? GetIconForParam(paramType) : null;
        }

        private Bitmap GetIconForParam(Type paramType)
        {
            foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                if (proxy.Type == paramType) return proxy.Icon;
            }
            return null;
        }
    }

    #region Custom Hints

    public class GH_FilePathHint : IGH_TypeHint
    {
        public Guid HintID => new Guid("2B43BD3C-1B4E-4485-9A8E-A3B8A2D4E5F6");
        public string TypeName => "File Path";

        public bool Cast(object data, out object target)
        {
            // Null input fails and leaves the target null.
            target = null; if (data == null) return false;
            // Grasshopper wrappers are unwrapped through ScriptVariable first, so a GH_String
            // arrives here as its inner string.
            var goo = data as IGH_Goo; object inner = goo != null ? goo.ScriptVariable() : data;
            if (inner is string s) { target = s; return true; }
            // Any other value becomes its ToString text, for example a number becomes its
            // formatted digits; the cast fails only when that text is null.
            target = inner?.ToString();
            return target != null;
        }
    }
    #endregion
}
