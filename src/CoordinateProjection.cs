/*
 * Projects longitude and latitude in degrees to planar points with Z = 0, using Web Mercator, a
 * simple metric equirectangular scheme, or the raw degrees.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace StreetDataInsight
{
    public static class CoordinateProjection
    {
        public enum ProjectionType
        {
            PlateCarree,
            WebMercator,
            Metric,
        }

        private const double DEG_TO_RAD            = Math.PI / 180.0;
        private const double WEB_MERCATOR_RADIUS   = 6378137.0;

        /// <summary>
        /// Latitude is clamped to the usual Web Mercator limit, keeping the log-tan term finite
        /// near the poles.
        /// </summary>
        private const double LAT_MIN               = -85.0511;
        private const double LAT_MAX               =  85.0511;
        private const double METERS_PER_DEGREE     = 111320.0;

        public static Point3d Project(
            double lon,
            double lat,
            ProjectionType type,
            double metricReferenceLatitudeDeg = 0.0)
        {
            switch (type)
            {
                case ProjectionType.WebMercator:
                    double clampedLat = Math.Max(LAT_MIN, Math.Min(LAT_MAX, lat));
                    double lonRad = lon * DEG_TO_RAD;
                    double latRad = clampedLat * DEG_TO_RAD;

                    // x is the arc length along the equator, e.g. longitude 180 gives π × 6378137
                    // ≈ 20037508 m.
                    double x = WEB_MERCATOR_RADIUS * lonRad;
                    double y = WEB_MERCATOR_RADIUS * Math.Log(Math.Tan(Math.PI / 4.0 + latRad / 2.0));
                    return new Point3d(x, y, 0.0);

                case ProjectionType.Metric:
                    double refLatRad = metricReferenceLatitudeDeg * DEG_TO_RAD;
                    // Longitude degrees shrink by the cosine of the reference latitude, not the
                    // point's own latitude: at a reference of 60° one degree of longitude is 55660
                    // m.
                    double xMetric = lon * METERS_PER_DEGREE * Math.Cos(refLatRad);
                    double yMetric = lat * METERS_PER_DEGREE;
                    return new Point3d(xMetric, yMetric, 0.0);

                case ProjectionType.PlateCarree:
                // Unknown enum values fall back to raw degrees.
                default:
                    return new Point3d(lon, lat, 0.0);
            }
        }

        /// <summary>
        /// True only for PlateCarree, whose output stays in degrees.
        /// </summary>
        public static bool NeedsDegreeScaleHack(ProjectionType type)
        {
            return type == ProjectionType.PlateCarree;
        }
    }
}
