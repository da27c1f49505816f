/*
 * Turns a list of normalized parameters into video frame indices and matching times. Each
 * parameter is interpolated linearly between a pure time of zero and Duration. Results are kept
 * only if they fall between Start and End, both clamped into 0..Duration, and values equal to
 * three decimal places of a second collapse to their first occurrence. Surviving seconds become
 * frames by multiplying by the frame rate and rounding half to even. When Steps is positive, the
 * kept range is resampled into Steps evenly spaced seconds from its first value to its last. The
 * private TimeUtils class holds the zero point and frame rate that these conversions share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using OpenCvSharp;
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;


namespace StreetDataInsight
{
    public class FrameRange : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the FrameRange class.
        /// </summary>
        public FrameRange()
          : base("Imaging | Frame Range", "Frame Range", "Generate a range of successive frames and corresponding timecodes.",
                "StreetDataInsight", "07 | Imaging")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // When Steps is missing or not positive, every deduplicated interpolated time is
            // output.
            pManager.AddIntegerParameter("Steps", "Stp", "Number of samples to create within the interval.", GH_ParamAccess.item);
            pManager.AddTimeParameter("Start", "Start", "Lower time limit of the interval (Default is 00:00:00).", GH_ParamAccess.item, new DateTime());
            // When End is absent, or at or before zero, the range runs up to Duration.
            pManager.AddTimeParameter("End", "End", "Upper time limit of the interval (Default is Duration).", GH_ParamAccess.item);
            // Needed for any output even though it is marked optional; without it both outputs are
            // empty lists.
            pManager.AddTimeParameter("Duration", "Dur", "Time span of the sequence, expressed as a time value.", GH_ParamAccess.item);
            // Values of zero or less are replaced by 30 before use.
            pManager.AddNumberParameter("FrameRate", "FrRate", "Number of frames per second in the video.", GH_ParamAccess.item, 30);
            // Values outside 0–1 extrapolate beyond zero or Duration and are then removed by the
            // range filter.
            pManager.AddNumberParameter("Parameters", "Param", "Normalized positions [0–1] used to drive interpolation.", GH_ParamAccess.list);

            pManager[0].Optional = true; // Steps
            pManager[2].Optional = true; // End
            pManager[3].Optional = true; // Duration
            pManager[5].Optional = true; // Parameters
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Frames", "Frames", "Integer indices of the selected frames.", GH_ParamAccess.list);
            pManager.AddTimeParameter("Times", "Times", "DateTime values corresponding to the sampled timecodes.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Extract inputs
            int steps = 0;
            // The flags record which optional inputs actually supplied data; Start and FrameRate
            // fall back to their defaults instead.
            bool hasSteps = DA.GetData(0, ref steps);
            DateTime start = new DateTime(); DA.GetData(1, ref start);
            DateTime end = new DateTime();
            bool hasEnd = DA.GetData(2, ref end);
            DateTime duration = new DateTime();
            bool hasDuration = DA.GetData(3, ref duration);
            double frameRate = 30.0; DA.GetData(4, ref frameRate);
            List<double> parameters = new List<double>();
            bool hasParams = DA.GetDataList(5, parameters);

            // Don't do anything until parameters are specified
            List<int> frames = new List<int>();
            List<DateTime> times = new List<DateTime>();

            // Both Parameters and Duration must be supplied; otherwise the empty lists are output.
            if (hasParams && parameters.Count > 0 && hasDuration)
            {
                var utils = new TimeUtils();

                if (frameRate <= 0)
                    frameRate = 30.0;
                utils.frameRate = frameRate;

                // Get the total duration in seconds
                DateTime dur = duration;  
                // Measured from utils.zero, so a Duration of 00:00:10 gives 10.
                double durationSecs = utils.ToSeconds(dur);

                // Interpolated times between zero and Duration
                var interpParams = new List<DateTime>();

                // Get the 'Kind' of the pure times
                GH_TimeKind mode = GH_Convert.GetTimeKind(utils.zero, dur);
                // Mixed kinds produce a warning and no interpolated times, which leaves both
                // outputs empty.
                if (mode == GH_TimeKind.Mixed)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Interpolation requires both A and B to represent pure times");
                }
                else
                {
                    foreach (double par in parameters)
                        interpParams.Add(InterpolateDate(GH_Convert.CreatePureTime(0, 0, 0), dur, mode, par));
                }


                if (interpParams.Count > 0)
                {
                    var secsList = new List<double>(interpParams.Select(utils.ToSeconds));

                    // Reset start if at or beyond duration
                    double localStart = utils.ToSeconds(start);
                    double localEnd = localStart;
                    // localEnd serves as the lower bound of the filter below; a Start at or past
                    // Duration resets it to 0, with a remark only when Start was nonzero.
                    if (localStart >= durationSecs)
                    {
                        localEnd = 0;
                        if (localStart > 0)
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Start is at or beyond Duration; ignored and reset to 00:00:00.");
                    }

                    // End defaults to duration if not specified; else use it (clamped)
                    double localEndFinal;
                    if (hasEnd)
                    {
                        double endSecs = utils.ToSeconds(end);
                        // An End at or before zero is treated as absent.
                        if (endSecs <= 0)
                        {
                            localEndFinal = durationSecs;
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "End is at or before 00:00:00; ignored and reset to Duration.");
                        }
                        else
                        {
                            localEndFinal = endSecs;
                        }
                    }
                    else
                    {
                        localEndFinal = durationSecs;
                    }

                    // Clamp bounds to [0, duration] and enforce start <= end
                    localEnd = Math.Max(0.0, Math.Min(localEnd, durationSecs));
                    // Worked example: Start 4 s, End 2 s and Duration 10 s give a lower bound of 4
                    // and an upper bound of max(4, 2) = 4, so only a time of exactly 4 s passes.
                    localEndFinal = Math.Max(localEnd, Math.Min(localEndFinal, durationSecs));

                    // Filter to [start, end] ONLY within interpolated values
                    var passSecs = new List<double>();
                    var passTimes = new List<DateTime>();
                    for (int i = 0; i < secsList.Count; i++)
                    {
                        // Both bounds are inclusive, and the interpolated DateTime is kept
                        // alongside its seconds value.
                        if (secsList[i] >= localEnd && secsList[i] <= localEndFinal)
                        {
                            passSecs.Add(secsList[i]);
                            passTimes.Add(interpParams[i]);
                        }
                    }

                    // Deduplicate in-order using 3 d.p. seconds
                    var seenSecs = new HashSet<double>();
                    var idTimes = new List<double>();
                    var idDates = new List<DateTime>();
                    for (int i = 0; i < passSecs.Count; i++)
                    {
                        // Only the key is rounded: 2.0004 and 2.0001 both map to 2.000, so the
                        // second is dropped, but the kept value stays 2.0004.
                        double key = Math.Round(passSecs[i], 3, MidpointRounding.ToEven);
                        if (!seenSecs.Contains(key))
                        {
                            idTimes.Add(passSecs[i]);
                            idDates.Add(passTimes[i]);
                            seenSecs.Add(key);
                        }
                    }

                    // Convert deduplicated times to frames at requested fps
                    times = idDates;
                    // At 30 fps, 0, 5 and 10 seconds become frames 0, 150 and 300.
                    frames = utils.ToFrames(idTimes);

                    // Optional even sampling if steps specified
                    if (hasSteps && steps > 0 && idTimes.Count > 0)
                    {
                        // First and last in-range times
                        double firstInRange = idTimes[0];
                        double lastInRange = idTimes[idTimes.Count - 1];

                        var sampledSecs = new List<double>();
                        // A single step yields only the first in-range time.
                        if (steps == 1)
                        {
                            sampledSecs.Add(firstInRange);
                        }
                        else
                        {
                            for (int i = 0; i < steps; i++)
                            {
                                // Example: first 0, last 10 and five steps give 0, 2.5, 5, 7.5 and
                                // 10 seconds, which are frames 0, 75, 150, 225 and 300 at 30 fps;
                                // these samples need not match any interpolated time.
                                double t = firstInRange + i * (lastInRange - firstInRange) / (steps - 1);
                                sampledSecs.Add(t);
                            }
                        }

                        // Update outputs to sampled frames and times
                        frames = utils.ToFrames(sampledSecs);
                        // Sampled times are rebuilt from seconds through FromSeconds rather than
                        // taken from the interpolated DateTimes.
                        times = new List<DateTime>(sampledSecs.Select(utils.FromSeconds));
                    }
                }
            }

            DA.SetDataList(0, frames);
            DA.SetDataList(1, times);
        }



        // Helper method to interpolate dates
        private DateTime InterpolateDate(DateTime a, DateTime b, GH_TimeKind kind, double t)
        {
            // Both tick counts are shifted down by 2 for Duration and by 1 for Floating before
            // interpolating; other kinds are used unchanged.
            long aTicks = a.Ticks; long bTicks = b.Ticks;
            switch (kind)
            {
                case GH_TimeKind.Duration: 
                    aTicks -= 2; bTicks -= 2; 
                    break;
                case GH_TimeKind.Floating: 
                    aTicks -= 1; bTicks -= 1; 
                    break;
            }

            // Linear blend in ticks: t = 0 gives a and t = 1 gives b, with Convert.ToInt64
            // rounding the result to whole ticks.
            var result = new DateTime(Convert.ToInt64(aTicks + t * (bTicks - aTicks)));

            // Ensure pure time math
            if(kind == GH_TimeKind.Duration)
                return GH_Convert.CreatePureTime(result);

            // Otherwise keep it
            return result;
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.FrameRange;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b337e7c6-69cf-4be7-9e77-d716b7fc818e");

        /// <summary>
        /// Every seconds value is measured from the pure time zero, and frameRate must be set
        /// before ToFrames is called.
        /// </summary>
        private class TimeUtils
        {
            public DateTime zero;
            public double frameRate;

            public TimeUtils() 
            {
                zero = GH_Convert.CreatePureTime(0, 0, 0);
            }

            public double ToSeconds(DateTime time)
            {
                // Times before zero give negative seconds.
                return (time - zero).TotalSeconds;
            }

            // Seconds → DateTime
            public DateTime FromSeconds(double seconds)
            {
                return zero.AddSeconds(seconds);
            }

            public List<int> ToFrames(IEnumerable<double> secs)
            {
                // Rounds half to even, so 2.5 frames becomes 2 and 3.5 becomes 4.
                return new List<int>(secs.Select(s => (int)Math.Round(s * frameRate, MidpointRounding.ToEven)));
            }
        }
    }
}
