/*
 * Holds the state of one trackball slider and the box that sets its value by typing.
 * SliderTextField parses the accepted text in invariant culture and clamps it into the slider's
 * Min and Max. It then finds the slider's position in the attributes' Sliders list by name, and
 * that position picks which of SliderValue1 to SliderValue3 on the controller is set, after an
 * undo record and before the sliders are synced and the solution expired.
 */
using System;
using System.Drawing;
using System.Globalization;
using Grasshopper.GUI.Base;

namespace StreetDataInsight
{
    /// <summary>
    /// One internal slider of the trackball: its domain, value and where it and its grip are drawn.
    /// </summary>
    public class SliderData
    {
        public SliderData(string name, double min, double max, double value, int decimals)
        {
            Name = name;
            Min = min;
            Max = max;
            Value = value;
            Decimals = decimals;
        }

        public string Name { get; }
        public double Min { get; }
        public double Max { get; }
        public int Decimals { get; }
        public double Value { get; set; }
        public RectangleF Bounds { get; set; }
        public RectangleF GrabBounds { get; set; }
    }

    /// <summary>
    /// The box in which a slider's value is typed; the value is kept inside the slider's domain.
    /// </summary>
    public class SliderTextField : GH_TextBoxInputBase
    {
        private readonly SliderData _slider;
        private readonly Trackball_Controller _owner;

        public SliderTextField(SliderData slider, Trackball_Controller owner)
        {
            _slider = slider;
            _owner = owner;
        }

        protected override void HandleTextInputAccepted(string text)
        {
            // Text that does not parse is ignored, with no undo record and no change; "1e2" parses
            // as 100 under NumberStyles.Float.
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return;
            value = Math.Max(_slider.Min, Math.Min(_slider.Max, value));

            var attr = _owner.Attributes as Trackball_Attributes;
            int index = attr?.Sliders.FindIndex(s => s.Name == _slider.Name) ?? -1;
            // If the attributes are another type or no slider has this name, nothing is changed or
            // recorded.
            if (index < 0) return;

            _owner.RecordUndoEvent("Slider Value");
            _slider.Value = value;
            switch (index)
            {
                case 0: _owner.SliderValue1 = value; break;
                case 1: _owner.SliderValue2 = value; break;
                case 2: _owner.SliderValue3 = value; break;
            }
            attr.SyncSliders();
            attr.ExpireLayout();
            _owner.ExpireSolution(true);
        }
    }
}
