using System;
using Grasshopper.Kernel;

namespace StreetDataInsight
{
    /// <summary>
    /// The batch form of CustomGnomonic's projection (used by GnomonicProjector): one CustomGnomonic, with its own
    /// CustomGnomonicGLContext and CustomGnomonicTextureCache, renders every view. The context is created and made
    /// current on the thread that constructs the processor, so construct, process and dispose on one thread.
    /// </summary>
    public class GnomonicProjectionProcessor : IDisposable
    {
        private CustomGnomonic gnomonic = new CustomGnomonic();

        /// <summary>Renders the rectilinear view of an equirectangular panorama and returns the PNG path written.</summary>
        public string ProcessImage(string inPath, string outPath, double fovDeg, double heading, double pitch, double roll, int w, int h)
        {
            if (gnomonic == null) throw new ObjectDisposedException(nameof(GnomonicProjectionProcessor));
            var errors = gnomonic.RuntimeMessages(GH_RuntimeMessageLevel.Error);
            if (errors.Count > 0) throw new InvalidOperationException(errors[0]);
            if (fovDeg >= 180) fovDeg = 179.99;
            gnomonic.EnsureInitialized();
            return gnomonic.RenderFullResolution(inPath, fovDeg, heading, pitch, roll, w, h, outPath);
        }

        public void Dispose()
        {
            gnomonic?.DisposeResources();
            gnomonic = null;
        }
    }
}
