/*
 * Turns a stick position stored on the component into three Grasshopper outputs on a reference
 * plane: an offset point, a unit direction and an amplitude. The stick and accumulated fields are
 * public so that Joystick_Attributes, created in CreateAttributes, can share them. Context menu
 * items and the settings dialog change modes and limits. Each change records an undo event first
 * and then expires the solution so that SolveInstance runs again. Write and Read save and restore
 * every field, and Read then calls SyncStick on the attributes.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Rhino.Geometry;
using System;
using System.Windows.Forms;

namespace StreetDataInsight
{
    /// <summary>
    /// Interactive joystick controller component.
    /// Translates the joystick stick state into 3D directional outputs
    /// (Position, Direction, Amplitude) relative to a reference plane.
    /// </summary>
    public class Joystick : GH_Component
    {
        #region Properties
        /// <summary>
        /// Stick coordinates along the plane's X and Y axes. They always drive Direction and
        /// Amplitude, and they drive Position only when AutoReturnToCenter is off, scaled there by
        /// MaxRadius.
        /// </summary>
        public double StickX = 0.0;
        public double StickY = 0.0;
        /// <summary>
        /// Offset in plane units that becomes Position when AutoReturnToCenter is on, used without
        /// MaxRadius scaling. In this class only Reset sets it back to zero.
        /// </summary>
        public double AccumulatedX = 0.0;
        public double AccumulatedY = 0.0;

        /// <summary>
        /// Both flags are saved to file and toggled from the context menu. Of the two, only
        /// AutoReturnToCenter changes what SolveInstance computes.
        /// </summary>
        public bool AutoReturnToCenter = true;
        public bool OrthogonalOnly = false;
        /// <summary>
        /// Tells which stick component SetAxisLock forces to zero.
        /// </summary>
        public JoystickAxisLock AxisLock = JoystickAxisLock.None;

        /// <summary>
        /// The settings dialog clamps both limits to zero or more after saving. MaxRadius
        /// multiplies the stick only in fixed (non-return) mode.
        /// </summary>
        public double MaxRadius = 50.0;
        public double RateSpeed = 25.0;
        #endregion

        #region Constructor
        public Joystick()
          : base("Navigation | Joystick Controller", "Joystick Controller",
              "Provides an on-screen joystick for directional input via drag-based stick manipulation.",
              "StreetDataInsight", "10 | Utilities")
        {
        }
        #endregion

        #region Specific methods
        /// <summary>
        /// Opens the joystick setup dialog.
        /// </summary>
        public void DisplayJoystickSettings()
        {
            var Dialog = new Joystick_Dialog();
            GH_WindowsFormUtil.CenterFormOnCursor(Dialog, true);
            
            // Load current values
            Dialog.LoadSettings(this);

            // A cancelled dialog returns here, before any undo record or field change.
            if (Dialog.ShowDialog(Instances.DocumentEditor) != DialogResult.OK) return;

            // Record Undo Event before changes
            RecordUndoEvent("Joystick Settings");

            // Save new values
            Dialog.SaveSettings(this);
            
            // Enforce boundaries safety
            if (RateSpeed < 0) RateSpeed = 0;
            if (MaxRadius < 0) MaxRadius = 0;

            // Re-compute and redraw
            ExpireSolution(true);
            Instances.RedrawCanvas();
        }
        #endregion

        #region Context Menus
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            Menu_AppendSeparator(menu);

            // Option 1: Auto Return to Center
            var menuAutoReturn = Menu_AppendItem(menu, "Auto Return To Center", Menu_AutoReturnToCenterClicked, true, AutoReturnToCenter);

            // Option 2: Orthogonal mode
            var menuOrthogonal = Menu_AppendItem(menu, "Orthogonal mode", Menu_OrthogonalOnlyClicked, true, OrthogonalOnly);

            // Option 3: Axis locking
            var menuLockY = Menu_AppendItem(menu, "Lock Y Axis", (s, e) => ToggleAxisLock(JoystickAxisLock.LockX), true, AxisLock == JoystickAxisLock.LockX);
            // The labels and enum values are crossed on purpose. "Lock Y Axis" passes LockX, which
            // zeroes StickX so only Y motion remains, and this item passes LockY, which zeroes
            // StickY. An item shows as checked when AxisLock equals its value.
            var menuLockX = Menu_AppendItem(menu, "Lock X Axis", (s, e) => ToggleAxisLock(JoystickAxisLock.LockY), true, AxisLock == JoystickAxisLock.LockY);

            Menu_AppendSeparator(menu);

            // Option 4: Reset
            Menu_AppendItem(menu, "Reset", Menu_ResetClicked);
        }

        private void Menu_AutoReturnToCenterClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Auto Return To Center");
            AutoReturnToCenter = !AutoReturnToCenter;
            ExpireSolution(true);
        }

        private void Menu_OrthogonalOnlyClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Orthogonal Only");
            OrthogonalOnly = !OrthogonalOnly;
            ExpireSolution(true);
        }

        /// <summary>
        /// Choosing the active lock again clears it to None. Choosing the other lock switches
        /// straight to it. For example, with LockX active, choosing LockY zeroes StickY, and StickX
        /// stays at the zero it already had.
        /// </summary>
        private void ToggleAxisLock(JoystickAxisLock value)
        {
            SetAxisLock(AxisLock == value ? JoystickAxisLock.None : value);
        }

        private void SetAxisLock(JoystickAxisLock value)
        {
            // Returns early so that a repeated choice adds no empty undo step.
            if (AxisLock == value) return;
            RecordUndoEvent("Set Joystick Axis Lock");
            AxisLock = value;

            // Only the stick component is cleared. Accumulated values and the offset they produce
            // are left as they were.
            if (value == JoystickAxisLock.LockX)
                StickX = 0;
            else if (value == JoystickAxisLock.LockY)
                StickY = 0;

            ExpireSolution(true);
            Instances.RedrawCanvas();
        }

        /// <summary>
        /// Clears the stick and the accumulated offset but keeps modes, lock and limits.
        /// </summary>
        private void Menu_ResetClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Reset Joystick");
            StickX = 0;
            StickY = 0;
            AccumulatedX = 0;
            AccumulatedY = 0;
            
            ExpireSolution(true);
            Instances.RedrawCanvas();
        }
        #endregion

        #region Registration / Solve
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Origin", "O", "Origin point of the joystick.", GH_ParamAccess.item, new Point3d(0, 0, 0));
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane that defines the joystick's X and Y directions.", GH_ParamAccess.item, Plane.WorldXY);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Position", "P", "Resulting position of the joystick.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Direction", "D", "Resulting direction of the joystick.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Amplitude", "A", "Resulting amplitude of the joystick.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var origin = Point3d.Origin;
            var plane = Plane.WorldXY;

            // If either input has no data, nothing is output. The defaults registered above
            // usually prevent that.
            if (!DA.GetData(0, ref origin)) return;
            if (!DA.GetData(1, ref plane)) return;

            if (!plane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The connected Plane is not valid.");
                return;
            }

            // Example on WorldXY with MaxRadius 50. With AutoReturnToCenter off and the stick at
            // (0.5, 0), offset is (25, 0, 0). With it on, offset equals (AccumulatedX,
            // AccumulatedY, 0) whatever the stick reads.
            Vector3d offset = AutoReturnToCenter
                ? ProjectToPlane(AccumulatedX, AccumulatedY, plane)
                : ProjectToPlane(StickX, StickY, plane) * MaxRadius;

            // Direction and Amplitude come from the unscaled stick in both modes. A stick at (3,
            // 4) on WorldXY gives amplitude 5 and direction (0.6, 0.8, 0).
            SplitDirectionAndAmplitude(ProjectToPlane(StickX, StickY, plane), out Vector3d direction, out double amplitude);

            DA.SetData(0, origin + offset);
            DA.SetData(1, direction);
            DA.SetData(2, amplitude);
        }

        private static Vector3d ProjectToPlane(double localX, double localY, Plane plane)
        {
            // Returns a vector only. The plane's origin is ignored, and the caller adds the Origin
            // input instead.
            return localX * plane.XAxis + localY * plane.YAxis;
        }

        private static void SplitDirectionAndAmplitude(Vector3d pushVector, out Vector3d direction, out double amplitude)
        {
            amplitude = pushVector.Length;
            // The threshold avoids dividing by a near-zero length, so a centred stick gives a zero
            // direction rather than NaN components.
            direction = amplitude > 1e-9 ? pushVector / amplitude : Vector3d.Zero;
        }
        #endregion

        #region Serialization
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetDouble("StickX", StickX);
            writer.SetDouble("StickY", StickY);
            writer.SetDouble("AccumulatedX", AccumulatedX);
            writer.SetDouble("AccumulatedY", AccumulatedY);
            writer.SetBoolean("AutoReturnToCenter", AutoReturnToCenter);
            writer.SetBoolean("OrthogonalOnly", OrthogonalOnly);
            // The lock is stored as its integer value, and Read checks that integer against the
            // enum.
            writer.SetInt32("AxisLock", (int)AxisLock);
            writer.SetDouble("MaxRadius", MaxRadius);
            writer.SetDouble("RateSpeed", RateSpeed);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Temporary values
            double dVal = 0;
            // Each TryGet only assigns its field when the key exists, so a file missing a key
            // keeps the current field value.
            bool boolVal = false;
            int intVal = 0;

            if (reader.TryGetDouble("StickX", ref dVal)) StickX = dVal;
            if (reader.TryGetDouble("StickY", ref dVal)) StickY = dVal;
            if (reader.TryGetDouble("AccumulatedX", ref dVal)) AccumulatedX = dVal;
            if (reader.TryGetDouble("AccumulatedY", ref dVal)) AccumulatedY = dVal;

            if (reader.TryGetBoolean("AutoReturnToCenter", ref boolVal)) AutoReturnToCenter = boolVal;
            if (reader.TryGetBoolean("OrthogonalOnly", ref boolVal)) OrthogonalOnly = boolVal;

            // Seeding intVal with the current lock, together with Enum.IsDefined, means an unknown
            // stored integer leaves AxisLock unchanged.
            intVal = (int)AxisLock;
            if (reader.TryGetInt32("AxisLock", ref intVal) && Enum.IsDefined(typeof(JoystickAxisLock), intVal))
                AxisLock = (JoystickAxisLock)intVal;

            if (reader.TryGetDouble("MaxRadius", ref dVal)) MaxRadius = dVal;
            if (reader.TryGetDouble("RateSpeed", ref dVal)) RateSpeed = dVal;
            bool result = base.Read(reader);

            // Called after all fields are loaded so that SyncStick sees the restored values. It is
            // skipped if the attributes are of another type or not yet created.
            if (m_attributes is Joystick_Attributes attrs)
            {
                attrs.SyncStick();
            }
            
            return result;
        }
        #endregion

        #region Appearance & Properties
        public override void CreateAttributes()
        {
            m_attributes = new Joystick_Attributes(this);
        }
        #endregion

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Joystick;

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it stops existing files
        /// from matching this component.
        /// </summary>
        public override Guid ComponentGuid => new("D526B86C-993B-4731-B178-25087F03B41B");
    }
}
