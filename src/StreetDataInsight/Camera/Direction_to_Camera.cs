using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using System.Linq;

namespace StreetDataInsight
{
  /// <summary>
  /// Converts cartesian vectors to camera relative angles.
  /// </summary>
  public class Direction_to_Camera : GH_Component
  {
    /// <summary>
    /// Initializes a new instance of the Direction_to_Camera class.
    /// </summary>
    public Direction_to_Camera()
      : base("Camera | Direction to Camera", "Direction to Camera", "Converts cartesian vectors to camera relative angles (Heading, Pitch, Roll).", "StreetDataInsight", "10 | Utilities")
    {
    }

    /// <summary>
    /// Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddVectorParameter("Forward", "Fwd", "Camera direction vector.", GH_ParamAccess.item);
      pManager.AddVectorParameter("Up", "Up", "Camera up vector (mainly affects Roll).", GH_ParamAccess.item, new Vector3d(0, 0, 1));
      pManager.AddVectorParameter("North", "North", "North reference vector.", GH_ParamAccess.item, new Vector3d(0, 1, 0));

      pManager[0].Optional = true;
    }

    /// <summary>
    /// Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddVectorParameter("Camera", "Camera", "Camera orientation as Vector (X=Heading, Y=Pitch, Z=Roll).", GH_ParamAccess.item);
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
    /// to store data in output parameters.</param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // Initialize inputs with defaults
      Vector3d direction = Vector3d.Zero; // Empty
      Vector3d up = Vector3d.Zero; // Empty
      Vector3d north = Vector3d.Zero; // Empty

      // Get inputs
      if (!DA.GetData(0, ref direction)) return;
      if (!DA.GetData(1, ref up)) return;
      if (!DA.GetData(2, ref north)) return;

      // Normalize vectors to ensure unit vectors
      direction.Unitize();
      up.Unitize();
      north.Unitize();

      // Calculate heading, pitch, and roll from direction
      double heading, pitch, roll;
      DirectionToOrientation(direction, up, north, out heading, out pitch, out roll);

      // Convert to vector for output (using X=heading, Y=pitch, Z=roll)
      // Note: This is a non-standard use of a Vector3d output - users will need to extract components
      Vector3d orientation = new Vector3d(heading, pitch, roll);

      // Set output
      DA.SetData(0, orientation);
    }

    // Vector dot product function
    private double VecDot(double[] a, double[] b)
    {
      return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }

    // Vector cross product function
    private double[] VecCross(double[] a, double[] b)
    {
      return new double[]
      {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0]
      };
    }

    // Vector length function
    private double VecNorm(double[] v)
    {
      return Math.Sqrt(VecDot(v, v));
    }

    // Normalize a vector to unit length
    private double[] VecNormalize(double[] v)
    {
      double len = VecNorm(v);
      if (len == 0) return new double[] { 0, 0, 0 };
      return new double[] { v[0] / len, v[1] / len, v[2] / len };
    }

    // Calculate camera orientation from direction and up vectors
    private void DirectionToOrientation(Vector3d direction, Vector3d up, Vector3d north,
                                      out double heading, out double pitch, out double roll)
    {
      // Convert Rhino vectors to internal format
      double[] targetDir = new double[] { direction.X, direction.Y, direction.Z };
      double[] upVec = new double[] { up.X, up.Y, up.Z };
      double[] northVec = new double[] { north.X, north.Y, north.Z };

      // World up vector (Z is up)
      double[] zAxis = new double[] { 0, 0, 1 };

      // Calculate right vector (orthogonal to direction and up)
      double[] right = VecCross(upVec, targetDir);
      right = VecNormalize(right);

      // Recalculate proper up vector orthogonal to direction and right
      upVec = VecCross(targetDir, right);
      upVec = VecNormalize(upVec);

      // For heading, project the target direction onto the XY plane
      double[] projDir = new double[] { targetDir[0], targetDir[1], 0 };

      if (VecNorm(projDir) > 1e-8)
      {
        projDir = VecNormalize(projDir);
        // Calculate angle between North vector and projected direction
        double dotProduct = VecDot(northVec, projDir);
        dotProduct = Math.Max(-1.0, Math.Min(1.0, dotProduct)); // Clamp to prevent floating point errors

        heading = Math.Acos(dotProduct) * 180.0 / Math.PI;

        // Use cross product to determine if heading is positive or negative
        double[] cross = VecCross(northVec, projDir);
        if (cross[2] > 0) heading = -heading;
      }
      else
      {
        // Looking straight up or down, heading is undefined - set to 0
        heading = 0.0;
      }

      // Calculate pitch: angle between the XY plane and the direction
      double sinPitch = targetDir[2];
      double cosPitch = Math.Sqrt(targetDir[0] * targetDir[0] + targetDir[1] * targetDir[1]);

      pitch = Math.Atan2(sinPitch, cosPitch) * 180.0 / Math.PI;

      // Calculate roll
      // Horizontal vector perpendicular to targetDir
      double[] rollOrtho = VecCross(zAxis, targetDir);

      if (VecNorm(rollOrtho) > 1e-8)
      {
        rollOrtho = VecNormalize(rollOrtho);
        // Compute angle between right and rollOrtho
        double dotProduct = VecDot(rollOrtho, right);
        dotProduct = Math.Max(-1.0, Math.Min(1.0, dotProduct));  // Clamp

        roll = Math.Acos(dotProduct) * 180.0 / Math.PI;

        // Determine sign of the roll with a second cross product
        double[] crossRoll = VecCross(rollOrtho, right);
        if (VecDot(crossRoll, targetDir) > 0) roll = -roll;
      }
      else
      {
        // targetDir is nearly aligned with z-axis, establish roll relative to North
        double[] northVec2 = new double[] { 0, 1, 0 };
        double[] projNorth = VecCross(zAxis, northVec2);
        projNorth = VecNormalize(projNorth);

        // Project "right" onto the plane orthogonal to targetDir
        double[] uProj = new double[3];
        double proj = VecDot(right, targetDir);
        for (int i = 0; i < 3; i++) uProj[i] = right[i] - proj * targetDir[i];
        uProj = VecNormalize(uProj);

        double dotProduct = VecDot(projNorth, uProj);
        dotProduct = Math.Max(-1.0, Math.Min(1.0, dotProduct));

        roll = Math.Acos(dotProduct) * 180.0 / Math.PI;

        double[] cross = VecCross(projNorth, uProj);
        if (VecDot(cross, targetDir) < 0) roll = -roll;
      }
    }

    /// <summary>
    /// The Exposure property controls where in the panel a component icon 
    /// will appear. There are seven possible locations (primary to septenary), 
    /// each of which can be combined with the GH_Exposure.obscure flag, which 
    /// ensures the component will only be visible on panel dropdowns.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override bool IsPreviewCapable => true;

    /// <summary>
    /// Provides an Icon for every component that will be visible in the User Interface.
    /// Icons need to be 24x24 pixels.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Properties.Resources.Dir2Camera; 

    /// <summary>
    /// Each component must have a unique Guid to identify it. 
    /// It is vital this Guid doesn't change otherwise old ghx files 
    /// that use the old ID will partially fail during loading.
    /// </summary>
    public override Guid ComponentGuid
    {
      get { return new Guid("3C9B8825-5360-4DDF-AD91-EA4A396A190A"); }
    }
  }
}
