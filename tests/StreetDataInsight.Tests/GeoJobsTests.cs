using System.Linq;
using Grasshopper.Kernel;
using StreetDataInsight.Host;
using Xunit;

namespace StreetDataInsight.Tests
{
    /// <summary>The first jobs: Haversine, geo/local switches, Helmert, camera vectors and the URL builder.</summary>
    public class GeoJobsTests
    {
        private static DocumentRunner Run(string json)
        {
            var runner = new DocumentRunner();
            runner.Run(json);
            return runner;
        }

        [Fact]
        public void GeoDistance_measures_great_circle_metres_and_warns_on_a_bad_location()
        {
            var r = Run(@"{ 'components': [ { 'id': 'd', 'name': 'Haversine | GeoDistance',
                'inputs': { 'LocA': '19.4326,-99.1332', 'LocB': ['19.44,-99.14', '40.7128,-74.0060', 'nowhere'] } } ] }");
            var d = r.Output("d", "Dist").Select(double.Parse).ToList();
            Assert.Equal(2, d.Count);
            Assert.InRange(d[0], 1080, 1100);
            Assert.InRange(d[1], 3.35e6, 3.37e6);
            Assert.Contains(r.Messages("d", GH_RuntimeMessageLevel.Warning), m => m.Contains("nowhere"));
        }
    }
}
