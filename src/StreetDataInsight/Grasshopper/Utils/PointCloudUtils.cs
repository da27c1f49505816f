/*
 * Moves Rhino point clouds into and out of Grasshopper components. It copies a point-cloud input
 * tree into a generic goo tree that keeps the same branch paths, wraps and unwraps single clouds,
 * and draws clouds in the viewport preview.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace StreetDataInsight
{
public static class PointCloudUtils
    {
        public static bool TryGetCloudTree(IGH_DataAccess DA, int paramIndex, out GH_Structure<IGH_Goo> tree)
        {
            // The out tree is set before the early return, so a failed read still gives callers an
            // empty structure rather than null.
            tree = new GH_Structure<IGH_Goo>();

            GH_Structure<GH_PointCloud> gooTree;
            if (!DA.GetDataTree(paramIndex, out gooTree))
                return false;

            foreach (GH_Path path in gooTree.Paths)
            {
                // Creating the path first keeps empty input branches, so the output branch layout
                // matches the input.
                tree.EnsurePath(path);
                foreach (GH_PointCloud cloud in gooTree.get_DataList(path))
                    tree.Append(cloud, path);
            }

            return true;
        }

        public static IGH_Param CreateCloudParam()
        {
            return new Param_PointCloud();
        }
        
        public static bool TryGetCloud(IGH_Goo goo, out PointCloud cloud)
        {
            cloud = null;
            if (goo == null)
                return false;

            GH_PointCloud ghCloud = goo as GH_PointCloud;
            if (ghCloud != null)
            {
                cloud = ghCloud.Value;
                // A wrapper that holds no cloud still counts as a failure.
                return cloud != null;
            }
            
            return false;
        }
        
        public static IGH_Goo WrapCloud(PointCloud cloud)
        {
            if (cloud == null)
                return null;

            return new GH_PointCloud(cloud);
        }
        
        public static void DrawClouds(IGH_PreviewArgs args, IEnumerable<PointCloud> clouds, int size = 2)
        {
            if (args == null || clouds == null)
                return;

            foreach (var cloud in clouds)
            {
                // Null or empty clouds are skipped; size is passed through as the point size.
                if (cloud != null && cloud.Count > 0)
                    args.Display.DrawPointCloud(cloud, size);
            }
        }
    }
}
