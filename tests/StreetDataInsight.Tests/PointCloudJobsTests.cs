using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The point cloud, depth map and panorama viewer jobs, each run from its example document, and the rules
    /// they rest on, on data made here.</summary>
    public class PointCloudJobsTests
    {
        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sdi-pc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An SDPC cloud file: xyz (and normals) as planar float32, colours as RGBA bytes.</summary>
        private static string Sdpc(string dir, string file, float[][] pts, string[] schema, float[][] normals = null, byte[][] rgba = null, double[] centroid = null)
        {
            string Planar(float[][] v) => Convert.ToBase64String(Enumerable.Range(0, 3).SelectMany(a => v.SelectMany(p => BitConverter.GetBytes(p[a]))).ToArray());
            var channels = new JObject { ["xyz"] = Planar(pts) };
            if (normals != null) channels["normals"] = Planar(normals);
            if (rgba != null) channels["rgb"] = Convert.ToBase64String(rgba.SelectMany(c => c).ToArray());
            var json = new JObject { ["type"] = "PointCloud", ["sdpc"] = 1, ["name"] = file, ["count"] = pts.Length, ["schema"] = new JArray(schema), ["channels"] = channels };
            if (centroid != null) json["centroid"] = new JArray(centroid);
            var path = Path.Combine(dir, file);
            File.WriteAllText(path, json.ToString());
            return path;
        }

        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        [Fact]
        public void Importer_reads_a_collection_and_plain_and_gzipped_clouds_and_refuses_a_file_without_its_type()
        {
            var r = GeoJobsTests.RunExample("pc-importer");
            Assert.Equal(new[] { "kerb", "facade", "kerb", "facade" }, r.Output("imp", "Name"));
            Assert.Equal(new[] { "Point Cloud (13 points)", "Point Cloud (9 points)", "Point Cloud (13 points)", "Point Cloud (9 points)" }, r.Output("imp", "Cloud"));
            Assert.Equal("8,1,1", r.Output("imp", "Ce")[1]);
            Assert.Equal(new[] { "92.5", "90", "92.5", "90" }, r.Output("imp", "heading"));   // an extra output per extra key
            Assert.Equal("Invalid format: untyped.json", r.Output("imp", "Stats")[3]);
            Assert.Contains(r.Messages("imp", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Invalid JSON format in:") && m.EndsWith("untyped.json"));
        }

        [Fact]
        public void Importer_reports_missing_and_empty_files_and_reads_only_the_channels_its_schema_names()
        {
            var dir = TempDir();
            var pts = new[] { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f } };
            string colour = Sdpc(dir, "colour.json", pts, new[] { "xyz", "RGB" }, normals: new[] { new[] { 0f, 0f, 1f }, new[] { 0f, 0f, 1f } },
                rgba: new[] { new byte[] { 10, 20, 30, 255 }, new byte[] { 40, 50, 60, 128 } }, centroid: new[] { 5.0, 6, 7 });
            string empty = Sdpc(dir, "empty.json", new float[0][], new[] { "xyz" });
            string missing = Path.Combine(dir, "missing.json");
            var r = Run($@"{{ 'components': [
                {{ 'id': 'imp', 'name': 'PointCloud | Point Cloud Importer', 'inputs': {{ 'JSON': [{JValue(colour)}, {JValue(empty)}, {JValue(missing)}] }} }},
                {{ 'id': 'attr', 'name': 'PointCloud | Point Cloud Attributes', 'inputs': {{ 'Cloud': '=imp.Cloud' }} }} ] }}");
            Assert.Equal(new[] { "Imported 1 cloud with 2 points", "Failed: empty.json", "File not found: missing.json" }, r.Output("imp", "Stats"));
            var warnings = r.Messages("imp", GH_RuntimeMessageLevel.Warning);
            Assert.Contains(warnings, m => m.EndsWith("empty.json: Cloud has zero points."));
            Assert.Contains(warnings, m => m == "File not found: " + missing);
            Assert.Equal(new[] { "5,6,7" }, r.Output("imp", "Ce"));   // a given centroid is kept
            Assert.Equal(new[] { "Color [A=255, R=10, G=20, B=30]", "Color [A=128, R=40, G=50, B=60]" }, r.Output("attr", "Color"));
            Assert.Equal(new[] { "0,0,0", "0,0,0" }, r.Output("attr", "Nrm"));   // normals not in the schema are not read
        }

        private static string JValue(string s) => new JValue(s).ToString(Newtonsoft.Json.Formatting.None);

        [Fact]
        public void Attributes_split_a_branch_of_two_clouds_into_sub_paths()
        {
            var r = GeoJobsTests.RunExample("pc-attributes");
            Assert.Equal("2 clouds  |  22 pts", r.Components["attr"].Message);
            var pts = r.Components["attr"].Params.Output[0].VolatileData;
            Assert.Equal(new[] { "{0;0}", "{0;1}" }, pts.Paths.Select(p => p.ToString()));
            Assert.Equal(13, pts.get_Branch(0).Count);
            var colours = r.Output("attr", "Color");
            Assert.Equal("Color [A=255, R=200, G=40, B=40]", colours[0]);
            Assert.Equal("Color [Black]", colours[13]);                     // the facade has no colours
            Assert.Equal("-1,0,0", r.Output("attr", "Nrm")[13]);
            Assert.All(r.Output("attr", "H"), h => Assert.Equal("False", h));
        }

        [Fact]
        public void Reduce_culls_by_each_method_chosen_in_the_menu()
        {
            var r = GeoJobsTests.RunExample("pc-reduce");
            Assert.Equal(new[] { "13", "9" }, r.Output("random", "OrigCnt"));
            Assert.Equal(new[] { "6", "4" }, r.Output("random", "RedCnt"));    // half, rounded to even
            Assert.Equal(new[] { "12", "9" }, r.Output("outlier", "RedCnt"));  // the kerb's stray point goes
            Assert.Equal(new[] { "7", "6" }, r.Output("pattern", "RedCnt"));   // each cloud its own list at {0;i}
            Assert.Equal(new[] { "12", "7" }, r.Output("indices", "RedCnt"));  // -1 is the last point
        }

        [Fact]
        public void Reduce_keeps_every_point_of_a_cloud_without_a_list_and_refuses_a_zero_radius()
        {
            var r = Run(@"{ 'components': [
                { 'id': 'imp', 'name': 'PointCloud | Point Cloud Importer', 'inputs': { 'JSON': [" + JValue(Path.Combine(GeoJobsTests.Examples, "pointcloud", "street_collection.json")) + @"] } },
                { 'id': 'idx', 'name': 'PointCloud | Reduce Point Cloud', 'inputs': { 'Cloud': '=imp.Cloud' },
                  'actions': [ { 'menu': 'Indices' }, { 'inputs': { 'Indx': { 'tree': { '0;0': [0], '3': [1] } }, 'Run': true } } ] },
                { 'id': 'out', 'name': 'PointCloud | Reduce Point Cloud', 'inputs': { 'Cloud': '=imp.Cloud' },
                  'actions': [ { 'menu': 'Outlier' }, { 'inputs': { 'Rad': 0, 'Run': true } } ] } ] }");
            Assert.Equal(new[] { "12", "9" }, r.Output("idx", "RedCnt"));
            Assert.Contains(r.Messages("idx", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Index branch missing for 1 cloud(s) (paths: {0;1})"));
            Assert.Contains("Radius must be > 0.", r.Messages("out", GH_RuntimeMessageLevel.Error));
            Assert.Empty(r.Output("out", "Cloud"));
        }
    }
}
