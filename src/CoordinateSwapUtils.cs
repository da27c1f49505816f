/*
 * Parses free-form coordinate text into numbers and swaps the first two values between
 * latitude/longitude order. Sanitize strips labels and brackets and turns separators into commas.
 * ParseValues then calls Tokenize and ParseToken to read decimal, degree-minute-second,
 * hemisphere-lettered or unit-suffixed values. SwapXY exchanges the first two values and can drop
 * the rest, HasPlausibleMagnitude checks that they fit within ±180, and ResolvePreviewOrder swaps
 * them back when they look like latitude followed by longitude. Malformed input raises
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace StreetDataInsight
{
    public static class CoordinateSwapUtils
    {
        /// <summary>
        /// Alternatives are tried in order, so longer words such as longitude match before lat or
        /// lon. Matches are removed anywhere in the text, not only as whole words.
        /// </summary>
        private static readonly Regex LabelsRegex = new Regex(
            @"longitude|elevation|latitude|altitude|height|elev|alt|lat|lon",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly char[] SymbolsToStrip = new[]
        {
            '{', '}', '(', ')', '[', ']', '<', '>', '=', ':'
        };

        private static readonly char[] QuoteChars = new[]
        {
            '"', '\'', '`', '“', '”', '‘', '’'
        };

        private static readonly char[] SeparatorsToUnify = new[]
        {
            ';', '|', '\t', '/'
        };

        /// <summary>
        /// Degrees with ° are required. Minutes (' or ′) are optional, seconds (" or ″) may only
        /// follow minutes, and an optional hemisphere letter may end the value.
        /// </summary>
        private static readonly Regex DmsRegex = new Regex(
            @"^\s*" +
            @"(-?\d+(?:\.\d+)?)" +
            @"\s*°" +
            @"\s*(?:" +
               @"(\d+(?:\.\d+)?)" +
               @"\s*['′]" +
               @"\s*(?:" +
                 @"(\d+(?:\.\d+)?)" +
                 @"\s*[""″]" +
                @"\s*)?" +
             @")?" +
            @"\s*([NSEWnsew])?" +
            @"\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// A plain number with an optional hemisphere letter before or after it and an optional
        /// degree sign.
        /// </summary>
        private static readonly Regex NsewRegex = new Regex(
            @"^\s*([NSEWnsew])?\s*(-?\d+(?:\.\d+)?)\s*°?\s*([NSEWnsew])?\s*$",
            RegexOptions.Compiled);

        private static readonly Regex UnitSuffixRegex = new Regex(
            @"^([+-]?\d+(?:\.\d+)?)\s*(?:meters|feet|m|ft)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Used only when splitting on commas gave a single token, to pull several values out of
        /// text such as 40.7 -74.0.
        /// </summary>
        private static readonly Regex FallbackValuePattern = new Regex(
            @"[NSEWnsew]?\s*[+-]?\d+(?:\.\d+)?(?:\s*°\s*\d+(?:\.\d+)?\s*['′](?:\s*\d+(?:\.\d+)?\s*[""″])?)?" +
            @"°?[NSEWnsew]?(?:\s*(?:meters|feet|m|ft))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Sanitize(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            string s = input.Trim();
            s = LabelsRegex.Replace(s, string.Empty);
            foreach (char ch in SymbolsToStrip)
                s = s.Replace(ch.ToString(), string.Empty);

            // When semicolons and commas both appear, commas are read as decimal marks: 40,7;-74,0
            // becomes 40.7;-74.0 and then 40.7,-74.0.
            if (s.Contains(';') && s.Contains(','))
                s = s.Replace(',', '.');

            // Every remaining separator becomes a comma, so Tokenize only has to split on one
            // character; / also counts as a separator.
            foreach (char ch in SeparatorsToUnify)
                s = s.Replace(ch, ',');

            return s.Trim();
        }

        /// <summary>
        /// Leading quote characters are always removed. Trailing ones are removed freely when there
        /// is no degree sign, but in a token containing ° only as many are removed as were taken
        /// from the front. This keeps the closing " of 40°26'46" for DmsRegex.
        /// </summary>
        private static string TrimQuotes(string token)
        {
            int start = 0;
            while (start < token.Length && QuoteChars.Contains(token[start]))
                start++;
            int end = token.Length - 1;
            while (end >= start && QuoteChars.Contains(token[end]) && (token.Length - 1 - end < start || token.IndexOf('°') < 0))
                end--;
            return (start > end) ? string.Empty : token.Substring(start, end - start + 1);
        }

        public static string[] Tokenize(string sanitized)
        {
            if (string.IsNullOrWhiteSpace(sanitized))
                return Array.Empty<string>();
            string[] rawSplit = sanitized.Split(',');
            var tokens = new List<string>();

            foreach (string raw in rawSplit)
            {
                string t = TrimQuotes(raw.Trim()).Trim();
                // An empty piece between separators, including one from a leading or trailing
                // comma, makes the whole input fail.
                if (t.Length == 0)
                    throw new FormatException("Malformed coordinate: empty value between separators.");
                tokens.Add(t);
            }
            // With a single token the fallback pattern extracts separate values, e.g. 40.7 -74.0
            // gives 40.7 and -74.0. Two or more matches replace the token; otherwise the token is
            // kept as it is.
            if (tokens.Count == 1)
            {
                string[] fallback = FallbackValuePattern.Matches(tokens[0])
                    .Cast<Match>()
                    .Select(m => m.Value.Trim())
                    .Where(v => v.Length > 0)
                    .ToArray();

                if (fallback.Length >= 2)
                    return fallback;
            }

            return tokens.ToArray();
        }

        public static double ParseToken(string token)
        {
            token = token?.Trim() ?? string.Empty;

            // DMS is tried first, then a plain number with a hemisphere letter, then a number with
            // a length unit; anything else throws.
            Match dmsMatch = DmsRegex.Match(token);
            if (dmsMatch.Success)
            {
                double deg = double.Parse(dmsMatch.Groups[1].Value, CultureInfo.InvariantCulture);

                double min = dmsMatch.Groups[2].Success
                    ? double.Parse(dmsMatch.Groups[2].Value, CultureInfo.InvariantCulture)
                    : 0.0;

                double sec = dmsMatch.Groups[3].Success
                    ? double.Parse(dmsMatch.Groups[3].Value, CultureInfo.InvariantCulture)
                    : 0.0;

                // The parts are summed as magnitudes and the sign is applied afterwards: 40°26'46"
                // gives 40 + 0.4333 + 0.0128 ≈ 40.4461.
                double decimalDeg = Math.Abs(deg) + (min / 60.0) + (sec / 3600.0);

                string hemiSuffix = dmsMatch.Groups[4].Success 
                    ? dmsMatch.Groups[4].Value.ToUpperInvariant() 
                    : null;

                // A hemisphere letter overrides the written sign, so -40°N is +40. Without a
                // letter the sign is read from the text rather than from deg, so -0°30' still
                // yields -0.5.
                if (hemiSuffix == "S" || hemiSuffix == "W")
                    decimalDeg = -decimalDeg;
                else if (hemiSuffix == null && dmsMatch.Groups[1].Value.StartsWith("-"))
                    decimalDeg = -decimalDeg;

                return decimalDeg;
            }

            Match nsewMatch = NsewRegex.Match(token);
            if (nsewMatch.Success)
            {
                double value = double.Parse(nsewMatch.Groups[2].Value, CultureInfo.InvariantCulture);

                string hemi = nsewMatch.Groups[1].Success ? nsewMatch.Groups[1].Value
                           : nsewMatch.Groups[3].Success ? nsewMatch.Groups[3].Value
                           : null;

                // With a letter the magnitude is used and S or W makes it negative, e.g. S 33.9
                // gives -33.9. A letter before the number wins over one after it, and without a
                // letter the number keeps its own sign.
                if (!string.IsNullOrEmpty(hemi))
                {
                    hemi = hemi.ToUpperInvariant();
                    value = Math.Abs(value);
                    if (hemi == "S" || hemi == "W")
                        value = -value;
                }

                return value;
            }

            Match unitMatch = UnitSuffixRegex.Match(token);
            if (unitMatch.Success)
            {
                // The unit is only matched, not converted: 12 ft and 12 m both give 12.
                return double.Parse(unitMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            throw new FormatException($"Could not parse value: '{token}'");
        }

        public static double[] ParseValues(string sanitized)
        {
            string[] tokens = Tokenize(sanitized);
            var parsed = new List<double>();

            // The first two tokens must parse, so a bad first or second value rethrows. Later
            // unreadable tokens are skipped, e.g. 40.7,-74.0,abc gives two values.
            for (int i = 0; i < tokens.Length; i++)
            {
                try
                {
                    parsed.Add(ParseToken(tokens[i]));
                }
                catch (FormatException) when (i >= 2)
                {
                    continue;
                }
                catch (FormatException)
                {
                    throw;
                }
            }

            return parsed.ToArray();
        }

        public static double[] SwapXY(double[] values, bool removeElevation)
        {
            if (values == null || values.Length < 2)
                throw new ArgumentException("At least 2 numeric values are required to swap.");

            // Working on a copy leaves the caller's array unchanged; with removeElevation,
            // everything after the first two values is dropped.
            var list = new List<double>(values);
            double first = list[0];
            list[0] = list[1];
            list[1] = first;

            if ((list.Count > 2) && removeElevation)
                list.RemoveRange(2, list.Count - 2);

            return list.ToArray();
        }

        public static bool HasPlausibleMagnitude(double[] values)
        {
            if (values == null || values.Length < 2) return false;
            double d0 = values[0];
            double d1 = values[1];

            if (double.IsNaN(d0) || double.IsNaN(d1) || double.IsInfinity(d0) || double.IsInfinity(d1))
                return false;

            // The same ±180 bound applies to both values, e.g. (100, 50) passes; NaN or infinity
            // fails.
            return Math.Abs(d0) <= 180.0 && Math.Abs(d1) <= 180.0;
        }
        public static double[] ResolvePreviewOrder(double[] swappedValues)
        {
            // Null becomes an empty array; a one-element array comes back as the same instance.
            if (swappedValues == null || swappedValues.Length < 2)
                return swappedValues ?? Array.Empty<double>();

            double d0 = swappedValues[0];
            double d1 = swappedValues[1];
            double[] result = (double[])swappedValues.Clone();
            // The clone is swapped when the first value fits the latitude range and the second
            // fits the longitude range: [40.7, -74.0] becomes [-74.0, 40.7]. When both lie within
            // ±90 the condition holds in either order, so such pairs are always swapped.
            if (d0 >= -90.0 && d0 <= 90.0 && d1 >= -180.0 && d1 <= 180.0)
            {
                result[0] = d1;
                result[1] = d0;
            }
            return result;
        }
    }
}
