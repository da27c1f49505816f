// Stand-in for Grasshopper's font server (Grasshopper.Kernel.GH_FontServer), written from StreetDataInsight's callers:
// the canvas fonts as plain values (the system's sans-serif and monospace families).
using System.Drawing;

namespace Grasshopper.Kernel
{
    public static class GH_FontServer
    {
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8f);
        public static Font StandardAdjusted { get; } = new Font(FontFamily.GenericSansSerif, 7f);
        public static Font ConsoleAdjusted { get; } = new Font(FontFamily.GenericMonospace, 7f);
    }
}
