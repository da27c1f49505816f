// Stand-in for Grasshopper's time conversions, written from StreetDataInsight's callers: GH_TimeKind and the GH_Convert
// time members FrameRange calls. A pure time (a duration counted from 0001-01-01 00:00:00) is marked in its sub-microsecond
// ticks: ticks mod 10 is 2 for a Duration (what CreatePureTime makes) and 1 for a Floating time; FrameRange removes those
// marks before it interpolates and CreatePureTime puts the Duration mark back.
using System;
using System.Globalization;

namespace Grasshopper.Kernel
{
    public enum GH_TimeKind { Unset, Mixed, PureTime, PureDate, DateAndTime, Duration, Floating }

    public static partial class GH_Convert
    {
        private const long DurationMark = 2, FloatingMark = 1;

        public static DateTime CreatePureTime(int hour, int minute, int second) => new DateTime(new TimeSpan(hour, minute, second).Ticks + DurationMark);

        /// <summary>The time of day of a value as a Duration (its date dropped, the mark set).</summary>
        public static DateTime CreatePureTime(DateTime time)
        {
            long ticks = time.Ticks % TimeSpan.TicksPerDay;
            return new DateTime(ticks - ticks % 10 + DurationMark);
        }

        private static GH_TimeKind GetTimeKind(DateTime time)
        {
            long mark = time.Ticks % 10;
            if (mark == DurationMark && time.Ticks < TimeSpan.TicksPerDay) return GH_TimeKind.Duration;
            if (mark == FloatingMark) return GH_TimeKind.Floating;
            if (time.TimeOfDay == TimeSpan.Zero) return GH_TimeKind.PureDate;
            return time.Date == DateTime.MinValue.Date ? GH_TimeKind.PureTime : GH_TimeKind.DateAndTime;
        }

        /// <summary>The kind both values share, or Mixed.</summary>
        public static GH_TimeKind GetTimeKind(DateTime a, DateTime b)
        {
            var ka = GetTimeKind(a);
            return ka == GetTimeKind(b) ? ka : GH_TimeKind.Mixed;
        }

        /// <summary>Text with only a time of day ("00:02:30", "1:05:00.5") reads as a Duration.</summary>
        internal static bool TryParsePureTime(string text, out DateTime time)
        {
            time = default;
            var s = (text ?? string.Empty).Trim();
            if (!s.Contains(":") || !TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var span) || span < TimeSpan.Zero || span.Ticks >= TimeSpan.TicksPerDay) return false;
            time = CreatePureTime(new DateTime(span.Ticks));
            return true;
        }
    }
}
