using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The street geometry jobs: blocks, crossroads, headings, route cleaning, analysis meshes, paths and times.</summary>
    public class StreetGeometryJobsTests
    {
        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json.Replace('\'', '"'));
            return runner;
        }

        /// <summary>The values of an output, branch by branch.</summary>
        private static List<List<T>> Branches<T>(DocumentRunner r, string id, string output)
        {
            var tree = r.Components[id].Params.Output.First(p => p.NickName == output || p.Name == output).VolatileData;
            return Enumerable.Range(0, tree.PathCount)
                .Select(i => tree.get_Branch(i).Cast<IGH_Goo>().Select(g => g == null ? default : (T)g.ScriptVariable()).ToList()).ToList();
        }

        private static List<T> Items<T>(DocumentRunner r, string id, string output) => Branches<T>(r, id, output).SelectMany(b => b).ToList();

        private static string Poly(params double[] xy) =>
            "{ 'polyline': [" + string.Join(",", Enumerable.Range(0, xy.Length / 2).Select(i => $"[{xy[2 * i]},{xy[2 * i + 1]},0]")) + "] }";

        private static string Closed(params double[] xy) => Poly(xy).Replace("] }", "], 'closed': true }");

        private static double Heading(Vector3d v) => (Math.Atan2(v.X, v.Y) * 180 / Math.PI + 360) % 360;

        // ---------- blocks ----------

        [Fact]
        public void Block4Split_letters_edges_from_the_north_and_closes_an_open_block()
        {
            var r = Run($@"{{ 'components': [ {{ 'id': 'b', 'name': 'StreetData | Block4Split', 'inputs': {{ 'BlkPoly': [
                {Closed(10, 10, 90, 10, 90, 90, 10, 90)}, {Poly(110, 10, 190, 10, 190, 90, 110, 90)}, {Poly(0, 150, 50, 150)} ] }} }} ] }}");
            var mids = Branches<Point3d>(r, "b", "EdgeMidpts");
            Assert.Equal(new[] { "A" }, Branches<string>(r, "b", "BlkLtr")[0]);            // the single segment
            Assert.Equal(new Point3d(25, 150, 0), mids[0][0]);
            Assert.Equal(new[] { new Point3d(50, 90, 0), new Point3d(90, 50, 0), new Point3d(50, 10, 0), new Point3d(10, 50, 0) }, mids[1]);
            Assert.Equal(new[] { new Point3d(150, 90, 0), new Point3d(190, 50, 0), new Point3d(150, 10, 0), new Point3d(110, 50, 0) }, mids[2]);
            Assert.Equal(9, Items<Curve>(r, "b", "BlkEdge").Count);
            Assert.Equal("DrawCurve x9", DocumentRunner.PreviewSummary(r.Components["b"]));
        }

        [Theory]
        [InlineData(true, new[] { 30.0, 120, 210, 300 })]
        [InlineData(false, new[] { 30.0, 300, 210, 120 })]
        public void Block4Split_starts_at_the_edge_nearest_north_and_turns_the_asked_way(bool clockwise, double[] headings)
        {
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            Func<double, double, string> p = (x, y) => $"[{x * c + y * s},{-x * s + y * c},0]";   // a 60 x 40 block turned 30 degrees clockwise
            var r = Run($@"{{ 'components': [ {{ 'id': 'b', 'name': 'StreetData | Block4Split', 'inputs': {{ 'Cw': {clockwise.ToString().ToLower()},
                'BlkPoly': [ {{ 'polyline': [{p(-30, -20)},{p(30, -20)},{p(30, 20)},{p(-30, 20)},{p(-30, -20)}] }} ] }} }} ] }}");
            var mids = Items<Point3d>(r, "b", "EdgeMidpts");
            Assert.Equal(headings, mids.Select(m => Math.Round(Heading(new Vector3d(m)), 6)));
        }

        [Fact]
        public void BlockSelector_picks_blocks_by_index_nearest_point_and_boundary_curve()
        {
            string blocks = $"[{Closed(10, 10, 90, 10, 90, 90, 10, 90)}, {Closed(110, 10, 190, 10, 190, 90, 110, 90)}, {Poly(10, 110, 90, 110, 90, 190)}]";
            var r = Run($@"{{ 'components': [
                {{ 'id': 'i', 'name': 'StreetData | Block Selector', 'inputs': {{ 'BlkPoly': {blocks}, 'Ref': [1, '0', 7] }} }},
                {{ 'id': 'p', 'name': 'StreetData | Block Selector', 'inputs': {{ 'BlkPoly': {blocks}, 'Ref': {{ 'point': [180,20,0] }} }} }},
                {{ 'id': 'c', 'name': 'StreetData | Block Selector', 'inputs': {{ 'BlkPoly': {blocks}, 'Ref': {Closed(0, 0, 200, 0, 200, 60, 0, 60)} }} }} ] }}");
            Assert.Equal(new[] { new Point3d(150, 50, 0), new Point3d(50, 50, 0) }, Items<Point3d>(r, "i", "BlkCe"));
            Assert.Equal("Block_1", r.Components["p"].Message);
            Assert.Equal(new[] { new Point3d(50, 50, 0), new Point3d(150, 50, 0) }, Items<Point3d>(r, "c", "BlkCe"));
            Assert.Contains(r.Messages("c", GH_RuntimeMessageLevel.Warning), m => m.Contains("index 2"));
        }

        // ---------- crossroads and headings ----------

        private const string Cross = "{ 'tree': { '0': [ { 'polyline': [[0,0,0],[100,0,0],[200,0,0]] }, { 'polyline': [[100,-100,0],[100,0,0],[100,100,0]] } ], " +
                                     "'1': [ { 'polyline': [[200,0,0],[200,100,0]] }, { 'polyline': [[50,50,0],[50,50,0]] } ] } }";

        [Fact]
        public void DivergingCrossroads_runs_spokes_out_of_each_node_sorted_by_heading()
        {
            var r = Run($"{{ 'components': [ {{ 'id': 'd', 'name': 'StreetData | Diverging Crossroads', 'inputs': {{ 'StPoly': {Cross}, 'Pt': [ {{ 'point': [101,2,0] }}, {{ 'point': [198,3,0] }} ] }} }} ] }}");
            var hdg = Branches<double>(r, "d", "Hdg");
            Assert.Equal(new[] { 0.0, 90, 180, 270 }, hdg[0].Select(h => Math.Round(h, 9)));
            Assert.Equal(new[] { 0.0, 270 }, hdg[1].Select(h => Math.Round(h, 9)));
            var lines = Items<Line>(r, "d", "Ln");
            Assert.All(lines.Take(4), l => Assert.True(l.From.DistanceTo(new Point3d(100, 0, 0)) < 1e-9 && Math.Abs(l.Length - 100) < 1e-9));
            Assert.Equal("DrawLineArrow x8", DocumentRunner.PreviewSummary(r.Components["d"]));
            r.Components["d"].Attributes.Selected = true;                                   // selected: heading arcs (none for north) and dots
            Assert.Equal("DrawLineArrow x8, DrawArc x4, DrawArrowHead x8, DrawDot x4", DocumentRunner.PreviewSummary(r.Components["d"]));
        }

        [Fact]
        public void ConvergingCrossroads_runs_spokes_from_anchors_into_each_node()
        {
            var r = Run($"{{ 'components': [ {{ 'id': 'c', 'name': 'StreetData | Converging Crossroads', 'inputs': {{ 'StPoly': {Cross}, 'Pt': [ {{ 'point': [101,2,0] }}, {{ 'point': [198,3,0] }} ] }} }} ] }}");
            var lines = Branches<Line>(r, "c", "Ln");
            var anchors = Branches<Point3d>(r, "c", "Anc");
            Assert.Equal(new[] { 0.0, 90, 180, 270 }, Branches<double>(r, "c", "Hdg")[0].Select(h => Math.Round(h, 9)));
            Assert.All(lines[0], l => Assert.True(l.To.DistanceTo(new Point3d(100, 0, 0)) < 1e-9));
            Assert.Equal(anchors[0].Select(a => Math.Round(a.Y)), new[] { -100.0, 0, 100, 0 });   // the spoke heading north starts in the south
            Assert.Equal(2, lines[1].Count);
        }

        [Fact]
        public void Headings_are_clockwise_from_north_in_every_quadrant()
        {
            var dirs = new[] { "0,1", "1,1", "1,0", "1,-1", "0,-1", "-1,-1", "-1,0", "-1,1" };
            var lines = string.Join(",", dirs.Select(d => $"{{ 'line': [[5,5,0],[{5 + int.Parse(d.Split(',')[0])},{5 + int.Parse(d.Split(',')[1])},0]] }}"));
            var r = Run($"{{ 'components': [ {{ 'id': 'h', 'name': 'StreetData | Heading Assistant', 'inputs': {{ 'Ln': [ {lines}, {{ 'line': [[1,1,0],[1,1,0]] }} ] }} }} ] }}");
            Assert.Equal(new[] { 0.0, 45, 90, 135, 180, 225, 270, 315 }, Items<double>(r, "h", "Hdg").Select(h => Math.Round(h, 9)));
        }

        [Fact]
        public void SerialHeading_takes_the_tangent_at_the_closest_curve_point_and_warns_for_a_branch_without_points()
        {
            var r = Run($@"{{ 'components': [ {{ 'id': 's', 'name': 'StreetData | Serial Heading', 'inputs': {{
                'Street': {{ 'tree': {{ '0': [{Poly(0, 0, 100, 0, 100, 100)}], '1': [{Poly(0, 0, -50, -50)}], '2': [{Poly(0, 0, 0, -80)}] }} }},
                'Pts': {{ 'tree': {{ '0': [ {{ 'point': [50,3,0] }}, {{ 'point': [98,60,0] }} ], '1': [ {{ 'point': [-20,-21,0] }} ] }} }}, 'Flip': true }} }} ] }}");
            Assert.Equal(new[] { 270.0, 180, 45 }, Items<double>(r, "s", "Hdg").Select(h => Math.Round(h, 9)));
            Assert.Equal(new Point3d(50, 0, 0), Items<Line>(r, "s", "Ln")[0].From);
            Assert.Contains(r.Messages("s", GH_RuntimeMessageLevel.Warning), m => m.Contains("{2}"));
        }

        [Fact]
        public void PerpHeading_gives_both_sides_of_one_street_and_keeps_twin_carriageways_away_from_their_median()
        {
            var r = Run($@"{{ 'components': [ {{ 'id': 'p', 'name': 'StreetData | Perp Heading', 'inputs': {{
                'StPoly': {{ 'tree': {{ '0': [{Poly(0, 0, 100, 0, 100, 100)}], '1': [{Poly(0, 20, 200, 20)}, {Poly(200, 30, 0, 30)}], '2': [{Poly(0, -50, 100, -50)}] }} }},
                'Pts': {{ 'tree': {{ '0': [ {{ 'point': [50,3,0] }}, {{ 'point': [98,60,0] }} ], '1;0': [ {{ 'point': [50,19,0] }} ], '1;1': [ {{ 'point': [50,31,0] }} ], '3': [] }} }} }} }} ] }}");
            var hdg = Branches<double>(r, "p", "Hdg").Select(b => b.Select(h => Math.Round(h, 9)).ToArray()).ToList();
            Assert.Equal(new[] { 180.0, 90 }, hdg[0]);      // right of the street's direction
            Assert.Equal(new[] { 0.0, 270 }, hdg[1]);       // left
            Assert.Equal(new[] { 180.0 }, hdg[2]);          // the carriageway at y = 20 looks away from y = 25
            Assert.Equal(new[] { 0.0 }, hdg[3]);
            Assert.Equal(8, Items<Line>(r, "p", "Ln")[0].Length, 9);
            Assert.Contains(r.Messages("p", GH_RuntimeMessageLevel.Error), m => m.Contains("{2}"));
        }

        [Fact]
        public void SyntaxIntersector_trims_the_main_road_between_the_two_cross_roads()
        {
            var r = Run($@"{{ 'components': [
                {{ 'id': 'r', 'name': 'StreetData | Syntax Intersector', 'inputs': {{ 'MainNm': 'Main', 'MainCrv': [{Poly(0, 0, 80, 5, 150, 0)}, {Poly(150, 0, 300, 0)}],
                   'CCrvA': [{Poly(50, -40, 50, 40)}], 'CCrvB': [{Poly(250, -40, 250, 40)}] }} }},
                {{ 'id': 'm', 'name': 'StreetData | Syntax Intersector', 'inputs': {{ 'MainCrv': [{Poly(0, 0, 300, 0)}], 'CCrvA': [{Poly(50, -40, 50, 40)}], 'CCrvB': [{Poly(250, 10, 250, 40)}] }} }} ] }}");
            var route = Items<Curve>(r, "r", "Route");
            Assert.Equal(2, route.Count);
            Assert.True(route[0].PointAtStart.DistanceTo(new Point3d(50, 3.125, 0)) < 1e-9);
            Assert.True(route[1].PointAtEnd.DistanceTo(new Point3d(250, 0, 0)) < 1e-9);
            Assert.Empty(Items<Curve>(r, "m", "Route"));
            Assert.Contains(r.Messages("m", GH_RuntimeMessageLevel.Warning), m => m.Contains("'Main Road' and 'Concurrent Road B'"));
        }

        [Fact]
        public void RouteDraftCleaner_keeps_single_streets_joins_split_ones_and_rebuilds_twin_carriageways()
        {
            var r = Run($@"{{ 'components': [ {{ 'id': 'c', 'name': 'StreetData | Route Draft Cleaner', 'inputs': {{ 'StNm': ['Sola', 'Partida'],
                'StPoly': {{ 'tree': {{ '0': [{Poly(0, -40, 120, -40)}, {Poly(7, 7, 7, 7)}], '1': [{Poly(0, 0, 50, 0, 100, 0)}, {Poly(100, 0, 150, 1, 200, 0)}],
                                        '2': [{Poly(0, 50, 100, 50, 200, 50)}, {Poly(200, 56, 100, 56, 0, 56)}] }} }} }} }} ] }}");
            var columns = Branches<Curve>(r, "c", "StPoly");
            Assert.Equal(120, columns[0][0].GetLength(), 9);
            Assert.True(columns[0][1].PointAtStart.DistanceTo(new Point3d(0, 0, 0)) < 1e-9 && columns[0][1].PointAtEnd.DistanceTo(new Point3d(200, 0, 0)) < 1e-9);
            Assert.Equal(new double?[] { null, null }, columns[1].Take(2).Select(c => c?.GetLength()));
            var twins = new[] { columns[0][2], columns[1][2] }.OrderBy(c => c.PointAtStart.Y).ToList();
            Assert.Equal(new[] { 50.0, 56 }, twins.Select(c => Math.Round(c.PointAtStart.Y, 9)));
            Assert.All(twins, c => Assert.True(c.PointAtEnd.X > c.PointAtStart.X));      // both run the same way
            Assert.Equal(new[] { "Sola", "Partida", null }, Items<string>(r, "c", "StNm"));
            Assert.Equal(new[] { 0, 1, 2, 2 }, Items<int>(r, "c", "IdxMap"));
        }

        // ---------- analysis ----------

        [Fact]
        public void Orthogonalize_snaps_footprints_to_right_angles_keeping_their_tilt_and_remarks_an_up_axis_along_the_normal()
        {
            var r = Run($@"{{ 'components': [
                {{ 'id': 'o', 'name': 'Analysis | Orthogonalize', 'inputs': {{ 'B': [{Closed(0, 0, 40, 1, 41, 30, -1, 29)}, {Closed(60, 0, 100, 0, 100, 18, 81, 19, 80, 40, 61, 41)}], 'UpAx': {{ 'vector': [0,1,0] }} }} }},
                {{ 'id': 'f', 'name': 'Analysis | Orthogonalize', 'inputs': {{ 'B': [{Closed(0, 0, 10, 0, 10, 10, 0, 10)}] }} }} ] }}");
            var breps = Items<Brep>(r, "o", "B");
            Assert.Equal(new[] { 4, 6 }, breps.Select(b => b.Faces[0].Loops[0].Trims.Count()));
            foreach (var b in breps)
            {
                var v = b.Faces[0].Loops[0].Trims.Select(t => t.Edge.EdgeCurve.PointAtEnd - t.Edge.EdgeCurve.PointAtStart).ToList();
                for (int i = 0; i < v.Count; i++) Assert.Equal(0, v[i] * v[(i + 1) % v.Count], 6);
            }
            var bottom = breps[0].Faces[0].Loops[0].Trims.Select(t => t.Edge.EdgeCurve).First(c => c.PointAtStart.Y < 5 && c.PointAtEnd.Y < 5);
            Assert.Equal(Math.Atan2(1, 40), Math.Atan2(bottom.PointAtEnd.Y - bottom.PointAtStart.Y, bottom.PointAtEnd.X - bottom.PointAtStart.X), 2);
            Assert.Equal(1189, AreaMassProperties.Compute(breps[0]).Area, 0);
            Assert.Empty(Items<Brep>(r, "f", "B"));
            Assert.Contains(r.Messages("f", GH_RuntimeMessageLevel.Remark), m => m.Contains("UpAxis is parallel"));
        }

        private const string Roofs = "{ 'id': 'roofs', 'name': 'Analysis | Orthogonalize', 'inputs': { 'UpAx': { 'vector': [0,1,0] }, 'B': [ " +
            "{ 'polyline': [[0,0,5],[30,0,5],[30,20,5],[0,20,5]], 'closed': true }, { 'polyline': [[40,10,12],[70,10,12],[70,40,12],[40,40,12]], 'closed': true } ] } }";

        [Fact]
        public void Drape_keeps_the_fragments_under_each_roof_for_any_projection_plane_and_warns_without_breps()
        {
            // Planes from Orthogonalize: one turned 45 degrees about Z, one upright (normal +Y) to drape two walls along it.
            var r = Run($"{{ 'components': [ {Roofs}, " +
                        "{ 'id': 'turn', 'name': 'Analysis | Orthogonalize', 'inputs': { 'UpAx': { 'vector': [1,1,0] }, 'B': [ { 'polyline': [[0,0,0],[10,0,0],[10,10,0],[0,10,0]], 'closed': true } ] } }, " +
                        "{ 'id': 'up', 'name': 'Analysis | Orthogonalize', 'inputs': { 'B': [ { 'polyline': [[0,0,0],[10,0,0],[10,0,10],[0,0,10]], 'closed': true } ] } }, " +
                        "{ 'id': 'walls', 'name': 'Analysis | Orthogonalize', 'inputs': { 'B': [ { 'polyline': [[0,10,0],[30,10,0],[30,10,20],[0,10,20]], 'closed': true }, " +
                        "{ 'polyline': [[40,25,0],[70,25,0],[70,25,30],[40,25,30]], 'closed': true } ] } }, " +
                        "{ 'id': 'd', 'name': 'Analysis | Drape', 'inputs': { 'B': '=roofs.B', 'Pln': '=turn.Pln', 'UV': 10, 'Run': true } }, " +
                        "{ 'id': 'w', 'name': 'Analysis | Drape', 'inputs': { 'B': '=walls.B', 'Pln': '=up.Pln', 'UV': 10, 'Run': true } }, " +
                        "{ 'id': 'n', 'name': 'Analysis | Drape', 'inputs': { 'B': [ { 'point': [1,2,3] } ], 'Run': true } } ] }");
            Func<string, List<AreaMassProperties>> pieces = id => Items<Brep>(r, id, "Trim").Select(AreaMassProperties.Compute).OrderBy(a => a.Area).ToList();
            // The roof on the lowest level is flat in the drape: cut out whole (600) although its corners touch the drape's edge.
            var roofs = pieces("d");
            Assert.Equal(2, roofs.Count);
            Assert.Equal(600, roofs[0].Area, 3);
            Assert.Equal(5, roofs[0].Centroid.Z, 6);
            Assert.InRange(roofs[1].Centroid.Z, 10, 12);
            Assert.True(roofs[1].Area < AreaMassProperties.Compute(Items<Brep>(r, "d", "Untrim")[0]).Area - 600);
            var walls = pieces("w");
            Assert.Empty(r.Messages("w", GH_RuntimeMessageLevel.Warning));
            Assert.Equal(2, walls.Count);
            Assert.Equal(600, walls[0].Area, 3);
            Assert.Equal(10, walls[0].Centroid.Y, 6);
            Assert.InRange(walls[1].Centroid.Y, 20, 25);
            Assert.Contains(r.Messages("n", GH_RuntimeMessageLevel.Warning), m => m.Contains("No valid Brep"));
        }

        private const string Site = "'B': [ { 'polyline': [[0,0,0],[40,0,0],[40,20,0],[0,20,0]], 'closed': true }, { 'polyline': [[20,4,0],[20,16,0],[20,16,6],[20,4,6]], 'closed': true }, " +
            "{ 'polyline': [[30,10,0],[40,10,0],[40,10,3],[30,10,3]], 'closed': true }, { 'polyline': [[30,20,0],[40,20,0],[40,20,3],[30,20,3]], 'closed': true }, " +
            "{ 'polyline': [[30,10,0],[30,20,0],[30,20,3],[30,10,3]], 'closed': true }, { 'polyline': [[40,10,0],[40,20,0],[40,20,3],[40,10,3]], 'closed': true } ], " +
            "'O': [ { 'point': [5,10,1.7] }, { 'point': [25,3,1.7] } ]";

        [Fact]
        public void SphericalIsovist_gives_each_face_its_nearest_visible_origin_and_none_inside_a_closed_kiosk()
        {
            var r = Run($"{{ 'components': [ {{ 'id': 'i', 'name': 'Analysis | Spherical Isovist', 'inputs': {{ {Site}, 'Size': 12, 'Of': 0, 'Run': true }} }} ] }}");
            var mesh = Items<Mesh>(r, "i", "M")[0];
            var idx = Items<int>(r, "i", "Idx");
            Assert.Equal(mesh.Faces.Count, idx.Count);
            var hidden = Enumerable.Range(0, idx.Count).Where(f => idx[f] < 0).Select(f => mesh.Faces.GetFaceCenter(f)).ToList();
            Assert.Equal(4, hidden.Count);
            Assert.All(hidden, c => Assert.True(c.X > 30 && c.Y > 10));                    // inside the kiosk's walls
            var ground = Enumerable.Range(0, idx.Count).Where(f => mesh.Faces.GetFaceCenter(f).Z == 0 && mesh.Faces.GetFaceCenter(f).X < 10).ToList();
            Assert.All(ground, f => Assert.Equal(0, idx[f]));                               // beside origin 0
            Assert.Equal(idx.Select(i => i < 0 ? 0.0 : 1.0), Items<double>(r, "i", "Vis"));
            Assert.Equal(mesh.Faces.Count, Items<Mesh>(r, "i", "CM")[0].VertexColors.Count() / 4);
        }

        [Fact]
        public void MultiViewMapping_splits_the_isovist_mesh_per_camera_with_a_uv_per_vertex()
        {
            var r = Run($"{{ 'components': [ {{ 'id': 'i', 'name': 'Analysis | Spherical Isovist', 'inputs': {{ {Site}, 'Size': 12, 'Run': true }} }}, " +
                        "{ 'id': 'm', 'name': 'Analysis | Multi View Mapping', 'inputs': { 'M': '=i.M', 'Idx': '=i.Idx', 'O': [ { 'point': [5,10,1.7] }, { 'point': [25,3,1.7] } ], " +
                        "'Camera': [ { 'vector': [90,0,0] } ], 'Occl': true, 'Img': ['west.jpg'] } } ] }");
            var idx = Items<int>(r, "i", "Idx");
            var subs = Items<Mesh>(r, "m", "M");
            Assert.Equal(new[] { idx.Count(i => i == 0), idx.Count(i => i == 1) }, Items<int>(r, "m", "FaceCnt"));
            Assert.All(subs, s => Assert.Equal(s.Vertices.Count, s.TextureCoordinates.Count()));
            var faceUvs = subs.SelectMany(s => s.Faces.Select(f => new[] { f.A, f.B, f.C, f.D }.Select(k => s.TextureCoordinates.ElementAt(k)).ToList()));
            foreach (var uv in faceUvs)
            {
                // A face within half a turn around the camera keeps that narrow span of U, even across the seam behind it.
                var turns = uv.Select(t => t.X - Math.Floor(t.X)).OrderBy(u => u).ToList();
                double widestGap = turns.Zip(turns.Skip(1), (a, b) => b - a).Concat(new[] { 1 - turns.Last() + turns[0] }).Max();
                if (widestGap >= 0.5) Assert.InRange(uv.Max(t => t.X) - uv.Min(t => t.X), 0, 1 - widestGap + 1e-6);
                Assert.All(uv, t => Assert.InRange(t.Y, 0, 1));
            }
            Assert.Equal(idx.Count(i => i < 0), Items<Mesh>(r, "m", "OM")[0].Faces.Count);
            Assert.Equal(new[] { "west.jpg", "" }, Items<string>(r, "m", "ImgPath"));
            Assert.Contains(r.Messages("m", GH_RuntimeMessageLevel.Warning), m => m.Contains("1 rutas pero hay 2"));
        }

        // ---------- paths and times ----------

        [Fact]
        public void PathClipper_clips_trailing_folders_and_mirrors_positive_depths()
        {
            string root = Path.Combine(Path.GetTempPath(), "sdi-clip-" + Guid.NewGuid().ToString("N"));
            string deep = Path.Combine(root, "city", "district", "block");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(deep, "photo.txt"), "x");
            try
            {
                var r = Run($"{{ 'components': [ {{ 'id': 'c', 'name': 'Utilities | Path Clipper', 'inputs': {{ 'Dir': ['{Path.Combine(deep, "photo.txt")}', '{Path.Combine(root, "nowhere")}'], 'Depth': -2 }} }} ] }}");
                Assert.Equal(new[] { Path.Combine(root, "city", "district"), "" }, Items<string>(r, "c", "Clip"));
                Assert.Equal("Directory does not exist", r.Components["c"].Message);

                // Outputs added on either side of Clip (as the canvas adds them) clip one folder more or less.
                var c = r.Components["c"];
                var v = (IGH_VariableParameterComponent)c;
                foreach (int at in new[] { 0, 2 })
                {
                    Assert.True(v.CanInsertParameter(GH_ParameterSide.Output, at));
                    c.Params.RegisterOutputParam(v.CreateParameter(GH_ParameterSide.Output, at), at);
                }
                v.VariableParameterMaintenance();
                ((GH_PersistentParam<GH_String>)c.Params.Input[0]).SetPersistentData(Path.Combine(deep, "photo.txt"));
                c.ExpireSolution(true);
                Assert.Equal(new[] { "Clip -1", "Clip", "Clip +1" }, c.Params.Output.Select(p => p.Name));
                Assert.Equal(new[] { Path.Combine(root, "city"), Path.Combine(root, "city", "district"), Path.Combine(root, "city", "district", "block") },
                             c.Params.Output.Select(p => Items<string>(r, "c", p.Name)[0]));
                ((GH_PersistentParam<GH_Integer>)c.Params.Input[1]).SetPersistentData(0);
                c.ExpireSolution(true);
                Assert.Equal(Items<string>(r, "c", "Clip -1"), Items<string>(r, "c", "Clip +1"));   // no folder can be added: +1 clips like -1
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TimeSyncedSorter_orders_each_branch_by_distance_to_the_target_and_reports_unreadable_dates()
        {
            var r = Run(@"{ 'components': [ { 'id': 't', 'name': 'Utilities | Time-Synced Sorter', 'inputs': {
                'Dates': { 'tree': { '0': ['2019-03-14', '2021', '2020-07', 'Tue, December 15th 2009'], '1': [2022, 'March 3 2020', 'not a date'] } },
                'Target': '2020-06-01' } } ] }");
            Assert.Equal(new[] { new DateTime(2020, 7, 15), new DateTime(2021, 7, 1), new DateTime(2019, 3, 14), new DateTime(2009, 12, 15) },
                         Branches<DateTime>(r, "t", "Dates")[0]);
            Assert.Equal(new[] { 2, 1, 0, 3, 1, 0 }, Items<int>(r, "t", "IdxMap"));
            Assert.Contains(r.Messages("t", GH_RuntimeMessageLevel.Error), m => m.Contains("not a date"));
        }

        [Fact]
        public void FrameRange_turns_normalized_positions_into_frames_within_start_and_end()
        {
            var r = Run(@"{ 'components': [
                { 'id': 'f', 'name': 'Imaging | Frame Range', 'inputs': { 'Dur': '00:02:00', 'FrRate': 25, 'Param': [0, 0.1, 0.25, 0.5, 0.75, 1.0], 'Start': '00:00:10', 'End': '00:01:40' } },
                { 'id': 's', 'name': 'Imaging | Frame Range', 'inputs': { 'Stp': 3, 'Dur': '00:02:00', 'Param': [0, 0.25, 1.0] } },
                { 'id': 'm', 'name': 'Imaging | Frame Range', 'inputs': { 'Dur': '2024-05-01 00:02:00', 'Param': [0, 0.5] } } ] }");
            Assert.Equal(new[] { 300, 750, 1500, 2250 }, Items<int>(r, "f", "Frames"));
            Assert.Equal(new[] { 12.0, 30, 60, 90 }, Items<DateTime>(r, "f", "Times").Select(t => Math.Round(t.TimeOfDay.TotalSeconds, 3)));
            Assert.Equal(new[] { 0, 1800, 3600 }, Items<int>(r, "s", "Frames"));
            Assert.Empty(Items<int>(r, "m", "Frames"));
            Assert.Contains(r.Messages("m", GH_RuntimeMessageLevel.Warning), m => m.Contains("pure times"));
        }
    }
}
