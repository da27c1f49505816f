using System;
using System.Linq;
using System.Drawing;

using Rhino.Geometry;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;

using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class PathClipper : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Keeps track of the "base" output (which is not destroyable).
        /// </summary>
        private int m_baseOutput;

        public PathClipper()
          : base(
            "Utilities | Path Clipper",
            "Path Clipper",
            "Clips a directory path at a specified level.",
            "StreetDataInsight",
            "10 | Utilities"
          )
        { }

        #region GH_Component Override Methods
        /// <summary>
        /// Registers all input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Directory", "Dir", "The full directory or file path.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Depth", "Depth", "Offset from the end of the path. A value of zero leaves the path unchanged.", GH_ParamAccess.item, 0);

            pManager[0].Optional = true;
        }

        /// <summary>
        /// Registers all output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Clip", "Clip", "The resulting clipped directory path.", GH_ParamAccess.item);
			VariableParameterMaintenance();
		}

        /// <summary>
        /// This is the method that is overridden from the GH_Component class. The code inside this method is the actual calculation the component will do. The DA object that is giving to this method give you the ability to collect the data inputs using various <code>GH_IGH_DataAccess.GetData()</code> methods. You can also use the DA object to output the results of your calculation using the various <code>GH_IGH_DataAccess.SetData()</code> depending on the requirement.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Catch some possible missing inputs
            string directory = null;
            int inputDepth = 0;
            DA.GetData(0, ref directory);
            if (!DA.GetData(1, ref inputDepth)) inputDepth = 0;

            if (String.IsNullOrWhiteSpace(directory))
            {
                Message = "Waiting for Directory";
                return;
            }

			// Get full path
			string fullPath;
			try
			{
				fullPath = System.IO.Path.GetFullPath(directory);
			}
			catch (Exception ex)
			{
				this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Directory: " + ex.Message);
				return;
			}

			// Calculate directory details
			bool pathExists = System.IO.Directory.Exists(fullPath) || System.IO.File.Exists(fullPath);

            Message = pathExists ? "Directory exists" : "Directory does not exist";

			if (!pathExists)
			{
				// Just return all output params empty
				for (var i = 0; i < Params.Output.Count; i++)
				{
					DA.SetData(i, string.Empty);
				}

				return;
			}

			// Calculate outputs
			var root = System.IO.Path.GetPathRoot(fullPath) ?? string.Empty;
			var segments = fullPath[root.Length..].Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            int maxDepth = segments.Length;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, $"Max Depth: {maxDepth}");

            for (int i = 0; i <= Params.Output.Count - 1; i++)
            {
                var modInd = i - m_baseOutput;
                var depth = inputDepth + modInd;
				string resultPath = ClipPath(root, segments, maxDepth, depth);

				DA.SetData(i, resultPath);
            }
        }

        private static string ClipPath(string root, string[] segments, int maxDepth, int depth)
        {
	        if (depth == 0)
	        {
                return root + String.Join(System.IO.Path.DirectorySeparatorChar.ToString(), segments);
	        }
	        else
	        {
		        if (depth > 0) depth = -depth; // Do not allow positive depth values
		        depth = Math.Max(-maxDepth, depth); // Do not allow more shallow values than the maximum length
		       	int keepIndex = Math.Max(0, maxDepth + depth);

				if (keepIndex == 0)
				{
					return root;
				}
				else
				{
					var subSegments = new string[keepIndex];
					Array.Copy(segments, subSegments, keepIndex);

					return root + String.Join(System.IO.Path.DirectorySeparatorChar.ToString(), subSegments);
				}
	        }
        }

        /// <summary>
        /// The Exposure property controls where in the panel a component icon 
        /// will appear. There are seven possible locations (primary to septenary), 
        /// each of which can be combined with the GH_Exposure.obscure flag, which 
        /// ensures the component will only be visible on panel dropdowns.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.PathClipper;

        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading
        /// </summary>
        public override Guid ComponentGuid => new Guid("4de86491-80d8-4c30-973f-2a3625530cb6");
        
		/// <summary>
		/// Component supports preview without baking
		/// </summary>
		public override bool IsPreviewCapable => true;
        #endregion

        #region IGH_VariableParameterComponent Implementation
        /// <summary>
        /// Checks if a new output parameter can be inserted at a specified location.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            return
              side == GH_ParameterSide.Output &&
              (index == 0 || index == Params.Output.Count);
        }
        /// <summary>
        /// Checks if an existing output parameter can be removed from a specified location.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            return
              side == GH_ParameterSide.Output &&
              index != m_baseOutput &&
              (index == 0 || index == Params.Output.Count - 1);
        }
        /// <summary>
        /// Creates a new output parameter at the specified location, or null to decline its creation.
        /// </summary>
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            if (side != GH_ParameterSide.Output)
                return null;

            if (index <= m_baseOutput)
                m_baseOutput++;

            return new Param_FilePath();
        }
        /// <summary>
        /// Destroys an existing output parameter.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            if (side != GH_ParameterSide.Output)
                return false;

            if (index == m_baseOutput)
                return false;

            if (index < m_baseOutput)
                m_baseOutput--;

            return true;
        }
        /// <summary>
        /// This method is called when variable parameters are added, removed, inserted, destroyed and 
        /// right before/after a standard ParameterChanged event has been generated.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (IGH_Param p in Params.Output)
			{
                p.MutableNickName = false;
				p.Access = GH_ParamAccess.item; // Only allow items to be output
			}

            Params.Output[m_baseOutput].Name = "Clip";
            Params.Output[m_baseOutput].NickName = "Clip";
            Params.Output[m_baseOutput].Description = "The resulting clipped directory path.";

            int depth = 0;
            for (int i = m_baseOutput-1; i >= 0; i--)
            {
                depth++;
                var param = Params.Output[i];
                param.Name = $"Clip -{depth}";
                param.NickName = $"Clip -{depth}";
                param.Description = $"Clipped path using Depth -{depth}.";
            }

            depth = 0;
            for (int i = m_baseOutput+1; i < Params.Output.Count; i++)
			{
                depth++;
                var param = Params.Output[i];
                param.Name = $"Clip +{depth}";
                param.NickName = $"Clip +{depth}";
                param.Description = $"Clipped path using Depth +{depth}.";
			}
		}
        /// <summary>
        /// Writes all additional properties 
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("BaseOutputIndex", m_baseOutput);

            return base.Write(writer);
        }
        /// <summary>
        /// Reads all additional properties 
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader))
                return false;

            m_baseOutput = -1;
            reader.TryGetInt32("BaseOutputIndex", ref m_baseOutput);

            // Backwards support for Path / Clip names
            if (m_baseOutput < 0 || m_baseOutput >= Params.Output.Count)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                {
                    var p = Params.Output[i];
                    if (p.Name == "Clip" || p.NickName == "Clip" || p.Name == "Path" || p.NickName == "Path")
                    {
                        m_baseOutput = i;
                        break;
                    }
                }
            }

            if (m_baseOutput < 0 || m_baseOutput >= Params.Output.Count)
            {
                m_baseOutput = Convert.ToInt32(0.5 * (this.Params.Output.Count - 1));
            }

            VariableParameterMaintenance();

            return true;
        }
        #endregion
    }
}
