/*
 * A small settings dialog edits the Joystick's RateSpeed and MaxRadius as text. The caller fills
 * it with LoadSettings, shows it, and calls SaveSettings after OK. Numbers are written and read in
 * the invariant culture, so the decimal separator is always a point. While the user types, a field
 * turns red when its text won't parse.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

namespace StreetDataInsight
{
    internal class Joystick_Dialog : Form
    {
        // ── UI ────────────────────────────────────────────

        private TableLayoutPanel tblControls;
        private Panel pnlButtons;

        private Label lblRateSpeed;
        private Label lblMaxRadius;

        private TextBox txtRateSpeed;
        private TextBox txtMaxRadius;

        private Button btnOK;
        private Button btnCancel;

        // ── Constructor ──────────────────────────────────

        public Joystick_Dialog()
        {
            InitializeComponent();
        }

        // ── Designer-style code ──────────────────────────

        private void InitializeComponent()
        {
            this.tblControls = new TableLayoutPanel();
            this.lblRateSpeed = new Label();
            this.txtRateSpeed = new TextBox();
            this.lblMaxRadius = new Label();
            this.txtMaxRadius = new TextBox();
            this.pnlButtons = new Panel();
            this.btnOK = new Button();
            this.btnCancel = new Button();

            this.tblControls.SuspendLayout();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();

            // tblControls
            this.tblControls.CellBorderStyle = TableLayoutPanelCellBorderStyle.Inset;
            this.tblControls.ColumnCount = 2;
            this.tblControls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            this.tblControls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tblControls.Controls.Add(this.lblRateSpeed, 0, 0);
            this.tblControls.Controls.Add(this.txtRateSpeed, 1, 0);
            this.tblControls.Controls.Add(this.lblMaxRadius, 0, 1);
            this.tblControls.Controls.Add(this.txtMaxRadius, 1, 1);
            this.tblControls.Dock = DockStyle.Fill;
            this.tblControls.Location = new Point(3, 3);
            this.tblControls.Name = "tblControls";
            this.tblControls.RowCount = 2;
            this.tblControls.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.tblControls.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            this.tblControls.Size = new Size(252, 66);
            this.tblControls.TabIndex = 1;

            // lblRateSpeed
            this.lblRateSpeed.Dock = DockStyle.Fill;
            this.lblRateSpeed.Location = new Point(7, 2);
            this.lblRateSpeed.Margin = new Padding(5, 0, 0, 0);
            this.lblRateSpeed.Name = "lblRateSpeed";
            this.lblRateSpeed.Size = new Size(85, 28);
            this.lblRateSpeed.TabIndex = 0;
            this.lblRateSpeed.Text = "Rate Speed";
            this.lblRateSpeed.TextAlign = ContentAlignment.MiddleCenter;

            // txtRateSpeed
            this.txtRateSpeed.Dock = DockStyle.Fill;
            this.txtRateSpeed.Location = new Point(94, 2);
            this.txtRateSpeed.Margin = new Padding(0);
            this.txtRateSpeed.Name = "txtRateSpeed";
            this.txtRateSpeed.Size = new Size(156, 20);
            this.txtRateSpeed.TabIndex = 0;
            this.txtRateSpeed.Text = "25.0";
            this.txtRateSpeed.TextAlign = HorizontalAlignment.Center;
            this.txtRateSpeed.TextChanged += OnTextChanged;

            // lblMaxRadius
            this.lblMaxRadius.Dock = DockStyle.Fill;
            this.lblMaxRadius.Location = new Point(7, 32);
            this.lblMaxRadius.Margin = new Padding(5, 0, 0, 0);
            this.lblMaxRadius.Name = "lblMaxRadius";
            this.lblMaxRadius.Size = new Size(85, 28);
            this.lblMaxRadius.TabIndex = 1;
            this.lblMaxRadius.Text = "Max Radius";
            this.lblMaxRadius.TextAlign = ContentAlignment.MiddleCenter;

            // txtMaxRadius
            this.txtMaxRadius.Dock = DockStyle.Fill;
            this.txtMaxRadius.Location = new Point(94, 32);
            this.txtMaxRadius.Margin = new Padding(0);
            this.txtMaxRadius.Name = "txtMaxRadius";
            this.txtMaxRadius.Size = new Size(156, 20);
            this.txtMaxRadius.TabIndex = 1;
            this.txtMaxRadius.Text = "50.0";
            this.txtMaxRadius.TextAlign = HorizontalAlignment.Center;
            this.txtMaxRadius.TextChanged += OnTextChanged;

            // pnlButtons
            this.pnlButtons.Controls.Add(this.btnOK);
            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Dock = DockStyle.Bottom;
            this.pnlButtons.Location = new Point(3, 69);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Padding = new Padding(0, 8, 0, 0);
            this.pnlButtons.Size = new Size(252, 40);
            this.pnlButtons.TabIndex = 0;

            // btnOK
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Dock = DockStyle.Right;
            this.btnOK.Location = new Point(92, 8);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(80, 32);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;

            // btnCancel
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Dock = DockStyle.Right;
            this.btnCancel.Location = new Point(172, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(80, 32);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;

            // Dialog
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(258, 112);
            this.Controls.Add(this.tblControls);
            this.Controls.Add(this.pnlButtons);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(255, 150);
            this.Name = "Joystick_Dialog";
            this.Padding = new Padding(3);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Joystick Settings";

            this.tblControls.ResumeLayout(false);
            this.tblControls.PerformLayout();
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        // ── Save/Load ─────────────────────────────────────

        public void LoadSettings(Joystick owner)
        {
            // Shows at most four decimals: 25.0 becomes "25" and 0.123456 becomes "0.1235".
            this.txtRateSpeed.Text = FormatDouble(owner.RateSpeed);
            this.txtMaxRadius.Text = FormatDouble(owner.MaxRadius);
        }

        public void SaveSettings(Joystick owner)
        {
            // A field that fails to parse leaves the owner's value unchanged. No range check is
            // applied.
            if (TryParseDouble(this.txtRateSpeed.Text, out double rateSpeed)) owner.RateSpeed = rateSpeed;
            if (TryParseDouble(this.txtMaxRadius.Text, out double maxRadius)) owner.MaxRadius = maxRadius;
        }

        private static string FormatDouble(double v)
            => v.ToString("0.####", CultureInfo.InvariantCulture);

        private static bool TryParseDouble(string text, out double result)
        {
            // Empty or whitespace text returns false and leaves result at 0.
            result = 0.0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, so "1e2" gives
            // 100. Thousands separators such as "1,000" are rejected.
            return double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // An empty box keeps the normal color, even though SaveSettings will skip it.
            if (tb.TextLength == 0)
                tb.ForeColor = this.ForeColor;
            else {
                bool valid = TryParseDouble(tb.Text, out _);
                tb.ForeColor = valid ? this.ForeColor : Color.Red;
            }
        }
    }
}
