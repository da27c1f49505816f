/*
 * Splits a mesh into one sub-mesh per camera using a per-face origin index, and gives each
 * sub-mesh equirectangular texture coordinates measured from its own camera's position and
 * heading/pitch/roll. SolveInstance reads the inputs and pads the optional orientation and image
 * lists to the camera count. It then builds one inverse rotation per camera and sorts face indices
 * into a bucket per camera, sending out-of-range indices to an occluded bucket. Each bucket is
 * copied into a new mesh whose faces own their vertices, so per-face seam unwrapping of U never
 * disturbs neighbouring faces. The Mesh, Camera Index, Face Count and Image Path outputs stay
 * aligned by camera index.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component with no fields; all state lives in SolveInstance locals, and the
    /// helpers work only on the arguments passed to them.
    /// </summary>
    public class MultiViewMapping : GH_Component
    {
        /// <summary>
        /// Base arguments are the name, nickname, description, tab and panel under which the
        /// component appears on the toolbar.
        /// </summary>
        public MultiViewMapping()
            : base("Analysis | Multi View Mapping", "Multi View Mapping",
                   "Calculates equirectangular UV projection per camera and returns one UV-mapped sub-mesh per origin, ready for per-material assignment.",
                   "StreetDataInsight", "09 | Analysis") { }

        // ── Inputs ────────────────────────────────────────────────────────────────
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Faces are matched to index entries purely by position, so this should be the same
            // mesh the index list was computed on.
            pManager.AddMeshParameter("Mesh", "M",
                "Subdivided mesh from SphericalIsovist (RemeshedMesh output).",
                GH_ParamAccess.item);

            // Must hold exactly one entry per mesh face; any value outside 0..originCount-1, not
            // only -1, is treated as occluded.
            pManager.AddIntegerParameter("Index", "Idx",
                "Assigned origin index per face from SphericalIsovist (-1 = occluded).",
                GH_ParamAccess.list);

            // List order defines camera indices: entry i is the camera that face index value i
            // refers to, and it also fixes the order of every list output.
            pManager.AddPointParameter("Origins", "O",
                "Camera positions — must match the Origins list used in SphericalIsovist.",
                GH_ParamAccess.list);

            // Angles are in degrees; when fewer vectors than origins are given, the missing
            // cameras get (0,0,0).
            pManager.AddVectorParameter("Camera", "Camera",
                "Camera orientation per origin as Vector3d(Heading°, Pitch°, Roll°). " +
                "Heading = yaw around World-Z. Pitch = tilt around local-X. Roll = roll around local-Y. " +
                "HPR(0,0,0) points the camera toward +Y (North). One vector per camera.",
                GH_ParamAccess.list);

            pManager.AddBooleanParameter("Occluded", "Occl",
                "If true, outputs an extra sub-mesh at index [originCount] with faces that are occluded from all cameras (UV = 0,0).",
                GH_ParamAccess.item, false);

            // Paths are passed through to the Image Path output as strings; the component never
            // opens the files.
            pManager.AddParameter(new Param_FilePath(), "Images", "Img",
                "Optional list of equirectangular photo paths, one per camera, in the same order as Origins. " +
                "If provided, output [ImagePath] pairs each sub-mesh with its camera's photo — feed both directly into Human's Custom Preview Materials (Geometry + Diffuse Bitmap).",
                GH_ParamAccess.list);

            // All optional
            pManager[0].Optional = true;
            // Marking every input optional lets the component run with unwired inputs; the three
            // required ones are instead checked in SolveInstance.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        // ── Outputs ───────────────────────────────────────────────────────────────
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Holds one entry per origin, including empty meshes for cameras that received no
            // faces.
            pManager.AddMeshParameter("Mesh", "M",
                "One UV-mapped sub-mesh per camera origin. SubMeshes[i] contains all faces assigned to camera i with equirectangular UV coordinates projected from that camera. Feed each sub-mesh + its corresponding texture to Human.CustomPreviewMaterials or a material assignment node.",
                GH_ParamAccess.list);

            // Each value equals its list position, since one entry is produced per camera in
            // order.
            pManager.AddIntegerParameter("Camera Index", "CamIdx",
                "Camera index corresponding to each output sub-mesh (matches CameraOrigins list).",
                GH_ParamAccess.list);

            // Taken from the camera's face bucket, so it equals the face count of the matching
            // sub-mesh.
            pManager.AddIntegerParameter("Face Count", "FaceCnt",
                "Number of faces in each sub-mesh.",
                GH_ParamAccess.list);

            // Set to an empty mesh when Occluded is false or when no face is occluded.
            pManager.AddMeshParameter("OccludedMesh", "OM",
                "Sub-mesh of faces occluded from all cameras (no UV). Empty mesh if IncludeOccluded = false.",
                GH_ParamAccess.item);

            pManager.AddParameter(new Param_FilePath(), "Image Path", "ImgPath",
                "Photo path corresponding to each output sub-mesh, aligned by index with the [Mesh] output. " +
                "Empty string if no Images input was provided or if that camera has no photo assigned. " +
                "Feed [Mesh] + [Image Path] directly into Custom Preview Materials as paired lists (Geometry = Mesh, Diffuse Bitmap = Image Path).",
                GH_ParamAccess.list);
        }

        // ── Solve ─────────────────────────────────────────────────────────────────
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ── Gather inputs ─────────────────────────────────────────────────────
            Mesh mesh = null;
            var faceIndices = new List<int>();
            var cameraOrigins = new List<Point3d>();
            var cameraHPR = new List<Vector3d>();
            var imagePaths = new List<string>();
            bool includeOccluded = false;

            // Each of these three flags is true only when the value was read and is non-null or
            // non-empty.
            bool gotMesh = DA.GetData(0, ref mesh) && mesh != null;
            bool gotIndex = DA.GetDataList(1, faceIndices) && faceIndices.Count > 0;
            bool gotOrigins = DA.GetDataList(2, cameraOrigins) && cameraOrigins.Count > 0;

            // A missing mesh, index list or origin list ends the solve silently, with no message
            // and no outputs.
            if (!gotMesh || !gotIndex || !gotOrigins) return;

            DA.GetDataList(3, cameraHPR);       // optional — may be empty
            DA.GetData(4, ref includeOccluded);
            DA.GetDataList(5, imagePaths);   // optional

            // originCount sets the length of every per-camera list from here on, including the
            // padded HPR and image lists.
            int originCount = cameraOrigins.Count;
            int meshFaceCount = mesh.Faces.Count;

            // Faces are matched to index entries by position, so a length mismatch would assign
            // faces to the wrong cameras or read past the list; the solve stops with an error
            // instead.
            if (faceIndices.Count != meshFaceCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"FaceOriginIndex tiene {faceIndices.Count} entradas pero la mesh tiene {meshFaceCount} caras. " +
                    "Deben coincidir exactamente.");
                return;
            }

            // Default HPR to zero-vector (→ all-zero rotation, camera aimed down +Y) per camera
            while (cameraHPR.Count < originCount) cameraHPR.Add(new Vector3d(0, 0, 0));

            // Default image paths to empty strings
            if (imagePaths.Count > 0 && imagePaths.Count != originCount)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Images tiene {imagePaths.Count} rutas pero hay {originCount} cámaras. " +
                    "Se completará/recortará por índice — revisa el orden respecto a Origins.");
            while (imagePaths.Count < originCount) imagePaths.Add("");

            // ── Pre-compute inverse rotation matrices per camera ──────────────────
            var camInvRot = BuildCameraInverseRotations(cameraHPR, originCount);

            // ── Extract sub-mesh per camera ───────────────────────────────────────
            var subMeshLists = new List<int>[originCount];
            // Every camera gets a list, even an empty one, so later indexing by camera never meets
            // null.
            for (int i = 0; i < originCount; i++) subMeshLists[i] = new List<int>();

            var occludedFaceList = new List<int>();

            // Single pass over all faces; each face lands in exactly one list, in ascending face
            // order.
            for (int fi = 0; fi < meshFaceCount; fi++)
            {
                int originIdx = faceIndices[fi];

                // Example with 3 origins: values 0, 1 and 2 go to those cameras, while -1 and 3
                // both go to the occluded list.
                if (originIdx >= 0 && originIdx < originCount)
                    subMeshLists[originIdx].Add(fi);
                else
                    occludedFaceList.Add(fi);
            }

            // ── Build output sub-meshes ───────────────────────────────────────────
            var outMeshes = new List<Mesh>();
            // Four parallel lists, filled in lockstep in the loop below.
            var outIndices = new List<int>();
            var outCounts = new List<int>();
            var outImagePaths = new List<string>();

            for (int i = 0; i < originCount; i++)
            {
                var faces = subMeshLists[i];
                // Empty buckets still add a camera index, a zero count and an image path, so the
                // four lists keep equal length.
                if (faces.Count == 0)
                {
                    // Still output an empty mesh so list indices stay aligned
                    outMeshes.Add(new Mesh());
                    outIndices.Add(i);
                    outCounts.Add(0);
                    // Image entries past originCount are never read, because this loop runs only
                    // to originCount.
                    outImagePaths.Add(imagePaths[i]);
                    continue;
                }

                // The camera's own origin and inverse rotation are passed, so UVs are measured
                // from that camera alone.
                Mesh sub = ExtractSubMeshWithUV(mesh, faces, cameraOrigins[i], camInvRot[i]);

                outMeshes.Add(sub);
                outIndices.Add(i);
                outCounts.Add(faces.Count);
                outImagePaths.Add(imagePaths[i]);
            }

            // ── Occluded sub-mesh (optional) ──────────────────────────────────────
            var occludedMesh = new Mesh();
            if (includeOccluded && occludedFaceList.Count > 0)
                occludedMesh = ExtractSubMeshNoUV(mesh, occludedFaceList);

            // ── Outputs ───────────────────────────────────────────────────────────
            DA.SetDataList(0, outMeshes);
            DA.SetDataList(1, outIndices);
            DA.SetDataList(2, outCounts);
            // Output slots follow the order registered in RegisterOutputParams.
            DA.SetData(3, occludedMesh);
            DA.SetDataList(4, outImagePaths);

            // ── Diagnostic summary ────────────────────────────────────────────────
            string dbg = $"DEBUG MultiViewMapping | {originCount} cámaras | {meshFaceCount} caras totales\n";
            // The summary is posted as a Remark on every solve that gets this far, listing face
            // count, HPR and image per camera.
            for (int i = 0; i < originCount; i++)
            {
                string imgLabel = string.IsNullOrEmpty(imagePaths[i]) ? "(sin imagen)" : imagePaths[i];
                dbg += $"  Cámara {i}: {subMeshLists[i].Count} caras | HPR {cameraHPR[i]} | Imagen: {imgLabel}\n";
            }
            dbg += $"  Ocluidas: {occludedFaceList.Count} caras\n";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, dbg);
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        /// <summary>
        /// Pre-computes the inverse rotation matrix for every camera.
        /// Computing it once per camera avoids repeated inversion inside the vertex loop.
        /// </summary>
        private Transform[] BuildCameraInverseRotations(List<Vector3d> hprList, int count)
        {
            var result = new Transform[count];

            for (int i = 0; i < count; i++)
            {
                var hpr = hprList[i];

                // Degrees to radians, e.g. a heading of 90 becomes π/2.
                double heading = hpr.X * Math.PI / 180.0;
                double pitch = hpr.Y * Math.PI / 180.0;
                double roll = hpr.Z * Math.PI / 180.0;

                // Each rotation is about a fixed world axis through the origin, so it acts only on
                // direction; position is handled by subtracting the camera origin in
                // EquirectangularUV.
                var rz = Transform.Rotation(heading, Vector3d.ZAxis, Point3d.Origin);
                var rx = Transform.Rotation(pitch, Vector3d.XAxis, Point3d.Origin);
                var ry = Transform.Rotation(roll, Vector3d.YAxis, Point3d.Origin);

                // RhinoCommon applies the right-hand transform first, so heading about Z acts
                // first, then pitch about X, then roll about Y; reordering changes the result
                // whenever more than one angle is non-zero.
                Transform forward = ry * rx * rz;
                // The inverse is what EquirectangularUV applies, turning a world-space ray into
                // the camera frame before angles are read.
                forward.TryGetInverse(out Transform inv);
                result[i] = inv;
            }

            return result;
        }

        /// <summary>
        /// Extracts a sub-mesh from <paramref name="source"/> keeping only the listed
        /// face indices, re-indexes vertices, and computes equirectangular UV coordinates
        /// from the given camera origin and its pre-computed inverse rotation.
        /// </summary>
        private Mesh ExtractSubMeshWithUV(
            Mesh source,
            List<int> faceIndices,
            Point3d cameraOrigin,
            Transform camInvRot)
        {
            // Max unique vertices: 4 per face (split quads have no shared verts)
            var sub = new Mesh();
            sub.Vertices.Capacity = faceIndices.Count * 4;
            sub.Faces.Capacity = faceIndices.Count;

            // Vertices are copied per face rather than shared, so seam adjustment of U on one face
            // cannot alter a neighbouring face's coordinates.
            foreach (int fi in faceIndices)
            {
                MeshFace face = source.Faces[fi];

                // --- Triangle ---
                if (face.IsTriangle)
                {
                    // vc is the index the first copied corner will get; the face is then built
                    // from vc..vc+2.
                    int vc = sub.Vertices.Count;
                    Point3d p0 = source.Vertices[face.A];
                    Point3d p1 = source.Vertices[face.B];
                    Point3d p2 = source.Vertices[face.C];
                    sub.Vertices.Add(p0);
                    sub.Vertices.Add(p1);
                    sub.Vertices.Add(p2);
                    // One texture coordinate is added per vertex, in the same order, keeping the
                    // vertex and coordinate lists index-aligned.
                    sub.TextureCoordinates.Add(EquirectangularUV(p0, cameraOrigin, camInvRot));
                    sub.TextureCoordinates.Add(EquirectangularUV(p1, cameraOrigin, camInvRot));
                    sub.TextureCoordinates.Add(EquirectangularUV(p2, cameraOrigin, camInvRot));
                    // Runs after all the face's coordinates exist and before the face is added; it
                    // only adjusts this face's entries.
                    UnwrapSeam(sub, vc, 3);
                    sub.Faces.AddFace(vc, vc + 1, vc + 2);
                    continue;
                }

                // --- Quad ---
                {
                    // Any face that is not a triangle is handled as a quad with D as its fourth
                    // corner.
                    int vc = sub.Vertices.Count;
                    Point3d p0 = source.Vertices[face.A];
                    Point3d p1 = source.Vertices[face.B];
                    Point3d p2 = source.Vertices[face.C];
                    Point3d p3 = source.Vertices[face.D];
                    sub.Vertices.Add(p0);
                    sub.Vertices.Add(p1);
                    sub.Vertices.Add(p2);
                    sub.Vertices.Add(p3);
                    sub.TextureCoordinates.Add(EquirectangularUV(p0, cameraOrigin, camInvRot));
                    sub.TextureCoordinates.Add(EquirectangularUV(p1, cameraOrigin, camInvRot));
                    sub.TextureCoordinates.Add(EquirectangularUV(p2, cameraOrigin, camInvRot));
                    sub.TextureCoordinates.Add(EquirectangularUV(p3, cameraOrigin, camInvRot));
                    UnwrapSeam(sub, vc, 4);
                    sub.Faces.AddFace(vc, vc + 1, vc + 2, vc + 3);
                }
            }

            // Because no vertex is shared between faces, each vertex normal follows only its own
            // face, giving flat shading.
            sub.Normals.ComputeNormals();
            sub.FaceNormals.ComputeFaceNormals();

            return sub;
        }

        /// <summary>
        /// Keeps the U values of one face continuous when its corners lie on both
        /// sides of the longitude seam, by moving each within half a turn of the first corner's.
        /// </summary>
        private static void UnwrapSeam(Mesh sub, int start, int count)
        {
            // The first corner is the reference; others are shifted by a whole turn when more than
            // 0.5 away. Example: corners at U 0.95 and 0.05 differ by 0.9, so the second becomes
            // 1.05 and the face spans 0.95–1.05 instead of stretching across the whole image.
            float firstU = sub.TextureCoordinates[start].X;
            for (int k = start + 1; k < start + count; k++)
            {
                Point2f t = sub.TextureCoordinates[k];
                // The resulting U can lie outside 0..1, since this runs after the clamp in
                // EquirectangularUV.
                if (t.X - firstU > 0.5f) sub.TextureCoordinates[k] = new Point2f(t.X - 1f, t.Y);
                else if (firstU - t.X > 0.5f) sub.TextureCoordinates[k] = new Point2f(t.X + 1f, t.Y);
            }
        }

        /// <summary>
        /// Converts a world-space vertex to equirectangular UV coordinates
        /// by transforming the view ray into the camera's local coordinate space
        /// before computing longitude / latitude.
        /// </summary>
        private Point2f EquirectangularUV(Point3d vertex, Point3d cameraOrigin, Transform camInvRot)
        {
            // Direction from camera to vertex — must not be zero length
            var world = vertex - cameraOrigin;
            // A vertex at the camera position has no direction, so it gets the image centre (0.5,
            // 0.5).
            if (world.Length < 1e-10)
                return new Point2f(0.5f, 0.5f);

            // Transform ray from world space into camera local space
            world.Transform(camInvRot);

            // Longitude: angle around vertical axis → [0, 1]
            // Latitude: angle from horizon → [0, 1]
            double longitude = Math.Atan2(world.X, world.Y); // X-right, Y-forward convention
            // Clamping the ratio keeps Asin defined when rounding pushes |Z|/length just past 1.
            double latitude = Math.Asin(Math.Max(-1, Math.Min(1, world.Z / world.Length)));

            // Atan2 returns −π..π, so U spans 0..1 with forward at 0.5: local (0,1,0) gives 0.5,
            // (1,0,0) gives 0.75, (-1,0,0) gives 0.25 and (0,-1,0) gives 1.0.
            float u = (float)(longitude / (2.0 * Math.PI) + 0.5);
            // A horizontal ray gives 0.5; straight up gives Asin(1) = π/2, so V = 1.0.
            float v = (float)(0.5 + latitude / Math.PI);  // V=1 at zenith, V=0 at nadir

            // Clamp to valid range
            u = (float)Math.Max(0.0, Math.Min(1.0, u));
            v = (float)Math.Max(0.0, Math.Min(1.0, v));

            return new Point2f(u, v);
        }

        /// <summary>
        /// Extracts a sub-mesh without UV coordinates — used for occluded faces.
        /// </summary>
        private Mesh ExtractSubMeshNoUV(Mesh source, List<int> faceIndices)
        {
            // Copies vertices per face the same way as ExtractSubMeshWithUV, and gives each corner
            // a (0,0) coordinate so the coordinate count matches the vertex count.
            var sub = new Mesh();
            sub.Vertices.Capacity = faceIndices.Count * 4;
            sub.Faces.Capacity = faceIndices.Count;

            foreach (int fi in faceIndices)
            {
                MeshFace face = source.Faces[fi];
                int vc = sub.Vertices.Count;

                if (face.IsTriangle)
                {
                    sub.Vertices.Add(source.Vertices[face.A]);
                    sub.Vertices.Add(source.Vertices[face.B]);
                    sub.Vertices.Add(source.Vertices[face.C]);
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.Faces.AddFace(vc, vc + 1, vc + 2);
                }
                else
                {
                    sub.Vertices.Add(source.Vertices[face.A]);
                    sub.Vertices.Add(source.Vertices[face.B]);
                    sub.Vertices.Add(source.Vertices[face.C]);
                    sub.Vertices.Add(source.Vertices[face.D]);
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.TextureCoordinates.Add(new Point2f(0, 0));
                    sub.Faces.AddFace(vc, vc + 1, vc + 2, vc + 3);
                }
            }

            // Only vertex normals are computed here; face normals are not, unlike in the UV
            // variant.
            sub.Normals.ComputeNormals();
            return sub;
        }

        public override bool IsPreviewCapable => true;
        /// <summary>
        /// Places the component in the third group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => StreetDataInsight.Properties.Resources.MultiView;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C3909397-1281-4E08-BD29-279DEBC806E4");
    }
}
