// Stand-in for Grasshopper's GH_DigitScroller (Grasshopper.GUI), written from StreetDataInsight's callers (BoundViewport's
// "Max tiles" menu item): a WinForms control holding a number between a minimum and a maximum, shown as prefix + digits,
// that raises ValueChanged when its value changes.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Grasshopper.GUI.Base;

namespace Grasshopper.GUI
{
    public class GH_DigitScroller : Control
    {
        public delegate void ValueChangedEventHandler(object sender, GH_DigitScrollerEventArgs e);

        private decimal value;

        public event ValueChangedEventHandler ValueChanged;

        public decimal MinimumValue { get; set; } = decimal.MinValue;
        public decimal MaximumValue { get; set; } = decimal.MaxValue;
        public int Digits { get; set; } = 3;
        public int DecimalPlaces { get; set; }
        public GH_DigitAlign DigitAlign { get; set; }
        public bool AllowRadixDrag { get; set; } = true;
        public string Prefix { get; set; } = "";

        /// <summary>Clamped to the range and rounded to DecimalPlaces; a change raises ValueChanged (not intermediate).</summary>
        public decimal Value
        {
            get => value;
            set
            {
                decimal v = Math.Round(Math.Max(MinimumValue, Math.Min(MaximumValue, value)), DecimalPlaces);
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke(this, new GH_DigitScrollerEventArgs(v, false));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string digits = value.ToString("F" + DecimalPlaces, CultureInfo.InvariantCulture);
            var format = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = DigitAlign == GH_DigitAlign.Right ? StringAlignment.Far : StringAlignment.Near };
            e.Graphics.DrawString(Prefix + digits, Font, Brushes.Black, ClientRectangle, format);
        }
    }
}

namespace Grasshopper.GUI.Base
{
    public enum GH_DigitAlign { Left, Right }

    public class GH_DigitScrollerEventArgs : EventArgs
    {
        public GH_DigitScrollerEventArgs(decimal value, bool intermediate) { Value = value; Intermediate = intermediate; }

        public decimal Value { get; }
        public bool Intermediate { get; }
    }
}
