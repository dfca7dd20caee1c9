/*
 * Works out how many millimetres one drawing unit is, and matches measured frame sizes against a
 * five-row table of standard sheet edges, either from geometry alone or from a sheet format found
 * in a layout name. Every matcher reads its tolerances from SizingOptions and shares the
 * StandardSheets table. Each matcher returns a SheetSize carrying the nominal width and length
 * plus a multiplier. FitExtentsToScale takes such a SheetSize and a unit factor like the one
 * ResolveDrawingScale returns, and turns them back into a rectangle in drawing units. Wildcard
 * name patterns become regular expressions that are cached in a dictionary guarded by one lock.
 * The remaining types are plain data holders and boolean rule checks over small criteria structs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Analysis
{
    /// <summary>
    /// Ermittelt den Einheitenfaktor einer Zeichnung, erkennt Normblattformate und vergleicht Layoutnamen mit Mustern.
    /// </summary>
    internal static class ScaleResolver
    {
        /// <summary>
        /// Liefert den Faktor von Zeichnungseinheiten nach Millimeter.
        /// </summary>
        public static double ResolveDrawingScale(Database database, SizingOptions options)
        {
            // A positive MinScale overrides everything, including the drawing's INSUNITS setting.
            // With the default of 0, the unit switch below decides.
            if (options.MinScale > 0) return options.MinScale;
            // Each listed unit returns millimetres per unit, for example Inches gives 25.4 and
            // Meters gives 1000. A unit not listed falls through to the extents heuristic below.
            switch (database.Insunits)
            {
                case UnitsValue.Millimeters: return 1.0;
                case UnitsValue.Centimeters: return 10.0;
                case UnitsValue.Decimeters: return 100.0;
                case UnitsValue.Meters: return 1000.0;
                case UnitsValue.Inches: return 25.4;
                case UnitsValue.Feet: return 304.8;
                case UnitsValue.MicroInches: return 2.5399999999999997E-05;
                case UnitsValue.Mils: return 0.0254;
                case UnitsValue.Yards: return 914.4;
                case UnitsValue.Miles: return 1609344.0;
                case UnitsValue.Kilometers: return 1e6;
                case UnitsValue.Microns: return 0.001;
            }
            // Heuristic for unitless or unlisted units: a drawing whose extents have a short side
            // from 20 up to but not including 100 is read as centimetres. It is accepted only if,
            // scaled by 10, it matches a standard sheet.
            try
            {
                // Reading Extmax and Extmin sits inside the try, so any exception here ends in the
                // final return of 1.0.
                double extentWidth = Math.Abs(database.Extmax.X - database.Extmin.X);
                double extentHeight = Math.Abs(database.Extmax.Y - database.Extmin.Y);
                double shortSide = Math.Min(extentWidth, extentHeight);
                if (shortSide >= 20 && shortSide < 100)
                {
                    // Example: extents of 59.4 by 84.1 become 594 by 841 mm. That matches the 594
                    // × 841 row exactly, so the method returns 10.
                    double shortSideMm = shortSide * 10;
                    double longSideMm = Math.Max(extentWidth, extentHeight) * 10;
                    foreach (var sheet in StandardSheets)
                    {
                        // Each side's tolerance is the larger of the absolute and the relative
                        // tolerance. For the 594 edge with defaults that is max(5, 594 × 0.03) =
                        // 17.82 mm.
                        double widthTolerance = Math.Max(options.AbsoluteTolerance, sheet.Item2 * options.RatioTolerance);
                        double lengthTolerance = Math.Max(options.AbsoluteTolerance, sheet.Item3 * options.RatioTolerance);
                        if (Math.Abs(shortSideMm - sheet.Item2) <= widthTolerance && Math.Abs(longSideMm - sheet.Item3) <= lengthTolerance)
                            return 10.0;
                    }
                }
            }
            catch { }
            // Fallback factor when no unit matched, the short side was out of range, no sheet
            // matched, or reading the extents threw.
            return 1.0;
        }
        /// <summary>
        /// Sucht das passende Normblatt für die Seitenlängen mit dem Seitenverhältnis-Grenzwert der Optionen.
        /// </summary>
        public static SheetSize? MatchSheetSize(double width, double height, SizingOptions options) { return MatchSheetSizeWithinRatio(width, height, options, options.MaxAspectRatio); }
        /// <summary>
        /// Sucht das Normblatt und den Maßstab, die den Seitenlängen am nächsten kommen.
        /// </summary>
        public static SheetSize? MatchSheetSizeWithinRatio(double width, double height, SizingOptions options, double maxAspectRatio)
        {
            // Orientation is ignored: the shorter side is always compared with sheet widths and
            // the longer side with sheet lengths.
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            // Degenerate frames with a side of 1 unit or less never match.
            if (shortSide <= 1.0 || longSide <= 1.0) return null;
            // MinSideLength, 150 by default, rejects small frames before any scale is tried.
            if (shortSide < options.MinSideLength) return null;
            // Frames more elongated than the limit maxAspectRatio are rejected before any sheet is tried. The
            // default MaxAspectRatio is 2.5.
            if ((longSide / shortSide) > maxAspectRatio) return null;
            // Keeps the lowest-scoring candidate across all scale and sheet pairs; null remains if
            // nothing passes the short-side filter and a long-side branch.
            SheetSize? best = null;
            double bestScore = double.MaxValue;
            // The outer loop walks ScaleCandidates in their listed order. Because a candidate
            // replaces the best only on a strictly lower score, that order settles ties.
            foreach (double scale in options.ScaleCandidates)
            {
                foreach (var sheet in StandardSheets)
                {
                    // A sheet is scaled up to drawing size, so measured sides are compared with
                    // scale × nominal millimetres.
                    double scaledWidth = sheet.Item2 * scale;
                    double scaledLength = sheet.Item3 * scale;
                    double widthTolerance = Math.Max(options.AbsoluteTolerance, scaledWidth * options.RatioTolerance);
                    // The short side must match the scaled sheet width within tolerance. Otherwise
                    // none of the long-side branches below is tried for this pair.
                    if (Math.Abs(shortSide - scaledWidth) > widthTolerance)
                        continue;
                    double lengthTolerance = Math.Max(options.AbsoluteTolerance, scaledLength * options.RatioTolerance);
                    // Overflow allowance for a long side that runs past the sheet: at least the
                    // length tolerance, and with the default OverflowFactor 0.3 up to 30 % of the
                    // scaled length.
                    double overflowTolerance = Math.Max(lengthTolerance, scaledLength * options.OverflowFactor);
                    double extension = 0.0;
                    // First branch: an extended sheet whose extra length snaps to an eighth step.
                    // Example at scale 100 with the 594 × 841 row: shortSide 59400 and longSide
                    // 105125 give fraction 0.25, so extension is 0.25. This branch is checked
                    // before the plain and overflow branches, so a snapped extension wins over
                    // them.
                    if (longSide > scaledLength && TryGetEighthStep(longSide / scaledLength - 1.0, out extension))
                    {
                        SheetSize size = new SheetSize();
                        // The displayed name comes from a resource format string filled with the
                        // sheet name, the extension fraction and the scale.
                        size.Name = string.Format(Resources.LazyStrings.GetString2536(), sheet.Item1, extension, scale);
                        size.Width = sheet.Item2;
                        // Length is stored in sheet millimetres as the measured long side divided
                        // by the scale, for example 105125 / 100 = 1051.25. It is not the nominal
                        // length.
                        size.Length = longSide / scale;
                        size.Multiplier = scale;
                        var candidate = size;
                        // Score sums the short-side error and the distance from the snapped
                        // extended length. The example above scores 0 + |105125 − 84100 × 1.25| =
                        // 0.
                        double score = Math.Abs(shortSide - scaledWidth) + Math.Abs(longSide - scaledLength * (1.0 + extension));
                        // Strict comparison keeps the earlier candidate when two score the same.
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                    else if (Math.Abs(longSide - scaledLength) <= lengthTolerance)
                    {
                        SheetSize size = new SheetSize();

                        // Plain match: the long side lies within tolerance of the scaled sheet
                        // length, above or below it, and nominal length is kept.
                        size.Name = string.Format(Resources.LazyStrings.GetString2537(), sheet.Item1, scale);
                        size.Width = sheet.Item2;
                        size.Length = sheet.Item3;
                        size.Multiplier = scale;
                        var candidate = size;
                        // Both side errors count fully, so a closer scale or sheet lowers the
                        // score.
                        double score = Math.Abs(shortSide - scaledWidth) + Math.Abs(longSide - scaledLength);
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                    else if (longSide > scaledLength && longSide <= scaledLength + overflowTolerance)
                    {
                        SheetSize size = new SheetSize();

                        // A long side that overruns within the overflow allowance is still
                        // reported as the plain sheet with its nominal length.
                        size.Name = string.Format(Resources.LazyStrings.GetString2537(), sheet.Item1, scale);
                        size.Width = sheet.Item2;
                        size.Length = sheet.Item3;
                        size.Multiplier = scale;
                        var candidate = size;
                        // The overrun is weighted by 0.01, so the short-side error dominates. An
                        // overrun of 500 units adds only 5 to the score.
                        double score = Math.Abs(shortSide - scaledWidth) + (longSide - scaledLength) * 0.01;
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                    else if (longSide > scaledLength && HasDistinctStandardEdge(longSide, scaledLength, options))
                    {
                        SheetSize size = new SheetSize();

                        // A long side that lies near some unscaled standard edge, and clearly
                        // differs from the expected length, is also reported with nominal length.
                        size.Name = string.Format(Resources.LazyStrings.GetString2537(), sheet.Item1, scale);
                        size.Width = sheet.Item2;
                        size.Length = sheet.Item3;
                        size.Multiplier = scale;
                        var candidate = size;
                        // The overrun is weighted by 0.001 here, so this branch scores lower than
                        // the overflow branch for the same overrun.
                        double score = Math.Abs(shortSide - scaledWidth) + Math.Abs(longSide - scaledLength) * 0.001;
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                    else if (longSide > scaledLength)
                    {
                        SheetSize size = new SheetSize();

                        // Last resort for any longer long side: a separate resource format names
                        // it, and Length becomes the measured long side divided by the scale.
                        size.Name = string.Format(Resources.LazyStrings.GetString2538(), sheet.Item1, scale);
                        size.Width = sheet.Item2;
                        size.Length = longSide / scale;
                        size.Multiplier = scale;
                        var candidate = size;
                        // Shares the 0.001 weight with the previous branch, so the short-side fit
                        // still decides between candidates.
                        double score = Math.Abs(shortSide - scaledWidth) + (longSide - scaledLength) * 0.001;
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                }
            }
            // Fallback only when no scale candidate matched and the frame is close to the √2
            // ratio, that is between about 1.364 and 1.464.
            if (best == null && Math.Abs((longSide / shortSide) - 1.41421356) <= 0.05)
            {
                double bestDistance = double.MaxValue;
                foreach (var sheet in StandardSheets)
                {
                    // Derives the multiplier directly from the short side instead of from
                    // ScaleCandidates. Sheets larger than the frame (multiple below 1) are
                    // skipped.
                    double multiple = shortSide / sheet.Item2;
                    if (multiple < 1.0)
                        continue;
                    // The long side must imply nearly the same multiple: a relative difference
                    // above 3 % discards the sheet.
                    if (Math.Abs(longSide / sheet.Item3 - multiple) / multiple > 0.03)
                        continue;
                    // Prefers the sheet whose multiple is closest to a whole number. Example: 1188
                    // × 1682 against the 594 × 841 row gives multiples 2 and 2, so the distance is
                    // 0.
                    double distance = Math.Abs(multiple - Math.Round(multiple));
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        // Name and Multiplier both use the rounded multiple, so 2.4 is reported as
                        // 2.
                        best = new SheetSize
                        {
                            Name = string.Format(Resources.LazyStrings.GetString2537(), sheet.Item1, Math.Round(multiple)),
                            Width = sheet.Item2,
                            Length = sheet.Item3,
                            Multiplier = Math.Round(multiple)
                        };
                    }
                }
            }
            // Null when neither the candidate scan nor the √2 fallback produced a sheet.
            return best;
        }
        /// <summary>
        /// Prüft, ob die lange Seite einer anderen Normkante entspricht und deutlich von der erwarteten Länge abweicht.
        /// </summary>
        private static bool HasDistinctStandardEdge(double length, double expectedLength, SizingOptions options)
        {
            // Only an overrunning length can count as a distinct edge.
            if (length <= expectedLength) return false;
            // The tolerance here is relative to the measured length, not to the sheet edge.
            double tolerance = Math.Max(options.AbsoluteTolerance, length * options.RatioTolerance);
            // Compares against the raw millimetre edges of the table, both short and long, not
            // against scaled ones.
            foreach (var sheet in StandardSheets)
            {
                // A match on either edge of any row is enough. The loop returns on the first row
                // that also passes the distinctness check.
                if (Math.Abs(length - sheet.Item2) <= tolerance || Math.Abs(length - sheet.Item3) <= tolerance)
                {
                    // The edge must also differ from expectedLength by more than the
                    // tolerance, so a near-exact length is not counted twice.
                    if (Math.Abs(length - expectedLength) > tolerance)
                        return true;
                }
            }
            // False when no table edge is within tolerance, or every near edge is also within
            // tolerance of expectedLength.
            return false;
        }
        /// <summary>
        /// Rastet einen Verlängerungsanteil auf Achtelschritte zwischen 1/8 und 3 ein.
        /// </summary>
        private static bool TryGetEighthStep(double fraction, out double step)
        {
            step = 0.0;
            if (fraction <= 0) return false;
            // Rounds to the nearest eighth. Steps 1 to 24 cover extensions from 1/8 to 3 times the
            // length. Example: 0.26 rounds to 2 eighths, which is 0.25; the difference is 0.01,
            // which is within 0.015, so step = 0.25.
            double eighths = Math.Round(fraction * 8.0);
            // Outside 1 to 24 eighths the fraction is not treated as an extension. For example,
            // 3.1 rounds to 25 eighths and is rejected.
            if (eighths < 1 || eighths > 24)
                return false;
            double snapped = eighths * 0.125;
            // Only fractions within 0.015 of the step snap. For example, 0.2 rounds to 2 eighths
            // (0.25), but the difference 0.05 fails.
            if (Math.Abs(fraction - snapped) > 0.015)
                return false;
            step = snapped;
            return true;
        }
        /// <summary>
        /// Erkennt ein verlängertes Normblatt anhand von Format und Verlängerungsanteil im Namen.
        /// </summary>
        public static SheetSize? MatchSheetNameScale(string name, double width, double height, SizingOptions options) {
            // Empty or whitespace names never match.
            if (string.IsNullOrWhiteSpace(name)) return null;

            // The first pattern must match, and its group 1 supplies the format part of the sheet
            // name.
            var tratioMatch = Regex.Match(name, Resources.LazyStrings.GetString2539(), RegexOptions.IgnoreCase);

            if (!tratioMatch.Success) return null;

            // A second pattern must also match. It supplies the extension figure through a named
            // group.
            var tratioMatch2 = Regex.Match(name, Resources.LazyStrings.GetString2540(), RegexOptions.IgnoreCase);

            if (!tratioMatch2.Success) return null;

            // Parsed with the invariant culture, so only a period is read as the decimal
            // separator. Unparsable text yields null.
            if (!double.TryParse(tratioMatch2.Groups[Resources.LazyStrings.GetString2541()].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double tRatio))
                return null;

            // Values above 1 and up to 100 are read as percentages, so 25 becomes 0.25. Values of
            // 1 or less are used as fractions; exactly 1.0 stays as doubling.
            if (tRatio > 1.0 && tRatio <= 100.0) tRatio /= 100.0;
            // After the percentage step, anything non-positive or above 3 (including raw values
            // over 100) is rejected.
            if (tRatio <= 0.0 || tRatio > 3.0) return null;

            // The sheet name is a resource prefix plus the captured text. The lookup then ignores
            // case.
            string tSize = Resources.LazyStrings.GetString1495() + tratioMatch.Groups[1].Value;
            var tBase = StandardSheets.FirstOrDefault(x => string.Equals(x.Item1, tSize, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on the tuple array yields a default tuple with a null name when
            // nothing matches. This check turns that into null.
            if (string.IsNullOrEmpty(tBase.Item1)) return null;

            double w = Math.Min(width, height);
            double l = Math.Max(width, height);

            if (w <= 0 || l <= 0) return null;

            // The multiplier comes from the short side and is rounded. A frame under half the base
            // width rounds to 0 and is rejected.
            double tMult = w / tBase.Item2;
            if (tMult <= 0) return null;
            double tRoundedMult = Math.Round(tMult);
            if (tRoundedMult <= 0) return null;

            // Tolerance is relative to the scaled width. Example: base 594 and multiplier 2 give
            // max(5, 1188 × 0.03) = 35.64.
            double tTol = Math.Max(options.AbsoluteTolerance, tBase.Item2 * tRoundedMult * options.RatioTolerance);

            if (Math.Abs(w - tBase.Item2 * tRoundedMult) > tTol) return null;

            // Expected long side is base length × (1 + ratio) × multiplier. Example: 841 × 1.25 ×
            // 2 = 2102.5.
            double tNetLengthShort = tBase.Item3 * (1.0 + tRatio) * tRoundedMult;
            double tLengthTol = Math.Max(options.AbsoluteTolerance, tNetLengthShort * options.RatioTolerance);

            // Unlike the geometric matcher, there is no overflow allowance: the long side must fit
            // the computed length within tolerance.
            if (Math.Abs(l - tNetLengthShort) > tLengthTol) return null;

            // Length is the extended length per multiplier, 2102.5 / 2 = 1051.25 in the example.
            return new SheetSize
            {
                Name = string.Format(Resources.LazyStrings.GetString2538(), tBase.Item1, tRoundedMult),
                Width = tBase.Item2,
                Length = tNetLengthShort / tRoundedMult,
                Multiplier = tRoundedMult
            };
        }
        /// <summary>
        /// Erkennt ein vervielfachtes Normblatt anhand des Formats im Namen.
        /// </summary>
        public static SheetSize? MatchSheetNameRatio(string name, double width, double height, SizingOptions options) {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Names containing a particular resource text are excluded before the format pattern
            // is tried.
            if (name.Contains(Resources.LazyStrings.LookupString944())) return null;
            // Group 1 of this pattern supplies the format part, combined with the same resource
            // prefix as in MatchSheetNameScale.
            var sqMatch = Regex.Match(name, Resources.LazyStrings.GetString2542(), RegexOptions.IgnoreCase);
            if (!sqMatch.Success) return null;

            string sqStr = Resources.LazyStrings.GetString1495() + sqMatch.Groups[1].Value;
            var sqBase = StandardSheets.FirstOrDefault(x => string.Equals(x.Item1, sqStr, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(sqBase.Item1)) return null;

            double w = Math.Min(width, height);
            double l = Math.Max(width, height);
            if (w <= 0 || l <= 0) return null;
            // The long-to-short ratio is capped by MaxScaleRatio, 4.2 by default. This is a
            // separate limit from the MaxAspectRatio used by the geometric matcher.
            if ((l / w) > options.MaxScaleRatio) return null;

            double tMult = w / sqBase.Item2;
            if (tMult <= 0) return null;
            // The multiplier is the short side over the base width, rounded. For example, 1188 /
            // 594 = 2.
            double tRoundedMult = Math.Round(tMult);
            if (tRoundedMult <= 0) return null;

            double tTol = Math.Max(options.AbsoluteTolerance, sqBase.Item2 * tRoundedMult * options.RatioTolerance);
            if (Math.Abs(w - sqBase.Item2 * tRoundedMult) > tTol) return null;

            double nomLen = sqBase.Item3 * tRoundedMult;
            double lenTol = Math.Max(options.AbsoluteTolerance, nomLen * options.RatioTolerance);

            // A long side shorter than nominal by more than the tolerance yields null.
            if (l + lenTol < nomLen) return null;
            // Within tolerance on either side, the sheet is reported as the plain multiple with
            // nominal length.
            if (Math.Abs(l - nomLen) <= lenTol)
            {
                return new SheetSize
                {
                    Name = string.Format(Resources.LazyStrings.GetString2537(), sqBase.Item1, tRoundedMult),
                    Width = sqBase.Item2, // Nominal Width
                    Length = sqBase.Item3,   // Nominal Length
                    Multiplier = tRoundedMult
                };
            }

            // Any longer long side is reported as extended, with no upper bound apart from the
            // MaxScaleRatio check. Example: w 1188 and l 3000 on the 594 × 841 row give multiplier
            // 2 and Length 1500.
            return new SheetSize
            {
                Name = string.Format(Resources.LazyStrings.GetString2538(), sqBase.Item1, tRoundedMult),
                Width = sqBase.Item2, // Nominal Width
                Length = l / tRoundedMult,
                Multiplier = tRoundedMult
            };
        }
        /// <summary>
        /// Passt die Ausdehnung an das erkannte Blatt an und liefert die Blattmaße in Millimeter.
        /// </summary>
        public static bool FitExtentsToScale(SheetSize? sheet, Extents3d extents, double unitScale, out Extents3d fitted, out double widthMm, out double heightMm) {
            // If the method fails, fitted stays the input extents and widthMm and heightMm hold the unscaled size in
            // millimetres. Callers get usable values even when it returns false.
            fitted = extents;
            // These default outputs are raw extents times unitScale, taken before any validity
            // check.
            widthMm = (extents.MaxPoint.X - extents.MinPoint.X) * unitScale;
            heightMm = (extents.MaxPoint.Y - extents.MinPoint.Y) * unitScale;
            if (!sheet.HasValue || !sheet.Value.IsValid) return false;
            var size = sheet.Value;
            // A stored multiplier greater than 0 is used as is. Otherwise it is estimated from the
            // shorter measured side in millimetres over the sheet width.
            double multiplier = size.Multiplier > 0 ? size.Multiplier : (Math.Min(widthMm, heightMm) / size.Width);
            if (multiplier <= 0 || size.Width <= 0 || size.Length <= 0) return false;
            double extentWidth = extents.MaxPoint.X - extents.MinPoint.X;
            double extentHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
            // The sheet size is converted back to drawing units by dividing by the unit factor unitScale.
            double sheetLength = size.Length * multiplier / unitScale;
            double sheetWidth = size.Width * multiplier / unitScale;
            // The longer sheet edge goes to whichever extents axis is longer. Equal axes put
            // Length along X.
            double fittedWidth = extentWidth >= extentHeight ? sheetLength : sheetWidth;
            double fittedHeight = extentWidth >= extentHeight ? sheetWidth : sheetLength;
            if (fittedWidth <= 0 || fittedHeight <= 0) return false;
            // The sheet may exceed the measured extents by at most 2 % on either axis, or the fit
            // is refused. Example: extents of 84100 × 59400 at unitScale 1 with Width 594, Length
            // 841 and Multiplier 100 fit exactly.
            if (fittedWidth > extentWidth * 1.02 || fittedHeight > extentHeight * 1.02) return false;
            var origin = extents.MinPoint;
            // The fitted rectangle is anchored at the extents' minimum corner and keeps its Z
            // value. It can only shrink or grow by up to 2 %, never move.
            fitted = new Extents3d(origin, new Point3d(origin.X + fittedWidth, origin.Y + fittedHeight, origin.Z));
            widthMm = fittedWidth * unitScale;
            heightMm = fittedHeight * unitScale;
            return true;
        }
        /// <summary>
        /// Vergleicht einen Namen mit einem Platzhaltermuster; die erzeugten Ausdrücke werden zwischengespeichert.
        /// </summary>
        public static bool MatchesPattern(string name, string wildcardPattern)
        {
            // Null or empty names and patterns never match, and nothing is cached for them.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(wildcardPattern)) return false;
            Regex regex;
            // The lock covers only the lookup and insert on the shared cache. Each distinct
            // pattern string is compiled once and then reused.
            lock (PatternLock)
            {
                if (!PatternCache.TryGetValue(wildcardPattern, out regex))
                {
                    // The pattern is escaped first, so regex metacharacters in it are literal. Two
                    // resource-defined replacements then rewrite escaped sequences, and resource
                    // prefix and suffix texts wrap the result.
                    string pattern = Resources.LazyStrings.GetString2543() + Regex.Escape(wildcardPattern).Replace(Resources.LazyStrings.GetString2544(), Resources.LazyStrings.GetString2545()).Replace(Resources.LazyStrings.GetString2546(), Resources.LazyStrings.GetString1506()) + Resources.LazyStrings.GetString2547();
                    regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    // The cache key is the exact pattern string (ordinal comparison). Patterns
                    // that differ only in case get separate entries, although matching itself
                    // ignores case.
                    PatternCache[wildcardPattern] = regex;
                }
            }
            // Matching runs outside the lock on the shared Regex instance, which .NET allows from
            // several threads.
            return regex.IsMatch(name);
        }
        /// <summary>
        /// True, wenn der Name zu einem der Muster passt.
        /// </summary>
        public static bool AnyPatternMatches(string name, IEnumerable<string> patterns) {
            // A null list means no match. Null entries inside it are passed on and rejected by
            // MatchesPattern's empty check.
            if (patterns == null) return false;
            return patterns.Any(p => MatchesPattern(name, p));
        }
        /// <summary>
        /// Only reports whether the simplification succeeded; the points are discarded.
        /// </summary>
        public static bool TryGetVertices(Polyline polyline)
        {
            Point2d[] _;
            return TryGetVertexPoints(polyline, out _);
        }
        /// <summary>
        /// points is null whenever the method returns false.
        /// </summary>
        public static bool TryGetVertexPoints(Polyline polyline, out Point2d[] points)
        {
            points = null;
            int[] indices;
            if (!TryGetSimplifiedIndices(polyline, out indices)) return false;
            // Converts the kept vertex indices back into 2D points in their returned order.
            points = indices.Select(polyline.GetPoint2dAt).ToArray();
            return true;
        }
        /// <summary>
        /// indices is null whenever the method returns false.
        /// </summary>
        internal static bool TryGetSimplifiedIndices(Polyline polyline, out int[] indices)
        {
            indices = null;
            if (polyline == null) return false;
            int vertexCount = polyline.NumberOfVertices;
            // Polylines with fewer than 4 or more than 64 vertices are rejected without calling
            // QuadDetector.
            if (vertexCount < 4 || vertexCount > 64) return false;
            // Each point carries its original vertex index, so the result can be mapped back to
            // the polyline.
            var eckpunkte = new List<IndexedPoint>(vertexCount);
            var bulgeWerte = new List<double>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                var point = polyline.GetPoint2dAt(i);
                eckpunkte.Add(new IndexedPoint(i, point.X, point.Y));
                bulgeWerte.Add(polyline.GetBulgeAt(i));
            }
            IndexedPoint[] ecken;
            // Points, per-vertex bulges and the closed flag are passed together. Whether a result
            // exists is left entirely to QuadDetector.TryFindQuad.
            if (!QuadDetector.TryFindQuad(eckpunkte, bulgeWerte, polyline.Closed, out ecken)) return false;
            indices = ecken.Select(ec => ec.Index).ToArray();
            return true;
        }
        /// <summary>
        /// Returns false with default extents instead of letting an exception escape.
        /// </summary>
        public static bool TryGetGeometricExtents(Entity entity, out Extents3d extents)
        {
            extents = new Extents3d();
            try
            {
                // AutoCAD throws here for entities with no geometric extents; the catch below
                // turns that into false.
                extents = entity.GeometricExtents;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Guards PatternCache, which is shared by every MatchesPattern caller.
        /// </summary>
        private static readonly object PatternLock = new object();
        /// <summary>
        /// Compiled patterns keyed by the exact wildcard text.
        /// </summary>
        private static readonly Dictionary<string, Regex> PatternCache = new Dictionary<string, Regex>(StringComparer.Ordinal);

        /// <summary>
        /// Each row holds a resource name, the short edge and the long edge in millimetres. Rows
        /// run from largest to smallest, and each row's long edge equals the previous row's short
        /// edge.
        /// </summary>
        private static readonly(string Name, double w, double h)[] StandardSheets = {
            (Resources.LazyStrings.GetString171(), 841, 1189),
            (Resources.LazyStrings.GetString170(), 594, 841),
            (Resources.LazyStrings.GetString169(), 420, 594),
            (Resources.LazyStrings.GetString168(), 297, 420),
            (Resources.LazyStrings.GetString167(), 210, 297)
        };
    }
    /// <summary>
    /// Ergebnisdaten eines analysierten Blatts.
    /// </summary>
    public class SheetInfo {
        public ObjectId ViewportId;
        public ObjectId SheetId;
        public string LayoutName, Label;
        public EntityKind Layout;
        public LabelKind Margins;
        public DrawingInfo Info;
        public string Title;
        public string Subtitle;
        public string Notes;
        public string Comment;
        public string Description;
        public double[] DrawingSize;
        public Extents3d Extents;
        public double Width;
        public double Height;
        public string PaperSize;
        public double ScaleFactor;
        public double Rotation;
        public string Category;
        public CadBatchPrint.Core.SheetSizingOverride SizingOverride;
        public bool IsLandscape;
        public bool IsSelected;
        public bool IsPrinted;
        public bool HasError;
        public bool IsExcluded;
        public bool IsDuplicate;
        public bool IsHidden;
        public bool IsFrozen;
        public bool IsReady;
        public bool IsChecked;
        public bool IsEnabled;
        public double Sequence;
        public string FileName;
        public string FilePath;
        public string Status;
        public string StatusText;
        public string Tag;
        public double Weight;
        /// <summary>
        /// Mittelpunkt der Ausdehnung.
        /// </summary>
        public Point2d Center() { return new Point2d((Extents.MinPoint.X + Extents.MaxPoint.X) * 0.5, (Extents.MinPoint.Y + Extents.MaxPoint.Y) * 0.5); }
        /// <summary>
        /// Fläche aus Breite und Höhe.
        /// </summary>
        public double Area() => Width * Height;
        /// <summary>
        /// Länge der Diagonale der Ausdehnung.
        /// </summary>
        public double GetDiagonalLength() => Extents.MinPoint.DistanceTo(Extents.MaxPoint);

        /// <summary>
        /// Starts as an empty list, so callers can add warnings without a null check.
        /// </summary>
        public List<string> Warnings = new List<string>();
    }
    /// <summary>
    /// Einstellungen für die Blatt- und Maßstabsanalyse.
    /// </summary>
    public class SizingOptions {
        public Action<PageRecord> ProgressCallback;

        public Extents3d Bounds;

        public bool EnableScaling = true;

        public bool AllowFractional = true;
        public bool SnapToStandard = true;
        public bool ValidateNames = true;
        /// <summary>
        /// Frames whose short side is below this value, in the units passed to
        /// MatchSheetSizeWithinRatio, are rejected there.
        /// </summary>
        public double MinSideLength = 150;

        public double DefaultMargin = 7;
        public double MarginStep = 3;
        public double ViewportPadding = 5;

        public int RegenTimeout = 1800;

        public int MaxEntities = 300000;
        public double NarrowFitRatio = 0.68;
        public double WideFitRatio = 0.78;
        public double Tolerance = 0.08;

        public List<string> IgnoredPrefixes = new List<string> { Resources.LazyStrings.GetString1840() };

        public List<string> StandardPaperNames = new List<string> { Resources.LazyStrings.GetString2548(), Resources.LazyStrings.GetString2549(), Resources.LazyStrings.GetString2550(), Resources.LazyStrings.GetString2551(), Resources.LazyStrings.GetString2552(), Resources.LazyStrings.GetString2553(), Resources.LazyStrings.GetString2554(), Resources.LazyStrings.GetString2555(), Resources.LazyStrings.GetString2556(), Resources.LazyStrings.GetString2557(), Resources.LazyStrings.GetString2558(), Resources.LazyStrings.GetString2559(), Resources.LazyStrings.GetString2560(), Resources.LazyStrings.GetString2561(), Resources.LazyStrings.GetString2562() };

        public List<string> ExtendedPaperNames = new List<string> { Resources.LazyStrings.GetString2548(), Resources.LazyStrings.GetString2549(), Resources.LazyStrings.GetString2550(), Resources.LazyStrings.GetString2551(), Resources.LazyStrings.GetString2552(), Resources.LazyStrings.GetString2553(), Resources.LazyStrings.GetString2563(), Resources.LazyStrings.GetString2564(), Resources.LazyStrings.GetString2565(), Resources.LazyStrings.GetString2554(), Resources.LazyStrings.GetString2555(), Resources.LazyStrings.GetString2556(), Resources.LazyStrings.GetString2461(), Resources.LazyStrings.GetString2557(), Resources.LazyStrings.GetString2558(), Resources.LazyStrings.GetString2559(), Resources.LazyStrings.GetString2560() };

        public List<string> CustomPaperNames = new List<string>();

        public List<string> PreferredPaperNames = new List<string>();

        public bool PreferLandscape = true;

        public List<string> AllowedSheetNames = new List<string> { Resources.LazyStrings.GetString2566(), Resources.LazyStrings.GetString2567(), Resources.LazyStrings.GetString2568(), Resources.LazyStrings.GetString2569(), Resources.LazyStrings.GetString2570(), Resources.LazyStrings.GetString2571(), Resources.LazyStrings.GetString2572(), Resources.LazyStrings.GetString2573(), Resources.LazyStrings.GetString2574(), Resources.LazyStrings.GetString2575(), Resources.LazyStrings.GetString2576(), Resources.LazyStrings.GetString2577(), Resources.LazyStrings.GetString2578(), Resources.LazyStrings.GetString2579(), Resources.LazyStrings.GetString2580(), Resources.LazyStrings.GetString2581(), Resources.LazyStrings.GetString2582(), Resources.LazyStrings.GetString2583(), Resources.LazyStrings.GetString2584(), Resources.LazyStrings.GetString2585(), Resources.LazyStrings.GetString2586(), Resources.LazyStrings.GetString2587(), Resources.LazyStrings.GetString2588(), Resources.LazyStrings.GetString2589(), Resources.LazyStrings.GetString2590(), Resources.LazyStrings.GetString2591(), Resources.LazyStrings.GetString2592(), Resources.LazyStrings.GetString2462(), Resources.LazyStrings.GetString2463(), Resources.LazyStrings.GetString2464(), Resources.LazyStrings.GetString2593(), Resources.LazyStrings.GetString2594(), Resources.LazyStrings.GetString2595(), Resources.LazyStrings.GetString2596(), Resources.LazyStrings.GetString2597(), Resources.LazyStrings.GetString2598(), Resources.LazyStrings.GetString2599(), Resources.LazyStrings.GetString2600(), Resources.LazyStrings.GetString2601(), Resources.LazyStrings.GetString2602(), Resources.LazyStrings.GetString2603(), Resources.LazyStrings.GetString2604(), Resources.LazyStrings.GetString2605(), Resources.LazyStrings.GetString2606(), Resources.LazyStrings.GetString2607(), Resources.LazyStrings.GetString2608(), Resources.LazyStrings.GetString2609(), Resources.LazyStrings.GetString2610(), Resources.LazyStrings.GetString2611(), Resources.LazyStrings.GetString2612(), Resources.LazyStrings.GetString2613(), Resources.LazyStrings.GetString2614(), Resources.LazyStrings.GetString2615(), Resources.LazyStrings.GetString2616(), Resources.LazyStrings.GetString2617(), Resources.LazyStrings.GetString2618(), Resources.LazyStrings.GetString2619(), Resources.LazyStrings.GetString2620(), Resources.LazyStrings.GetString2621(), Resources.LazyStrings.GetString2622(), Resources.LazyStrings.GetString2623(), Resources.LazyStrings.GetString2624(), Resources.LazyStrings.GetString2625(), Resources.LazyStrings.GetString2626(), Resources.LazyStrings.GetString2627(), Resources.LazyStrings.GetString2628(), Resources.LazyStrings.GetString2629(), Resources.LazyStrings.GetString2630(), Resources.LazyStrings.GetString2631(), Resources.LazyStrings.GetString2632(), Resources.LazyStrings.GetString2633(), Resources.LazyStrings.GetString2634(), Resources.LazyStrings.GetString2635(), Resources.LazyStrings.GetString2636(), Resources.LazyStrings.GetString2637(), Resources.LazyStrings.GetString2638(), Resources.LazyStrings.GetString2639(), Resources.LazyStrings.GetString2640(), Resources.LazyStrings.GetString2641(), Resources.LazyStrings.GetString2642(), Resources.LazyStrings.GetString2643(), Resources.LazyStrings.GetString2644(), Resources.LazyStrings.GetString2645(), Resources.LazyStrings.GetString2646(), Resources.LazyStrings.GetString2647(), Resources.LazyStrings.GetString2648(), Resources.LazyStrings.GetString2649(), Resources.LazyStrings.GetString2650(), Resources.LazyStrings.GetString2651(), Resources.LazyStrings.GetString2652() };

        /// <summary>
        /// Order matters: MatchSheetSizeWithinRatio tries scales in this sequence and keeps the
        /// first of equally scored candidates.
        /// </summary>
        public double[] ScaleCandidates = { 100, 50, 150, 200, 250, 300, 75, 60, 80, 30, 25, 40, 20, 15, 500, 1000, 10, 5, 4, 2.5, 2, 1 };
        /// <summary>
        /// Relative tolerance. Each matcher combines it with AbsoluteTolerance by taking the larger
        /// of the two.
        /// </summary>
        public double RatioTolerance = 0.03;
        /// <summary>
        /// Absolute floor for tolerances. It dominates for small edges, for example any edge under
        /// about 167 at the default 3 %.
        /// </summary>
        public double AbsoluteTolerance = 5;

        /// <summary>
        /// Share of the scaled sheet length that a long side may overrun and still be reported as
        /// the plain sheet.
        /// </summary>
        public double OverflowFactor = 0.3;

        public bool AllowRotation = false;
        /// <summary>
        /// Upper limit on long side over short side used by MatchSheetSize.
        /// </summary>
        public double MaxAspectRatio = 2.5;
        /// <summary>
        /// Separate ratio limit used only by MatchSheetNameRatio.
        /// </summary>
        public double MaxScaleRatio = 4.2;

        public bool PrintOutline = false;

        /// <summary>
        /// Any positive value is returned directly by ResolveDrawingScale in place of the unit
        /// factor.
        /// </summary>
        public double MinScale = 0;
        public bool ScaleToFit = true;
        public int DecimalPlaces = 3;

        public bool UseScaleCache = true;
        public bool EnableSheetMatching = true;
        public bool ClipToSheet = true;
        public bool AutoRotate = true;
        public bool AutoScale = true;
        public double TextHeightLimit = 70;
        public double DrawingLimit = 200;
        public double MaxArea = 10000;
        public bool EnableFrameDetection = true;
        public bool UseLayerFilter = true;

        public double MinFillRatio = 0.6;

        public double MinEdgeRatio = 0.1;

        public MeasureUnit ScaleUnits = MeasureUnit.Millimeters;
        public int UnitPrecision = 2;
        public bool IncludeBorders = true;

        public double LinearFitFactor = 0.55;
        public double FitEpsilon = 0.01;
        public bool CollapseLayers = true;
        public double CompactRatio = 0.78;
        public bool MergeViewports = true;

        public double LargeSheetRatio = 1.28;

        public double InsetRatio = 0.12;

        public double FoldRatio = 0.75;

        public double StretchRatio = 1.18;

        public double StretchTolerance = 0.01;
        public bool EnableLogging = false;

        public int ThreadCount = 1;
        public PlotSizingMode SizingMode = PlotSizingMode.Auto;
        public bool ForceOrientation = false;
        public bool SkipHidden = false;

        public double Margin = 50;
        public FilterMode RotationMode = FilterMode.None;
        public bool IsBatchMode = false;
        public string OutputSuffix = Resources.LazyStrings.GetString42();
        public bool ReportOnly = false;
        public ObjectId TemplateId = ObjectId.Null;

        public List<BlockRef> Entries = new List<BlockRef>();
    }
    /// <summary>
    /// Fortschrittsmeldung zu einer Seite.
    /// </summary>
    public sealed class PageRecord
    {
        /// <summary>
        /// Index, name, offset and length describing one page, passed to
        /// SizingOptions.ProgressCallback.
        /// </summary>
        public int Index = 0; public string Name; public long Offset, Length;
    }
    /// <summary>
    /// Verweis auf einen Block mit Ausdehnung und Beschriftung.
    /// </summary>
    public sealed class BlockRef
    {
        /// <summary>
        /// Starts as ObjectId.Null until a block is assigned.
        /// </summary>
        public ObjectId BlockId = ObjectId.Null;
        public Extents3d Bounds;
        public string Label;

        public BlockRef()
        {
            // The label defaults to a resource text rather than null.
            Label = Resources.LazyStrings.GetString416();
        }
    }
    /// <summary>
    /// Regelprüfungen für Blatt- und Layoutkriterien.
    /// </summary>
    internal static class SheetRules
    {
        /// <summary>
        /// All the boolean gates must pass. The short side must also be under 45 % of the long
        /// side: with MaxSide 1000, MinSide must be below 450.
        /// </summary>
        internal static bool IsFitValid(SheetRules.FitCriteria criteria) {
            if (!criteria.HasLayout || criteria.IsFixed || !criteria.HasBounds || !criteria.IsValid) return false;
            if (!criteria.HasScale) return false;
            if ((criteria.MinSide <= 0 || criteria.MaxSide <= 0) ||
                criteria.MinSide >= criteria.MaxSide * 0.45) return false;
            if (criteria.IsScaled || criteria.IsRotated) return false;
            return true;
        }
        /// <summary>
        /// Enabled and unlocked layouts pass if they have margins or a border. Otherwise the
        /// auto-fit flag decides.
        /// </summary>
        internal static bool IsLayoutValid(SheetRules.LayoutCriteria criteria) {
            if (!criteria.IsEnabled) return false;
            if (criteria.IsLocked) return false;
            if (criteria.HasMargins || criteria.HasBorder) return true;
            return criteria.IsAutoFit;
        }
        /// <summary>
        /// A square passes unconditionally. Otherwise a set, positive MaxRatio is required, and it
        /// fails if below 45 % of a positive MinRatio.
        /// </summary>
        internal static bool IsAspectValid(SheetRules.AspectCriteria criteria) {
            if (criteria.IsSquare) return true;
            if (!criteria.IsSet || criteria.MaxRatio <= 0) return false;
            if (criteria.MinRatio > 0 && criteria.MaxRatio < criteria.MinRatio * 0.45) return false;
            return true;
        }
        /// <summary>
        /// Strict comparisons: equal minimum and maximum on any axis, as in a default struct, count
        /// as out of range.
        /// </summary>
        internal static bool IsIndexInRange(SheetRules.IndexRange range) {
            return range.MinRow < range.MaxRow && range.MinColumn < range.MaxColumn && range.MinPage < range.MaxPage;
        }
        /// <summary>
        /// A fixed extent passes without checking Extent against Limit.
        /// </summary>
        internal static bool IsExtentValid(SheetRules.ExtentCriteria criteria) {
            if (criteria.IsFixedExtent) return true;
            if (!criteria.HasExtent) return false;
            return criteria.Extent >= criteria.Limit;
        }
        /// <summary>
        /// When IsValidMargin is false the check is skipped and passes. Otherwise custom or exact
        /// must hold, plus either landscape with a paper size or both print and plot.
        /// </summary>
        internal static bool IsMarginValid(SheetRules.MarginCriteria criteria) {
            if (!criteria.IsValidMargin) return true;
            if (!(criteria.HasCustom || criteria.IsExact)) return false;
            if (criteria.IsLandscape && criteria.HasPaperSize) return true;
            if (criteria.HasPrint && criteria.HasPlot) return true;
            return false;
        }
        /// <summary>
        /// Scale must lie in the range (0, MaxScale]. A zero scale fails even when every flag is
        /// set.
        /// </summary>
        internal static bool IsScaleValid(SheetRules.ScaleCriteria criteria) {
            return criteria.HasFrame && criteria.HasTitle && criteria.HasSize && criteria.HasPaper &&
                   criteria.Width >= criteria.MinWidth &&
                   criteria.Scale > 0 && criteria.Scale <= criteria.MaxScale;
        }
        /// <summary>
        /// Fixed thresholds: Limit at least 180, Ratio from 0.78 to 0.985, RatioTolerance at most
        /// 0.02, MaxError at most 0.25, and Score at least 0.6.
        /// </summary>
        internal static bool IsRatioValid(SheetRules.RatioCriteria criteria) {
            return criteria.IsReadyRatio && criteria.IsRotatedRatio && criteria.HasHeight &&
                   criteria.Limit >= 180 &&
                   criteria.Ratio >= 0.78 && criteria.Ratio <= 0.985 &&
                   criteria.RatioTolerance <= 0.02 &&
                   criteria.MaxError <= 0.25 &&
                   criteria.Score >= 0.6;
        }

        /// <summary>
        /// Input to IsFitValid. A default instance fails because HasLayout is false.
        /// </summary>
        internal struct FitCriteria
        {
            public bool HasLayout;
            public bool IsFixed;
            public bool HasBounds;
            public bool IsValid;
            public bool HasScale;
            public double MinSide;
            public double MaxSide;
            public bool IsScaled;
            public bool IsRotated;
        }

        /// <summary>
        /// Input to IsAspectValid. A default instance fails because neither IsSquare nor IsSet is
        /// true.
        /// </summary>
        internal struct AspectCriteria
        {
            public bool IsSquare;
            public bool IsSet;
            public double MinRatio;
            public double MaxRatio;
        }

        /// <summary>
        /// Input to IsExtentValid. A default instance fails because HasExtent is false.
        /// </summary>
        internal struct ExtentCriteria
        {
            public bool IsFixedExtent;
            public bool HasExtent;
            public double Extent;
            public double Limit;
        }

        /// <summary>
        /// Input to IsScaleValid. All four Has flags must be set before the numbers are looked at.
        /// </summary>
        internal struct ScaleCriteria
        {
            public bool HasFrame;
            public bool HasTitle;
            public bool HasSize;
            public bool HasPaper;
            public double Width;
            public double MinWidth;
            public double Scale;
            public double MaxScale;
        }

        /// <summary>
        /// Input to IsLayoutValid. A default instance fails because IsEnabled is false.
        /// </summary>
        internal struct LayoutCriteria
        {
            public bool IsEnabled;
            public bool IsLocked;
            public bool HasMargins;
            public bool HasBorder;
            public bool IsAutoFit;
        }

        /// <summary>
        /// Input to IsIndexInRange. Each axis needs its minimum strictly below its maximum.
        /// </summary>
        internal struct IndexRange
        {
            public int MinRow;
            public int MinColumn;
            public int MinPage;
            public int MaxRow;
            public int MaxColumn;
            public int MaxPage;
        }

        /// <summary>
        /// Input to IsMarginValid. A default instance passes because IsValidMargin is false.
        /// </summary>
        internal struct MarginCriteria
        {
            public bool IsValidMargin;
            public bool HasPaperSize;
            public bool HasPrint;
            public bool HasPlot;
            public bool IsLandscape;
            public bool HasCustom;
            public bool IsExact;
        }

        /// <summary>
        /// Input to IsRatioValid. A default instance fails because the flags are false and Limit is
        /// 0.
        /// </summary>
        internal struct RatioCriteria
        {
            public bool IsReadyRatio;
            public bool IsRotatedRatio;
            public bool HasHeight;
            public double Ratio;
            public double RatioTolerance;
            public double MaxError;
            public double Limit;
            public double Score;
        }
    }
}
