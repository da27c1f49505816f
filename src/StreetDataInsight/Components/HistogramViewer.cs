/*
 * Builds per-channel color histograms from an image given as a file path or a Bitmap, and reports
 * an exposure label and a text summary. SolveInstance decodes the input into an OpenCV Mat and
 * counts the 0–255 intensities of every Nth pixel along rows and columns. It turns the counts into
 * log10 lists, classifies exposure, and then builds the summary, which embeds that exposure label.
 * Results are cached in fields, and the internal getters return them only while hasValidData is
 * set. Write and Read persist the custom attributes' extra size and channel order alongside the
 * base component data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using OpenCvSharp;
using System.IO;

namespace StreetDataInsight
{
  public class HistogramViewer : GH_Component
  {
    /// <summary>
    /// Set only after a full solve succeeds and cleared on every early exit that rejects the image,
    /// so the getters never return histograms left from an earlier, now-invalid input.
    /// </summary>
    private bool hasValidData = false;

    /// <summary>
    /// Log-scaled counts, 256 entries each after a solve, shared between the outputs and the
    /// getters.
    /// </summary>
    private List<double> cachedRHist = new List<double>();
    private List<double> cachedGHist = new List<double>();
    private List<double> cachedBHist = new List<double>();

    private string cachedAnalysis = "";
    private string cachedExposure = "";

    public HistogramViewer()
      : base(
          "Imaging | Histogram Viewer",   // Name
          "Histogram Viewer",             // NickName
          "Calculates and graphs color intensity histograms from an image file.",
          "StreetDataInsight",
          "07 | Imaging"
        )
    { }

    public override bool IsPreviewCapable => true;

    protected override void RegisterInputParams(
      GH_Component.GH_InputParamManager pManager
    )
    {
      pManager.AddGenericParameter(
        name: "Image",
        nickname: "Img",
        description: "Image to process: either a file path (string) or a Bitmap object.",
        GH_ParamAccess.item
      );

      // An optional input makes GetData return false when nothing is connected, which
      // SolveInstance reports as "Waiting for Image" rather than as an error.
      pManager[0].Optional = true;

      pManager.AddNumberParameter(
        "Decimation",
        "Dec",
        "Sampling factor to reduce the number of pixels analyzed in the histogram.",
        GH_ParamAccess.item,
        10.0
      );
    }

    protected override void RegisterOutputParams(
      GH_Component.GH_OutputParamManager pManager
    )
    {
      pManager.AddNumberParameter(
        "Red",
        "Red",
        "Red Channel intensity histogram.",
        GH_ParamAccess.list
      );

      pManager.AddNumberParameter(
        "Green",
        "Green",
        "Green Channel intensity histogram.",
        GH_ParamAccess.list
      );

      pManager.AddNumberParameter(
        "Blue",
        "Blue",
        "Blue Channel intensity histogram.",
        GH_ParamAccess.list
      );

      pManager.AddTextParameter(
        "Statistics",
        "Stats",
        "Histogram analysis summary.",
        GH_ParamAccess.item
      );
    }

    protected override void SolveInstance(
      IGH_DataAccess DA
    )
    {
      object inputObject = null;
      double decimation = 10.0;

      if (
        !DA.GetData(0, ref inputObject)
      )
      {
        hasValidData = false;
        Message = "Waiting for Image";
        return;
      }

      if (
        !DA.GetData(1, ref decimation)
      )
      {
        return;
      }

      Mat src = null;
      string path = null;
      System.Drawing.Bitmap bitmap = null;

      // Strings and GH_String are treated as file paths, while Bitmaps are accepted either bare or
      // inside a GH_ObjectWrapper.
      if (inputObject is string pathString)
      {
        path = pathString;
      }
      else if (inputObject is Grasshopper.Kernel.Types.GH_String ghString)
      {
        path = ghString.Value;
      }
      else if (
        inputObject is Grasshopper.Kernel.Types.GH_ObjectWrapper ghWrapper &&
        ghWrapper.Value is System.Drawing.Bitmap wrappedBitmap
      )
      {
        bitmap = wrappedBitmap;
      }
      else if (
        inputObject is System.Drawing.Bitmap directBitmap
      )
      {
        bitmap = directBitmap;
      }
      else
      {
        AddRuntimeMessage(
          GH_RuntimeMessageLevel.Error,
          "Input must be a file path or a Bitmap."
        );

        hasValidData = false;
        Message = "";
        return;
      }

      // The Bitmap is round-tripped through an in-memory PNG so that OpenCV decodes it into the
      // same 3-channel BGR layout that ImRead produces for files.
      if (bitmap != null)
      {
        byte[] imageBytes;

        using (var memoryStream = new MemoryStream())
        {
          bitmap.Save(
            memoryStream,
            System.Drawing.Imaging.ImageFormat.Png
          );
          imageBytes = memoryStream.ToArray();
        }

        src = Cv2.ImDecode(
          imageBytes,
          ImreadModes.Color
        );
      }

      if (!string.IsNullOrEmpty(path))
      {
        if (
          !File.Exists(path)
        )
        {
          AddRuntimeMessage(
            GH_RuntimeMessageLevel.Warning,
            "Image file not found or invalid path."
          );
          hasValidData = false;
          Message = "Waiting for Image";
          return;
        }

        src = Cv2.ImRead(
          path,
          ImreadModes.Color
        );

        if (src.Empty())
        {
          AddRuntimeMessage(
            GH_RuntimeMessageLevel.Error,
            "Failed to load image from path."
          );
          hasValidData = false;
          Message = "";
          return;
        }
      }

      try
      {
        int height = src.Height;
        int width = src.Width;
        // Rounds the sampling factor and clamps it to at least 1, so 10.0 samples every 10th row
        // and column, and 0.4 rounds to 0 and becomes 1, which samples every pixel.
        int decimationFactor = Math.Max(
          1, (int)Math.Round(decimation)
        );

        int[] histR = new int[256];
        int[] histG = new int[256];
        int[] histB = new int[256];

        unsafe
        {
          // Reads the Mat's raw buffer directly, and the row stride comes from Step() so that any
          // padding at the end of a row is skipped.
          byte* ptr = (byte*)src.DataPointer;
          int channels = src.Channels();
          int step = (int)src.Step();

          for (
            int y = 0; y < height; y += decimationFactor
          )
          {
            for (
              int x = 0; x < width; x += decimationFactor
            )
            {
              // OpenCV stores color pixels as B, G, R, so byte offsets 0, 1 and 2 hold blue, green
              // and red.
              int pixelIndex = y * step + x * channels;

              byte b = ptr[pixelIndex + 0];
              byte g = ptr[pixelIndex + 1];
              byte r = ptr[pixelIndex + 2];

              histR[r]++;
              histG[g]++;
              histB[b]++;
            }
          }
        }

        cachedBHist = ApplyLogTransform(histB);
        cachedGHist = ApplyLogTransform(histG);
        cachedRHist = ApplyLogTransform(histR);

        // This has to run before GenerateAnalysis, because the summary reads cachedExposure
        // instead of taking the label as an argument.
        cachedExposure = AnalyzeExposure(
          histR, histG, histB
        );

        Message = cachedExposure;

        cachedAnalysis = GenerateAnalysis(
          histR, histG, histB, width, height, decimationFactor
        );

        hasValidData = true;

        DA.SetDataList(0, cachedRHist);
        DA.SetDataList(1, cachedGHist);
        DA.SetDataList(2, cachedBHist);
        DA.SetData(3, cachedAnalysis);
      }
      finally
      {
        // Releases the Mat's native memory on both success and exceptions.
        src?.Dispose();
      }
    }

    /// <summary>
    /// Returns log10 of each count, so 100 becomes 2 and 1 becomes 0, and empty bins are mapped to
    /// 0 instead of negative infinity.
    /// </summary>
    private List<double> ApplyLogTransform(
      int[] histogram
    )
    {
      List<double> result = new List<double>();

      foreach (int intensity in histogram)
      {
        result.Add(
          intensity > 0 ? Math.Log10(intensity) : 0
        );
      }

      return result;
    }

    private string GenerateAnalysis(
      int[] histR,
      int[] histG,
      int[] histB,
      int width,
      int height,
      int decimation
    )
    {
      // Every sampled pixel adds exactly one count to each channel, so the red total is the sample
      // count. For example, a 100×50 image at factor 10 gives 10×5=50 of 5000 pixels, shown as
      // 1.0%.
      int totalSamples = histR.Sum();
      int imagePixels = width * height;

      double avgR = CalculateWeightedAverage(histR);
      double avgG = CalculateWeightedAverage(histG);
      double avgB = CalculateWeightedAverage(histB);

      // IndexOf finds the first maximum, so ties resolve to the lowest intensity.
      int peakR = Array.IndexOf(histR, histR.Max());
      int peakG = Array.IndexOf(histG, histG.Max());
      int peakB = Array.IndexOf(histB, histB.Max());

      return $"Image: {width}×{height}px | Sampled: {totalSamples}/{imagePixels} ({totalSamples * 100.0 / imagePixels:F1}%)\n" +
        $"Avg RGB: ({avgR:F1}, {avgG:F1}, {avgB:F1})\n" +
        $"Peak RGB: ({peakR}, {peakG}, {peakB})\n" +
        $"Exposure: {cachedExposure}";
    }

    /// <summary>
    /// Averages the three channels per bin, normalizes to a distribution, and takes the mean
    /// intensity divided by 256, which lies between 0 and 255/256.
    /// </summary>
    private string AnalyzeExposure(
      int[] histR,
      int[] histG,
      int[] histB
    )
    {
      double[] combined = new double[histR.Length];

      for (
        int i = 0;
        i < histR.Length;
        i++
      )
      {
        combined[i] = (histR[i] + histG[i] + histB[i]) / 3.0;
      }

      double sum = combined.Sum();

      if (sum == 0)
        return "Invalid histogram";

      double[] normalized = new double[combined.Length];

      for (
        int i = 0;
        i < combined.Length;
        i++
      )
      {
        normalized[i] = combined[i] / sum;
      }

      double weightedAvg = 0;

      for (
        int i = 0;
        i < normalized.Length;
        i++
      )
      {
        weightedAvg += i * normalized[i];
      }

      // Worked example: if every sample has intensity 128, the mean is 128 and 128/256=0.5, which
      // gives "Balanced". At intensity 80 the result is 0.3125, which gives "Underexposed".
      weightedAvg /= normalized.Length;

      // The bands are checked from the outside inward, so the strong labels win at the extremes.
      // Values from 0.35 to 0.45 and from 0.55 to 0.65 get the "slightly" labels.
      if (weightedAvg < 0.35)
        return "Underexposed (shifted left)";

      if (weightedAvg > 0.65)
        return "Overexposed (shifted right)";

      if (weightedAvg <= 0.45)
        return "Slightly underexposed";

      if (weightedAvg >= 0.55)
        return "Slightly overexposed";

      return "Balanced";
    }

    /// <summary>
    /// Mean intensity of one channel, computed as the sum of intensity times count over the total
    /// count. For example, two counts at 10 and two at 30 give 20. An empty histogram returns 0.
    /// </summary>
    private double CalculateWeightedAverage(
      int[] histogram
    )
    {
      double sum = 0;
      int count = 0;

      for (
        int i = 0;
        i < histogram.Length;
        i++
      )
      {
        sum += i * histogram[i];
        count += histogram[i];
      }

      return count > 0 ? sum / count : 0;
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override System.Drawing.Bitmap Icon =>
      Properties.Resources.Histogram;

    public override System.Guid ComponentGuid =>
      new System.Guid(
        "B7BD2439-5C49-43D7-8953-4724CB01D78D"
      );

    /// <summary>
    /// Replaces the default attributes so the component can be resized and can draw its own
    /// histogram display.
    /// </summary>
    public override void CreateAttributes()
    {
      m_attributes = new ResizableHistogramAttributes(
        this
      );
    }

    /// <summary>
    /// Stores the attribute-only settings before the base data. This happens only when the custom
    /// attributes are present.
    /// </summary>
    public override bool Write(
      GH_IO.Serialization.GH_IWriter writer
    )
    {
      if (
        m_attributes is ResizableHistogramAttributes attrs
      )
      {
        writer.SetDouble(
          "ExtraWidth",
          attrs.ExtraWidth
        );

        writer.SetDouble(
          "ExtraHeight",
          attrs.ExtraHeight
        );

        writer.SetInt32(
          "ChannelOrder",
          (int)attrs.m_channelOrder
        );

      }

      return base.Write(
        writer
      );
    }

    public override bool Read(
      GH_IO.Serialization.GH_IReader reader
    )
    {
      // The base data is read first, and then each saved attribute value is applied. Keys that are
      // absent leave the current value unchanged.
      bool baseRead = base.Read(reader);

      if (
        m_attributes is ResizableHistogramAttributes attrs
      )
      {
        if (reader.ItemExists("ExtraWidth"))
          attrs.ExtraWidth =
            (float)reader.GetDouble("ExtraWidth");

        if (reader.ItemExists("ExtraHeight"))
          attrs.ExtraHeight =
            (float)reader.GetDouble("ExtraHeight");

        if (reader.ItemExists("ChannelOrder"))
          attrs.m_channelOrder =
            (ChannelOrder)reader.GetInt32(
              "ChannelOrder"
            );

        // Forces the layout to be recomputed so the restored size takes effect.
        attrs.ExpireLayout();
      }

      return baseRead;
    }

    /// <summary>
    /// Returns the cached list itself, or a fresh empty list when no valid solve has run.
    /// </summary>
    internal List<double> GetRedHistogram()
    {
      if (!hasValidData)
      {
        return new List<double>();
      }

      return cachedRHist;
    }

    internal List<double> GetGreenHistogram()
    {
      if (!hasValidData)
      {
        return new List<double>();
      }

      return cachedGHist;
    }

    internal List<double> GetBlueHistogram()
    {
      if (!hasValidData)
      {
        return new List<double>();
      }

      return cachedBHist;
    }
  }
}
