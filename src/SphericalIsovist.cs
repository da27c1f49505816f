/*
 * Meshes the input breps into one mesh and refines it by repeated subdivision (at most eight
 * passes) toward the Size edge length. For each face, it casts a ray toward every origin and
 * assigns the face to the nearest origin with a clear line of sight. Nothing runs or is output
 * unless Run is true. Origins get colors from evenly spaced hues. A face with no clear origin gets
 * index -1, visibility 0 and black. Outputs are the refined mesh, a per-face colored copy of it,
 * index and visibility lists in face order, the origin colors, and a remark that counts faces per
 * origin.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Drawing;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class SphericalIsovist : GH_Component
    {
        public SphericalIsovist()
          : base("Analysis | Spherical Isovist", "Spherical Isovist",
              "Calculates spatial occlusion from multiple spherical viewpoints.",
              "StreetDataInsight", "09 | Analysis")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "B", "Breps.", GH_ParamAccess.list);
            pManager.AddPointParameter("Origins", "O", "Spherical view origins.", GH_ParamAccess.list);

            // Size is the longest edge the remesher aims for. Offset moves each ray start off the
            // face centre toward the origin. Tolerance is how close a hit may come to the origin's
            // distance and still count as unobstructed.
            pManager.AddNumberParameter("Size", "Size", "Mesh subdivision size.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Offset", "Of", "Ray origin offset distance from face center.", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Tolerance", "Tol", "Intersection tolerance.", GH_ParamAccess.item, 0.5);

            // Run defaults to false, and SolveInstance returns before reading any other input
            // while it is false, so outputs stay unset.
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the analysis.", GH_ParamAccess.item, false);

            // Optional inputs
            pManager[0].Optional = true;
            // Breps and Origins are optional so that missing data reaches SolveInstance, which
            // then reports its own error instead of failing at parameter collection.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Subdivided mesh.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Color Mesh", "CM", "Mesh colored by assigned origin.", GH_ParamAccess.item);
            // Index and Visibility have one item per face of the Mesh output, in the same face
            // order.
            pManager.AddIntegerParameter("Index", "Idx", "Assigned origin index per face, -1 if none.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Visibility", "Vis", "1.0 if visible from at least one origin, 0.0 if occluded.", GH_ParamAccess.list);
            // Color has one entry per origin, so an Index value i selects Color item i.
            pManager.AddColourParameter("Color", "Color", "Color assigned to each origin.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            DA.GetData(5, ref run);
            if (!run) return;

            var breps = new List<Brep>();
            var origins = new List<Point3d>();
            double gridSize = 1.0;
            double sampleOffset = 0.5;
            double hitTolerance = 0.5;

            if (!DA.GetDataList(0, breps) || breps.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Se requiere al menos un Brep.");
                return;
            }
            if (!DA.GetDataList(1, origins) || origins.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Se requiere al menos un origen.");
                return;
            }

            DA.GetData(2, ref gridSize);
            DA.GetData(3, ref sampleOffset);
            DA.GetData(4, ref hitTolerance);

            // Size must be positive because every subdivision pass compares edge lengths against
            // it. A non-positive Offset falls back to 0.5 instead of failing, and Tolerance is
            // used as given.
            if (gridSize <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "GridSize debe ser > 0.");
                return;
            }
            if (sampleOffset <= 0.0) sampleOffset = 0.5;

            // ------------------------------------------------------------------
            // 1) COLORES UNICOS (HSL landmark separation)
            // ------------------------------------------------------------------
            int originCount = origins.Count;
            System.Drawing.Color[] originColors = GenerateDistinctColors(originCount);

            // ------------------------------------------------------------------
            // 2) BREPS -> MALLA
            // ------------------------------------------------------------------
            var unifiedMesh = new Mesh();
            var meshingParams = MeshingParameters.Default;

            foreach (var brep in breps)
            {
                // Null or invalid breps, and meshes that fail conversion, are skipped without a
                // message. Only an all-empty result is reported, below.
                if (brep == null || !brep.IsValid) continue;
                var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, meshingParams);
                if (meshes == null) continue;
                foreach (var m in meshes)
                {
                    if (m == null || !m.IsValid) continue;
                    unifiedMesh.Append(m);
                }
            }

            if (unifiedMesh.Faces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Sin caras válidas tras convertir Breps a malla.");
                return;
            }

            // Limpieza obligatoria
            unifiedMesh.Compact();
            // Merges coincident vertices, unifies normals and welds at an angle of pi, which
            // covers every crease angle. A failure here only warns, and the analysis continues on
            // the mesh as it stands.
            try
            {
                unifiedMesh.Vertices.CombineIdentical(true, true);
                unifiedMesh.Compact();
                unifiedMesh.UnifyNormals();
                unifiedMesh.Weld(Math.PI);
                unifiedMesh.Compact();
                unifiedMesh.FaceNormals.ComputeFaceNormals();
                unifiedMesh.Normals.ComputeNormals();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Limpieza: " + ex.Message);
            }

            // After this call, faces that still have an edge longer than gridSize are those that
            // the eight-pass limit did not finish.
            var remeshedMesh = RemeshBySubdivision(unifiedMesh, gridSize);
            if (remeshedMesh == null || remeshedMesh.Faces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Remeshing produjo malla vacía.");
                return;
            }

            // Limpieza obligatoria
            try
            {
                // This second cleanup discards any exception silently, so the raycast may use
                // normals that were not recomputed.
                remeshedMesh.Vertices.CombineIdentical(true, true);
                remeshedMesh.Compact();
                remeshedMesh.FaceNormals.ComputeFaceNormals();
                remeshedMesh.Normals.ComputeNormals();
            }
            catch { }

            // ------------------------------------------------------------------
            // 3) RAYCASTING
            // ------------------------------------------------------------------
            int faceCount = remeshedMesh.Faces.Count;
            var faceCenters = new Point3d[faceCount];
            // Each parallel iteration writes only its own slot of faceCenters, so the array needs
            // no locking.
            Parallel.For(0, faceCount, i => { faceCenters[i] = remeshedMesh.Faces.GetFaceCenter(i); });

            int[] assignedOrigin = new int[faceCount];
            double[] visibilityArray = new double[faceCount];
            System.Drawing.Color[] faceColors = new System.Drawing.Color[faceCount];

            for (int i = 0; i < faceCount; i++)
            {
                assignedOrigin[i] = -1;
                visibilityArray[i] = 0.0;
                faceColors[i] = System.Drawing.Color.Black;
            }

            // Each iteration writes only index i of assignedOrigin, visibilityArray and
            // faceColors, and reads origins, faceCenters and the mesh shared by all iterations.
            Parallel.For(0, faceCount, i =>
            {
                Point3d faceCenter = faceCenters[i];
                int bestOrigin = -1;
                double bestDist = double.MaxValue;

                for (int o = 0; o < originCount; o++)
                {
                    Point3d origin = origins[o];
                    // The vector points from the face centre to the origin, so the ray runs face
                    // to origin.
                    Vector3d toFaceVec = origin - faceCenter;
                    double distFace;
                    Point3d rayStart;

                    // An origin within 1e-10 of the face centre counts as visible at distance 0.
                    // No later origin can beat it, because that would need a distance below 0. If
                    // two origins coincide with the centre, the first one keeps the face.
                    if (toFaceVec.Length > 1e-10)
                    {
                        distFace = toFaceVec.Length;
                        toFaceVec.Unitize();
                        rayStart = faceCenter + toFaceVec * sampleOffset;
                    }
                    else
                    {
                        if (0.0 < bestDist) { bestOrigin = o; bestDist = 0.0; }
                        continue;
                    }

                    // Example: with distFace 10 and Offset 0.5 the ray starts 9.5 from the origin,
                    // which is the length the hit distance is compared with.
                    double distRayToOrigin = rayStart.DistanceTo(origin);
                    Vector3d rayToOriginVec = origin - rayStart;
                    rayToOriginVec.Unitize();
                    var ray = new Ray3d(rayStart, rayToOriginVec);

                    // Umbral visual
                    double hitDist = Intersection.MeshRay(remeshedMesh, ray);
                    bool clearLine;

                    // Only a hit that stops short of the origin by more than the tolerance blocks
                    // the view. Example: with distRayToOrigin 9.5 and Tolerance 0.5, a hit at 9.2
                    // still counts as clear, a hit at 12 lies beyond the origin, and a hit at 8.0
                    // blocks.
                    if (hitDist < 0.0)
                        clearLine = true; // No hit
                    else if (Math.Abs(hitDist - distRayToOrigin) <= hitTolerance)
                        clearLine = true;
                    else if (hitDist > distRayToOrigin)
                        clearLine = true;
                    else
                        clearLine = false;

                    // The nearest visible origin wins by face-to-origin distance. Because the test
                    // is a strict less-than, a tie keeps the lower origin index.
                    if (clearLine && distFace < bestDist)
                    {
                        bestOrigin = o;
                        bestDist = distFace;
                    }
                }

                assignedOrigin[i] = bestOrigin;
                if (bestOrigin >= 0)
                {
                    visibilityArray[i] = 1.0;
                    faceColors[i] = originColors[bestOrigin];
                }
                else
                {
                    visibilityArray[i] = 0.0;
                    faceColors[i] = System.Drawing.Color.Black;
                }
            });

            // ------------------------------------------------------------------
            // 4) MALLA COLOREADA + SALIDA
            // ------------------------------------------------------------------
            var colorMesh = BuildExplodedColoredMesh(remeshedMesh, faceColors);

            DA.SetData(0, remeshedMesh);
            DA.SetData(1, colorMesh);
            DA.SetDataList(2, assignedOrigin);
            DA.SetDataList(3, visibilityArray);
            DA.SetDataList(4, originColors);

            // DEBUG
            int[] debugCount = new int[originCount];
            int noOrigin = 0;
            for (int i = 0; i < faceCount; i++)
            {
                if (assignedOrigin[i] < 0) { noOrigin++; continue; }
                debugCount[assignedOrigin[i]]++;
            }
            var msg = $"DEBUG: {faceCount} caras totales | {noOrigin} sin origen\n";
            for (int i = 0; i < originCount; i++)
                msg += $"  Origen {i}: {debugCount[i]} caras | color {originColors[i]}\n";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, msg);
        }

        // ======================================================================
        // Generador de Colores Únicos en HSL
        // ======================================================================
        private System.Drawing.Color[] GenerateDistinctColors(int count)
        {
            // Hues are spaced 360/count degrees apart from 0, with fixed saturation and lightness.
            // Example: count 3 gives hues 0, 120 and 240. Hues never reach 360, so no two origins
            // share a hue.
            var colors = new System.Drawing.Color[count];
            for (int i = 0; i < count; i++)
            {
                double h = (360.0 / count) * i; // Distribución uniforme en el espectro
                double s = 0.85;                // Saturación alta para landmarks
                double l = 0.55;                // Luminosidad media para visibilidad
                colors[i] = HslToRgb(h, s, l);
            }
            return colors;
        }

        private System.Drawing.Color HslToRgb(double h, double s, double l)
        {
            // Standard HSL-to-RGB conversion: c is chroma, x is the secondary component for the
            // hue's sector, and m lifts all channels to the lightness. Example: h 0, s 0.85, l
            // 0.55 gives c 0.765, x 0 and m 0.1675, which yields RGB 237, 42, 42 after the int
            // casts truncate.
            double c = (1 - Math.Abs(2 * l - 1)) * s;
            double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double m = l - c / 2;
            double r = 0, g = 0, b = 0;

            // Each 60-degree hue band decides which channel gets c, which gets x and which gets 0.
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }

            return System.Drawing.Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }

        // ======================================================================
        // TESELADO CONTROLADO POR TAMAÑO
        // ======================================================================
        private Mesh RemeshBySubdivision(Mesh inputMesh, double gridSize)
        {
            // Works on a duplicate, so the caller's mesh is left unchanged. Each pass halves the
            // edges of every face that is too long, so the eight passes shrink an edge by at most
            // a factor of 256. Example: an edge of 300 with gridSize 1 is still about 1.17 after
            // the last pass.
            var current = inputMesh.DuplicateMesh();
            const int maxPasses = 8;

            for (int pass = 0; pass < maxPasses; pass++)
            {
                int largeCount = 0;
                for (int fi = 0; fi < current.Faces.Count; fi++)
                {
                    if (MaxFaceEdgeLength(current, current.Faces[fi]) > gridSize) largeCount++;
                }
                if (largeCount == 0) break;

                // These counts only preset list capacity. Each large face becomes four faces, and
                // three new vertices per face are assumed, which is the triangle case.
                int estimFaces = current.Faces.Count - largeCount + largeCount * 4;
                int estimVertices = current.Vertices.Count + largeCount * 3;

                current = SubdivideLargeFaces(current, gridSize, estimVertices, estimFaces);
                // Neighbouring split faces each add their own midpoint on a shared edge. Merging
                // identical vertices joins those duplicates so the refined mesh stays connected.
                current.Vertices.CombineIdentical(true, true);
                current.Compact();
                current.FaceNormals.ComputeFaceNormals();
                current.Normals.ComputeNormals();
            }
            return current;
        }

        /// <summary>
        /// Measures AB, BC and CA. For a quad it also measures CD and DA, so the A–C diagonal takes
        /// part. Example: a unit square with gridSize 1.2 is split because its diagonal is about
        /// 1.414.
        /// </summary>
        private double MaxFaceEdgeLength(Mesh mesh, MeshFace f)
        {
            var pA = (Point3d)mesh.Vertices[f.A];
            var pB = (Point3d)mesh.Vertices[f.B];
            var pC = (Point3d)mesh.Vertices[f.C];
            double maxLen = Math.Max(pA.DistanceTo(pB), Math.Max(pB.DistanceTo(pC), pC.DistanceTo(pA)));
            if (f.IsQuad)
            {
                var pD = (Point3d)mesh.Vertices[f.D];
                maxLen = Math.Max(maxLen, Math.Max(pC.DistanceTo(pD), pD.DistanceTo(pA)));
            }
            return maxLen;
        }

        private Mesh SubdivideLargeFaces(Mesh source, double gridSize, int estimVertices, int estimFaces)
        {
            // All source vertices are copied first, so original indices stay valid in the result.
            // Faces within gridSize are copied unchanged. A large triangle becomes three corner
            // triangles plus a middle one. A large quad becomes four quads meeting at its corner
            // average.
            var result = new Mesh();
            result.Vertices.Capacity = estimVertices;
            result.Faces.Capacity = estimFaces;

            foreach (var v in source.Vertices) result.Vertices.Add(v);

            for (int fi = 0; fi < source.Faces.Count; fi++)
            {
                var f = source.Faces[fi];

                if (MaxFaceEdgeLength(source, f) <= gridSize)
                {
                    if (f.IsTriangle) result.Faces.AddFace(f.A, f.B, f.C);
                    else result.Faces.AddFace(f.A, f.B, f.C, f.D);
                    continue;
                }

                var pA = (Point3d)source.Vertices[f.A];
                var pB = (Point3d)source.Vertices[f.B];
                var pC = (Point3d)source.Vertices[f.C];

                int mAB = result.Vertices.Add(MidPoint(pA, pB));
                int mBC = result.Vertices.Add(MidPoint(pB, pC));
                int mCA = result.Vertices.Add(MidPoint(pC, pA));

                if (f.IsTriangle)
                {
                    result.Faces.AddFace(f.A, mAB, mCA);
                    result.Faces.AddFace(mAB, f.B, mBC);
                    result.Faces.AddFace(mCA, mBC, f.C);
                    result.Faces.AddFace(mAB, mBC, mCA);
                }
                else
                {
                    var pD = (Point3d)source.Vertices[f.D];
                    int mCD = result.Vertices.Add(MidPoint(pC, pD));
                    int mDA = result.Vertices.Add(MidPoint(pD, pA));
                    var center = new Point3d((pA.X + pB.X + pC.X + pD.X) * 0.25, (pA.Y + pB.Y + pC.Y + pD.Y) * 0.25, (pA.Z + pB.Z + pC.Z + pD.Z) * 0.25);
                    int idxCenter = result.Vertices.Add(center);

                    // Each quad's corners keep the source winding order A, B, C, D, so the new
                    // faces face the same way as the original.
                    result.Faces.AddFace(f.A, mAB, idxCenter, mDA);
                    result.Faces.AddFace(mAB, f.B, mBC, idxCenter);
                    result.Faces.AddFace(idxCenter, mBC, f.C, mCD);
                    result.Faces.AddFace(mDA, idxCenter, mCD, f.D);
                }
            }
            result.Normals.ComputeNormals();
            result.FaceNormals.ComputeFaceNormals();
            return result;
        }

        private Point3d MidPoint(Point3d a, Point3d b) => new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);

        /// <summary>
        /// Every face gets its own copies of its vertices, so each face shows one flat color
        /// without blending into its neighbours. The result has 3 vertices per triangle and 4 per
        /// quad.
        /// </summary>
        private Mesh BuildExplodedColoredMesh(Mesh source, System.Drawing.Color[] faceColors)
        {
            var result = new Mesh();
            int faceCount = source.Faces.Count;
            result.Vertices.Capacity = faceCount * 4;
            result.Faces.Capacity = faceCount;

            for (int fi = 0; fi < faceCount; fi++)
            {
                var f = source.Faces[fi];
                var c = faceColors[fi];
                int baseIdx = result.Vertices.Count;

                if (f.IsTriangle)
                {
                    result.Vertices.Add(source.Vertices[f.A]); result.Vertices.Add(source.Vertices[f.B]); result.Vertices.Add(source.Vertices[f.C]);
                    result.VertexColors.Add(c); result.VertexColors.Add(c); result.VertexColors.Add(c);
                    result.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2);
                }
                else
                {
                    result.Vertices.Add(source.Vertices[f.A]); result.Vertices.Add(source.Vertices[f.B]); result.Vertices.Add(source.Vertices[f.C]); result.Vertices.Add(source.Vertices[f.D]);
                    result.VertexColors.Add(c); result.VertexColors.Add(c); result.VertexColors.Add(c); result.VertexColors.Add(c);
                    result.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2, baseIdx + 3);
                }
            }
            result.Normals.ComputeNormals();
            return result;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Resources.IsoVist3D;
        public override Guid ComponentGuid => new Guid("061C312F-CF9B-4051-8F27-7A19E6B21793");
    }
}
