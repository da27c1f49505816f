/*
 * Sorts the dates in each branch of an input tree by their distance from a target date and records
 * where each sorted date came from. SolveInstance unwraps the target with UnwrapGoo and turns it
 * into a DateTime with ParseDate, then does the same for every item of every branch. Parsed items
 * keep their original index, are ordered by absolute time difference to the target, and are
 * written on the input paths to two trees: the dates and their indexes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace StreetDataInsight
{
    public class TimeSynced : GH_Component
    {
        /// <summary>
        /// TryParseExact tries these formats in order and the first match wins. For example,
        /// "2020-03-04" becomes 4 March through yyyy-MM-dd, and "2020-31-01" reaches yyyy-dd-MM
        /// only because month 31 fails the first format.
        /// </summary>
        private static readonly string[] DateFormats = {
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy,MM,dd", "yyyyMMdd", "yyyy-dd-MM",
        "MMMM d yyyy", "MMM d yyyy", "d MMMM yyyy", "d MMM yyyy",
        "MMMM d, yyyy", "MMM d, yyyy", "d MMMM, yyyy", "d MMM, yyyy"
    };

        public TimeSynced() : base("Utilities | Time-Synced Sorter", "Time-Synced Sorter",
              "Sorts a collection of dates by temporal proximity to a specified target date.",
              "StreetDataInsight", "10 | Utilities")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Dates", "Dates",
                "The dates to be sorted.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("Target", "Target",
                "The reference date used to sort the input dates by temporal proximity. Supported formats include:" + Environment.NewLine +
                "- A string in the format (YYYY-MM-DD), (YYYY-MM), or (YYYY)." + Environment.NewLine +
                "- A time data type." + Environment.NewLine +
                "If left empty, the current date will be used as the target.",
                GH_ParamAccess.item);

            // An empty target falls back to the current date, and an empty date tree ends the
            // solve with no output.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTimeParameter("Dates", "Dates",
                "The dates sorted by proximity to the Target date.",
                GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Index Map", "IdxMap",
                "Index map of the sorted dates.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            /* 1 – TARGET (broadly-typed input) */
            IGH_Goo? targetGoo = null;
            DA.GetData(1, ref targetGoo);
            // The current date and time is used when no target is given; ParseDate then drops the
            // time part.
            object targetObj = UnwrapGoo(targetGoo) ?? DateTime.Now;

            DateTime target;
            // An unreadable target stops the solve with an error and leaves both outputs unset.
            try { target = ParseDate(targetObj); }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Target date could not be interpreted: " + ex.Message);
                return;
            }

            /* 2 – DATE TREE (broadly-typed input) */
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo>? dateTree) || dateTree.PathCount < 1)
                return;

            // Both trees are filled in step, so at each path the Nth time and the Nth index
            // describe the same input item.
            GH_Structure<GH_Time> outTree = new GH_Structure<GH_Time>();
            GH_Structure<GH_Integer> orderTree = new GH_Structure<GH_Integer>();

            /* 3 – SORT EACH BRANCH */
            for (int b = 0; b < dateTree.Branches.Count; b++)
            {
                GH_Path path = dateTree.Paths[b];
                List<IGH_Goo> branch = dateTree.Branches[b];

                // Build a list of (index, DateTime) after parsing every item
                var lst = new List<(int Index, DateTime Date)>();
                // An item that fails to parse raises an error and is skipped, so a branch can come
                // out shorter, while each kept index still points to its position in the input
                // branch.
                for (int i = 0; i < branch.Count; i++)
                {
                    object? raw = UnwrapGoo(branch[i]);
                    try
                    {
                        lst.Add((i, ParseDate(raw)));
                    }
                    catch (Exception pex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Capture date \"{raw}\" could not be interpreted as DateTime: {pex.Message}");
                    }
                }

                // Sort by temporal distance
                var ordered = lst
                    .OrderBy(p => (p.Date - target).Duration())
                    .ToList();

                // OrderBy is stable, so equal distances keep input order. With a target of 1 July
                // 2020, 1 June 2020 is 30 days away and 1 August 2020 is 31, so June comes first.
                foreach (var (idx, dt) in ordered)
                {
                    outTree.Append(new GH_Time(dt), path);
                    orderTree.Append(new GH_Integer(idx), path);
                }
            }

            DA.SetDataTree(0, outTree);
            DA.SetDataTree(1, orderTree);
        }

        /* ───────────── helpers ───────────── */

        private static object? UnwrapGoo(IGH_Goo? goo)
        {
            // A null item returns null, which ParseDate turns into an empty string and then
            // rejects.
            if (goo is null) return null;

            // ScriptVariable yields the plain value a script would see, so times, numbers and text
            // reach ParseDate as .NET types it can test for.
            return goo.ScriptVariable();
        }

        /// <summary>
        /// Reduces every accepted input to a date at midnight and throws on anything it cannot
        /// read; both callers catch the exception and report it.
        /// </summary>
        private static DateTime ParseDate(object? input)
        {
            /* ---------- Native .NET date/time ---------- */
            if (input is DateTime dt)
                return new DateTime(dt.Year, dt.Month, dt.Day); // strip time part

            /* ---------- Numeric year ---------- */
            if (input is double dYear)
                return new DateTime((int)dYear, 7, 1);   // mid-year
            // A whole year, given as an int or as a double with its fraction dropped, maps to 1
            // July, so 2019.8 becomes 1 July 2019; a year outside DateTime's range throws.
            if (input is int iYear)
                return new DateTime(iYear, 7, 1);

            /* ---------- String handling ---------- */
            string s = (Convert.ToString(input, CultureInfo.InvariantCulture)
                        ?? string.Empty).Trim();

            // Remove ordinal suffixes: 1st 2nd 3rd 4th
            s = Regex.Replace(s, @"(\d+)(st|nd|rd|th)", "$1");

            // Strip leading weekday and comma: "Tue, December 15 2009" → "December 15 2009"
            s = Regex.Replace(s, @"^[A-Za-z]+,\s*", "");

            // Pure year
            if (Regex.IsMatch(s, @"^\d{4}$"))
                return new DateTime(int.Parse(s, CultureInfo.InvariantCulture), 7, 1);

            // Year-month (YYYY-MM or YYYY/MM)
            var ym = Regex.Match(s, @"^(\d{4})[-/](\d{1,2})$");
            // A year-month is placed mid-month, so "2009/12" becomes 15 December 2009, and a month
            // such as 13 throws.
            if (ym.Success)
            {
                int year = int.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture);
                int month = int.Parse(ym.Groups[2].Value, CultureInfo.InvariantCulture);
                return new DateTime(year, month, 15);
            }

            // Explicit format list 
            foreach (string fmt in DateFormats)
            {
                // InvariantCulture means month names must be English. For example, "Tue, December
                // 15th 2009" is cleaned to "December 15 2009", which then matches "MMMM d yyyy".
                if (DateTime.TryParseExact(s, fmt,
                                           CultureInfo.InvariantCulture,
                                           DateTimeStyles.None,
                                           out DateTime parsed))
                    return parsed;
            }

            throw new FormatException($"Date format could not be recognized: '{s}'");
        }


        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.TimeSynced;
        public override Guid ComponentGuid => new Guid("7bbee744-022d-485d-b88a-65a72cd44e7e");
    }
}
