/*
 * Grasshopper component attributes that add a trigger button below a component's box whenever the
 * component's AutoCompute property is false. The constructor binds by reflection to three bool
 * properties on the component. Layout records the standard box and the extended box that includes
 * the button strip. Render and the mouse handlers swap Bounds back to the standard box around each
 * base call, so the standard drawing and hit-testing ignore the strip, and then restore the
 * extended box. Clicking the button while AwaitingTrigger is true sets ComputeOverride and expires
 * the solution.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace StreetDataInsight
{
    public class Make2D_Attributes : GH_ComponentAttributes
    {
        // Make2D-specific attributes
        private readonly Func<bool> _getAutoCompute;
        private readonly Func<bool> _getAwaitingTrigger;
        private readonly Action<bool> _setComputeOverride;

        /// <summary>
        /// _baseBounds is the box from base.Layout and _thisBounds is its union with the strip;
        /// Render and the mouse handlers read both, so Layout must run first.
        /// </summary>
        private RectangleF _baseBounds;
        private RectangleF _thisBounds;
        private RectangleF _trigBounds;

        public Make2D_Attributes(GH_Component component) : base(component)
        {
            // Look up the trigger-related properties by reflection.
            Type t = component.GetType();
            PropertyInfo propAuto = t.GetProperty("AutoCompute");
            PropertyInfo propTrig = t.GetProperty("AwaitingTrigger");
            PropertyInfo propOver = t.GetProperty("ComputeOverride");

            // A missing property fails here at construction, but a property that is not bool only
            // fails when its lambda first runs its cast.
            if (propAuto == null || propTrig == null || propOver == null)
            {
                throw new ArgumentException(
                    $"{t.Name} must expose AutoCompute, AwaitingTrigger and ComputeOverride properties.",
                    nameof(component)
                );
            }

            // Accessors for AutoCompute and AwaitingTrigger, and a setter for ComputeOverride
            _getAutoCompute = () => (bool)propAuto.GetValue(component);
            _getAwaitingTrigger = () => (bool)propTrig.GetValue(component);
            _setComputeOverride = v => propOver.SetValue(component, v);
        }

        protected override void Layout()
        {
            base.Layout();

            _baseBounds = Bounds;
            _thisBounds = Bounds;

            // Initializtion for the button on the bottom of the widget
            RectangleF b = Bounds;
            // The strip sits 5 units under the box; for a box at Y 100 with height 60 it starts at
            // Y 165, and with height 22 the union's bottom becomes 187.
            _trigBounds = new RectangleF(b.X, b.Bottom + 5, b.Width, 0);

            // Reserve room for the button only when AutoCompute is off
            if (!_getAutoCompute())
            {
                _trigBounds.Height = 22;
            }

            // Union uses the strip's corners even at zero height, so with AutoCompute on the
            // example box still grows to a bottom of 165.
            _thisBounds = RectangleF.Union(Bounds, _trigBounds);
            Bounds = _thisBounds;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Set the bounds used by base.Render()
            Bounds = _baseBounds;
            base.Render(canvas, graphics, channel);
            // Restore this bounds for the extended button
            Bounds = _thisBounds;

            // A change to AutoCompute only shows here after the next Layout, since the strip
            // height is fixed there.
            if (channel == GH_CanvasChannel.Wires && _trigBounds.Height > 0)
            {
                string trText = "Done";
                GH_Palette trPalette = GH_Palette.Normal;
                // The label and palette follow AwaitingTrigger on every draw, showing a blue
                // "Compute" while a trigger is pending.
                if (_getAwaitingTrigger())
                {
                    trText = "Compute";
                    trPalette = GH_Palette.Blue;
                }

                GH_Capsule trCapsule =
                    GH_Capsule.CreateTextCapsule(_trigBounds, _trigBounds,
                                                trPalette, trText);
                trCapsule.Render(graphics, Selected, Owner.Locked, Owner.Hidden);
            }
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            this.Bounds = _baseBounds;
            GH_ObjectResponse resp = base.RespondToMouseDoubleClick(sender, e);
            this.Bounds = _thisBounds;
            return resp;
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Every click inside the strip is consumed, but it only forces a recompute when a
            // trigger is pending.
            if (_trigBounds.Height > 0 && _trigBounds.Contains(e.CanvasLocation))
            {
                if (_getAwaitingTrigger())
                {
                    _setComputeOverride(true);
                    Owner.ExpireSolution(true);
                }
                return GH_ObjectResponse.Handled;
            }
            else
            {
                // Clicks outside the strip go to the base handler with the standard box, so its
                // hit-testing never treats the strip as part of the component.
                this.Bounds = _baseBounds;
                GH_ObjectResponse resp = base.RespondToMouseDown(sender, e);
                this.Bounds = _thisBounds;
                return resp;
            }
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The same swap keeps base move handling confined to the standard box.
            this.Bounds = _baseBounds;
            GH_ObjectResponse resp = base.RespondToMouseMove(sender, e);
            this.Bounds = _thisBounds;
            return resp;
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            this.Bounds = _baseBounds;
            GH_ObjectResponse resp = base.RespondToMouseUp(sender, e);
            this.Bounds = _thisBounds;
            return resp;
        }
    }
}
