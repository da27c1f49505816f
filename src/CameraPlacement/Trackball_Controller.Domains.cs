/*
 * Holds the heading, pitch and roll slider domains of the trackball in degrees, lets a modal
 * dialog edit them, and saves and reads them with the component. DisplayDomainSettings shows
 * Trackball_DomainDialog filled from the current domains. Only on OK does it record an undo, let
 * the dialog write back the rows that parse, and clamp the three slider values into the new
 * domains. It then updates the attributes, re-solves and redraws. WriteDomains and ReadDomains use
 * the same six keys, the domain name plus Min or Max, and reading keeps a current domain when its
 * stored pair is missing or not increasing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Rhino.Geometry;

namespace StreetDataInsight
{
    // The slider domains of the trackball (degrees), saved with the component and edited in a dialog
    public partial class Trackball_Controller
    {
        /// <summary>
        /// Each domain starts at -180 to 180; ReadDomains and the dialog replace it only with a
        /// pair whose minimum is below its maximum.
        /// </summary>
        public Interval HeadingDomain { get; set; } = new Interval(-180, 180);
        public Interval PitchDomain { get; set; } = new Interval(-180, 180);
        public Interval RollDomain { get; set; } = new Interval(-180, 180);

        /// <summary>
        /// Opens the dialog that edits the three slider domains.
        /// </summary>
        public void DisplayDomainSettings()
        {
            var dialog = new Trackball_DomainDialog(this);
            GH_WindowsFormUtil.CenterFormOnCursor(dialog, true);
            // Cancel or closing the dialog leaves the domains, the slider values and the undo
            // history untouched.
            if (dialog.ShowDialog(Instances.DocumentEditor) != DialogResult.OK) return;

            // The undo record is taken before SaveSettings, so it holds the domains and slider
            // values as they were before the edit.
            RecordUndoEvent("Trackball Domains");
            dialog.SaveSettings(this);

            // Keep each value inside its (possibly narrower) domain
            SliderValue1 = Math.Max(HeadingDomain.Min, Math.Min(HeadingDomain.Max, SliderValue1));
            // Clamp example: with the pitch domain narrowed to -45..45, a pitch of 60 becomes 45
            // and -90 becomes -45, while a value already inside stays as it is.
            SliderValue2 = Math.Max(PitchDomain.Min, Math.Min(PitchDomain.Max, SliderValue2));
            SliderValue3 = Math.Max(RollDomain.Min, Math.Min(RollDomain.Max, SliderValue3));

            if (m_attributes is Trackball_Attributes attr)
            {
                // Attributes of another type are skipped, but the solution is still expired and
                // the canvas redrawn.
                attr.SyncSliders();
                attr.ExpireLayout();
            }
            ExpireSolution(true);
            Instances.RedrawCanvas();
        }

        private void WriteDomains(GH_IWriter writer)
        {
            // Keys are the domain name plus Min or Max, the same names ReadDomain builds.
            writer.SetDouble("HeadingMin", HeadingDomain.Min);
            writer.SetDouble("HeadingMax", HeadingDomain.Max);
            writer.SetDouble("PitchMin", PitchDomain.Min);
            writer.SetDouble("PitchMax", PitchDomain.Max);
            writer.SetDouble("RollMin", RollDomain.Min);
            writer.SetDouble("RollMax", RollDomain.Max);
        }

        private void ReadDomains(GH_IReader reader)
        {
            HeadingDomain = ReadDomain(reader, "Heading", HeadingDomain);
            PitchDomain = ReadDomain(reader, "Pitch", PitchDomain);
            RollDomain = ReadDomain(reader, "Roll", RollDomain);
        }

        private static Interval ReadDomain(GH_IReader reader, string name, Interval current)
        {
            // min and max start at the current domain, so a bound whose key is not read keeps its
            // old value.
            double min = current.Min, max = current.Max;
            reader.TryGetDouble(name + "Min", ref min);
            reader.TryGetDouble(name + "Max", ref max);
            // A stored pair that is equal or reversed, for example 30 and 10, is dropped as a
            // whole and the current domain kept.
            return min < max ? new Interval(min, max) : current;
        }
    }

    /// <summary>
    /// Edits the minimum and maximum of the heading, pitch and roll sliders.
    /// </summary>
    internal class Trackball_DomainDialog : Form
    {
        /// <summary>
        /// Fixes the row order heading, pitch, roll, which matches indexes 0 to 2 in txtMin, txtMax
        /// and the domain arrays of the constructor and SaveSettings.
        /// </summary>
        private static readonly string[] Names = { "Heading", "Pitch", "Roll" };
        private readonly TextBox[] txtMin = new TextBox[3];
        private readonly TextBox[] txtMax = new TextBox[3];

        public Trackball_DomainDialog(Trackball_Controller owner)
        {
            var domains = new[] { owner.HeadingDomain, owner.PitchDomain, owner.RollDomain };
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(3) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            table.Controls.Add(new Label { Text = "Min", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, 1, 0);
            table.Controls.Add(new Label { Text = "Max", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, 2, 0);
            for (int i = 0; i < 3; i++)
            {
                table.Controls.Add(new Label { Text = Names[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i + 1);
                // Each box is named like txtHeadingMin, so it can be found by name through
                // Controls.Find.
                txtMin[i] = new TextBox { Name = "txt" + Names[i] + "Min", Dock = DockStyle.Fill, TextAlign = HorizontalAlignment.Center, Text = Format(domains[i].Min) };
                txtMax[i] = new TextBox { Name = "txt" + Names[i] + "Max", Dock = DockStyle.Fill, TextAlign = HorizontalAlignment.Center, Text = Format(domains[i].Max) };
                table.Controls.Add(txtMin[i], 1, i + 1);
                table.Controls.Add(txtMax[i], 2, i + 1);
            }

            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 80 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 80 };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(3, 6, 3, 3) };
            buttons.Controls.Add(btnOK);
            buttons.Controls.Add(btnCancel);

            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(260, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            // Manual placement leaves positioning to the caller, which centres the dialog on the
            // cursor before showing it.
            StartPosition = FormStartPosition.Manual;
            Text = "Trackball Domains";
        }

        /// <summary>
        /// Applies each domain whose two numbers parse and whose minimum is below its maximum.
        /// </summary>
        public void SaveSettings(Trackball_Controller owner)
        {
            var domains = new[] { owner.HeadingDomain, owner.PitchDomain, owner.RollDomain };
            // Rows are judged separately: Heading "-90" and "90" is applied while Pitch "10" and
            // "5" is ignored and keeps its old domain.
            for (int i = 0; i < 3; i++)
                if (TryParse(txtMin[i].Text, out double min) && TryParse(txtMax[i].Text, out double max) && min < max)
                    domains[i] = new Interval(min, max);
            owner.HeadingDomain = domains[0];
            owner.PitchDomain = domains[1];
            owner.RollDomain = domains[2];
        }

        /// <summary>
        /// Invariant culture with at most four decimals, so -180 shows as "-180" and 0.123456 as
        /// "0.1235", in the form TryParse reads back.
        /// </summary>
        private static string Format(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        private static bool TryParse(string text, out double value) =>
            double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
