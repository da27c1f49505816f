using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Render;
using Grasshopper.Kernel.Types;

namespace StreetDataInsight
{
    public class Bitmap_Material_Creator : GH_Component
    {
        private string _cachedImgPath;
        private GH_Material _cachedMaterial;
        private string _cachedBoundData;
        private Surface _cachedSurface;

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public Bitmap_Material_Creator()
            : base("Utilities | Bitmap Warp Viewer", "Bitmap Warp Viewer",
                "Builds a display material from a bitmap image and constructs a surface from a boundary curve with automatically aligned UV mapping.",
                "StreetDataInsight", "10 | Utilities")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(), "Image", "Img", "Path to the image file.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bound", "Bnd", "Boundary curve to create the surface.", GH_ParamAccess.item);
            // Make both inputs optional
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Surface", "Srf", "Surface created from the boundary curve with aligned UV coordinates.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Material", "Mat", "Display material with the image texture.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Step 1: Retrieve input parameters
            string imgPath = null;
            Curve bndCurve = null;

            DA.GetData(0, ref imgPath);
            DA.GetData(1, ref bndCurve);

            // Initialize outputs with cached values
            GH_Material material = _cachedMaterial;
            Surface surface = _cachedSurface;

            // Step 2: Process image file
            if (imgPath != _cachedImgPath && !string.IsNullOrEmpty(imgPath))
            {
                if (!System.IO.File.Exists(imgPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Image file does not exist: {imgPath}");
                    return;
                }

                try
                {
                    // Create a material with the image texture
                    Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document.");
                        return;
                    }

                    // Create a new material in the document
                    int materialIndex = doc.Materials.Add();
                    Rhino.DocObjects.Material docMaterial = doc.Materials[materialIndex];
                    
                    // Create texture and set it
                    Rhino.DocObjects.Texture texture = new Rhino.DocObjects.Texture();
                    texture.FileName = imgPath;
                    docMaterial.SetTexture(texture, TextureType.Bitmap);
                    docMaterial.CommitChanges();

                    // Convert to display material
                    RenderMaterial renderMaterial = RenderMaterial.CreateBasicMaterial(docMaterial, doc);
                    material = new GH_Material(renderMaterial);
                    
                    // Update cache
                    _cachedImgPath = imgPath;
                    _cachedMaterial = material;
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error processing image: {ex.Message}");
                    return;
                }
            }
            else if (string.IsNullOrEmpty(imgPath))
            {
                // Clear cache if image input is removed
                _cachedImgPath = null;
                _cachedMaterial = null;
                material = null;
            }

            // Check if boundary curve data has changed
            string currentBoundData = bndCurve != null ? GetCurveHash(bndCurve) : null;
            
            if (currentBoundData != _cachedBoundData && bndCurve != null)
            {
                try
                {
                    // First check if curve is planar
                    Plane testPlane;
                    if (!bndCurve.TryGetPlane(out testPlane, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Boundary curve is not planar.");
                        return;
                    }
                    
                    // Extract the 4 boundary curves from the input
                    Curve[] segments = bndCurve.DuplicateSegments();
                    
                    // Ensure we have exactly 4 segments
                    if (segments == null || segments.Length != 4)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Boundary curve must have exactly 4 segments.");
                        return;
                    }
                    
                    // Separate segments into opposite pairs
                    List<Curve> uCurves = new List<Curve> { segments[0], segments[2] }; // Opposite pairs
                    List<Curve> vCurves = new List<Curve> { segments[1], segments[3] }; // Opposite pairs
                    
                    // Reverse the order of the V curves
                    vCurves.Reverse();
                    
                    // Create a network surface using the opposite pairs of curves
                    int error;
                    double tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
                    double angleTolerance = Rhino.RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
                    Surface networkSurface = NurbsSurface.CreateNetworkSurface(
                        uCurves, 
                        1, // U start continuity
                        1, // U end continuity
                        vCurves, 
                        1, // V start continuity
                        1, // V end continuity
                        tolerance, // Edge tolerance
                        tolerance,   // Interior tolerance
                        angleTolerance,  // Angle tolerance
                        out error
                    );
                    
                    if (networkSurface != null && error == 0)
                    {
                        // Store the constructed surface
                        surface = networkSurface;
                        _cachedBoundData = currentBoundData;
                        _cachedSurface = surface;
                    }
                    else
                    {
                        string errorMessage = GetNetworkSurfaceErrorMessage(error);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Could not create network surface. {errorMessage}");
                    }
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error creating surface: {ex.Message}");
                }
            }
            else if (bndCurve == null)
            {
                // Clear cache if boundary curve input is removed
                _cachedBoundData = null;
                _cachedSurface = null;
                surface = null;
            }

            // Set outputs
            DA.SetData(0, surface);
            DA.SetData(1, material);
        }

        /// <summary>
        /// Gets a human-readable error message for network surface creation errors
        /// </summary>
        private string GetNetworkSurfaceErrorMessage(int error)
        {
            switch (error)
            {
                case 0:
                    return "Success";
                case 1:
                    return "Curve sorter failed";
                case 2:
                    return "Network initializing failed";
                case 3:
                    return "Failed to build surface";
                case 4:
                    return "Network surface is not valid";
                default:
                    return $"Unknown error code: {error}";
            }
        }

        /// <summary>
        /// Generates a hash string for a curve to detect changes efficiently
        /// </summary>
        private string GetCurveHash(Curve curve)
        {
            Polyline polyline;
            if (curve.TryGetPolyline(out polyline))
            {
                // For polylines, use vertices
                List<Point3d> vertices = polyline.ToList();
                // Remove duplicate last vertex if the polyline is closed
                if (vertices.Count > 1 && vertices[0].DistanceTo(vertices[vertices.Count - 1]) < 1e-6)
                {
                    vertices.RemoveAt(vertices.Count - 1);
                }
                return string.Join("|", vertices.Select(p => $"{p.X:F6},{p.Y:F6},{p.Z:F6}"));
            }
            else
            {
                // For other curve types, use divided parameter points
                Point3d[] divPoints;
                curve.DivideByCount(20, true, out divPoints);
                
                if (divPoints != null)
                {
                    return string.Join("|", divPoints.Select(p => $"{p.X:F6},{p.Y:F6},{p.Z:F6}"));
                }
                else
                {
                    // Fallback: use the curve's hash code
                    return curve.GetHashCode().ToString();
                }
            }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.CustomMaterial;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f2c009e-efe7-4abf-8a61-bc106e63bba9");
    }
}
