using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Grasshopper.Kernel;

namespace StreetDataInsight
{
    /// <summary>
    /// Cycles a component's icon through a set of frames while it works (PSD_BatchCreator_Magick, GnomonicProjector).
    /// Start and Stop may be called from any thread; the frames are shown through the component's icon override.
    /// </summary>
    public class IconAnimator
    {
        private readonly GH_DocumentObject _owner;
        private readonly Bitmap[] _frames;
        private readonly int _periodMs;
        private readonly object _gate = new object();
        private Timer _timer;
        private int _frame;

        /// <param name="framesPerSecond">How many frames are shown each second.</param>
        public IconAnimator(GH_DocumentObject owner, Bitmap[] frames, int framesPerSecond)
        {
            _owner = owner;
            _frames = frames ?? new Bitmap[0];
            _periodMs = 1000 / Math.Max(1, framesPerSecond);
        }

        public void Start()
        {
            lock (_gate)
            {
                if (_timer != null || _frames.Length == 0) return;
                _frame = 0;
                _timer = new Timer(Tick, null, 0, _periodMs);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
                _owner.SetIconOverride(null);
            }
            Redraw();
        }

        private void Tick(object state)
        {
            lock (_gate)
            {
                if (_timer == null) return;
                _owner.SetIconOverride(_frames[_frame]);
                _frame = (_frame + 1) % _frames.Length;
            }
            Redraw();
        }

        private static void Redraw() => Rhino.RhinoApp.InvokeOnUiThread((Action)Grasshopper.Instances.RedrawCanvas);
    }

    /// <summary>Animation frames loaded once per key and shared by every instance of a component.</summary>
    public static class IconFrameCache
    {
        private static readonly Dictionary<string, Bitmap[]> _cache = new Dictionary<string, Bitmap[]>();

        public static Bitmap[] GetOrLoad(string key, Func<Bitmap[]> loader)
        {
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out var frames))
                {
                    frames = loader();
                    _cache[key] = frames;
                }
                return frames;
            }
        }
    }
}
