using System;

namespace StreetDataInsight
{
    /// <summary>The order in which the histogram's red, green and blue areas are stacked, front channel first (ResizableHistogram, HistogramViewer).</summary>
    public enum ChannelOrder
    {
        RGB,
        RBG,
        GRB,
        GBR,
        BRG,
        BGR
    }

    /// <summary>The edges of the histogram area being dragged (ResizableHistogram); a corner combines two.</summary>
    [Flags]
    public enum ResizeMode
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }
}
