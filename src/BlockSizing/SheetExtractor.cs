/*
 * Turns polylines found in model-space block occurrences into SheetInfo records that describe
 * sheet frames. Apply filters each occurrence by entity type, a vertex check and layer patterns,
 * measures the frame with MeasureCorners, asks ScaleResolver for a matching sheet size, and
 * appends a record to the caller's list. Layers that also match AllowedSheetNames take a stricter
 * path that keeps only the two smallest named sizes, while other layers are kept when a size
 * matches or their proportions pass the option limits. TryResolveNamedSheet separately derives a
 * scaled and possibly lengthened paper size from a layer-style name and measured dimensions, using
 * IsStandardScale and IsExtensionRatio to rank and accept guesses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace BlockSizing
{
    /// <summary>
    /// A stateless model-space rule: it holds no fields, and every helper is static, so one
    /// instance can serve any number of calls.
    /// </summary>
    internal sealed class SheetExtractor : IDrawingSheetRule
    {
        /// <summary>
        /// Every record that Apply adds is tagged with this same Model kind.
        /// </summary>
        public EntityKind Kind => EntityKind.Model;

        /// <summary>
        /// Results are appended to sheets rather than replacing its contents, so records added
        /// earlier by other rules stay. unitScale multiplies every measured length before size
        /// matching.
        /// </summary>
        public void Apply(Transaction transaction, IList<BlockOccurrence> entries, SizingOptions options, double unitScale, List<SheetInfo> sheets)
        {
            foreach (BlockOccurrence entry in entries)
            {
                // Each entry has its own try, so an exception on one entity is swallowed by the
                // empty catch and only that entry is lost.
                try
                {
                    Polyline polyline;
                    if ((polyline = entry.Entity as Polyline) == null)
                    {
                        continue;
                    }
                    if (!ScaleResolver.TryGetVertices(polyline))
                    {
                        continue;
                    }
                    // Both paths below require this layer match; AllowedSheetNames is consulted
                    // only for layers that already pass it.
                    if (!ScaleResolver.AnyPatternMatches(polyline.Layer, options.ExtendedPaperNames))
                    {
                        continue;
                    }
                    if (ScaleResolver.AnyPatternMatches(polyline.Layer, options.AllowedSheetNames))
                    {
                        // On this path the size is measured and matched before extents are read,
                        // so a frame that matches no small size costs no extents lookup.
                        MeasureCorners(polyline, entry.Transform, unitScale, out var sheetWidth, out var sheetHeight);
                        SheetSize? sheetSize = ScaleResolver.MatchSheetSize(sheetWidth, sheetHeight, options);
                        // IsSmallSheet is also false when no size matched, so unmatched frames on
                        // these layers are dropped, unlike the general path further down, which
                        // can keep them.
                        if (!IsSmallSheet(sheetSize))
                        {
                            continue;
                        }
                        if (!ScaleResolver.TryGetGeometricExtents(polyline, out Extents3d sheetExtents))
                        {
                            continue;
                        }
                        // When IsIdentityTransform is false, the extents are moved by Transform here. MeasureCorners
                        // always applies Transform, whatever the value of IsIdentityTransform.
                        if (!entry.IsIdentityTransform)
                        {
                            sheetExtents.TransformBy(entry.Transform);
                        }
                        // ScaleFactor and Rotation receive the matched size's Width and Length;
                        // the general path uses the same mapping.
                        sheets.Add(new SheetInfo
                        {
                            ViewportId = entry.BlockId,
                            SheetId = entry.EntityId,
                            LayoutName = entry.LayoutName,
                            Layout = EntityKind.Model,
                            Label = polyline.Layer,
                            Title = polyline.Layer,
                            Extents = sheetExtents,
                            DrawingSize = BoundingBoxTools.GetTransformedCorners(polyline, entry.Transform),
                            Width = sheetWidth,
                            Height = sheetHeight,
                            IsSelected = true,
                            PaperSize = sheetSize.Value.Name ?? LazyStrings.GetString42(),
                            ScaleFactor = sheetSize.Value.Width,
                            Rotation = sheetSize.Value.Length
                        });
                        continue;
                    }
                    // General path for layers matched only by ExtendedPaperNames: extents come
                    // first, then the measurement.
                    if (!ScaleResolver.TryGetGeometricExtents(polyline, out var extents))
                    {
                        continue;
                    }
                    if (!entry.IsIdentityTransform)
                    {
                        extents.TransformBy(entry.Transform);
                    }
                    MeasureCorners(polyline, entry.Transform, unitScale, out var width, out var height);
                    SheetSize? matchedSize = ScaleResolver.MatchSheetSize(width, height, options);
                    if (!matchedSize.HasValue)
                    {
                        // Without a matched size the frame survives only when outline printing is
                        // off or rotation is allowed, and its proportions fit. Example: a 300 by
                        // 900 frame has ratio 3, so with MaxAspectRatio 2.5 it is skipped.
                        if (options.PrintOutline && !options.AllowRotation)
                        {
                            continue;
                        }
                        double minSide = Math.Min(width, height);
                        double maxSide = Math.Max(width, height);
                        if (minSide < options.MinSideLength || maxSide / minSide > options.MaxAspectRatio)
                        {
                            continue;
                        }
                    }
                    // Unmatched frames are still recorded, with the GetString42 paper name and
                    // zero ScaleFactor and Rotation.
                    sheets.Add(new SheetInfo
                    {
                        ViewportId = entry.BlockId,
                        SheetId = entry.EntityId,
                        LayoutName = entry.LayoutName,
                        Layout = EntityKind.Model,
                        Label = polyline.Layer,
                        Title = polyline.Layer,
                        Extents = extents,
                        DrawingSize = BoundingBoxTools.GetTransformedCorners(polyline, entry.Transform),
                        Width = width,
                        Height = height,
                        IsSelected = true,
                        PaperSize = matchedSize.HasValue ? (matchedSize.Value.Name ?? LazyStrings.GetString42()) : LazyStrings.GetString42(),
                        ScaleFactor = (matchedSize.HasValue ? matchedSize.Value.Width : 0.0),
                        Rotation = (matchedSize.HasValue ? matchedSize.Value.Length : 0.0)
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accepts only sizes whose name starts with the strings that TryResolveNamedSheet assigns
        /// to its 210 by 297 and 297 by 420 sizes, compared without regard to case.
        /// </summary>
        private static bool IsSmallSheet(SheetSize? sheetSize)
        {
            if (!sheetSize.HasValue)
            {
                return false;
            }
            string paperName = sheetSize.Value.Name ?? LazyStrings.GetString42();
            return paperName.StartsWith(LazyStrings.GetString167(), StringComparison.OrdinalIgnoreCase) || paperName.StartsWith(LazyStrings.GetString168(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks a base paper size from regex tests on the name, finds an optional lengthened long
        /// side, then scores integer scale guesses against the measured size. The ref values and
        /// extents are overwritten only on success; on any false return they keep their input and
        /// sheetSize stays default.
        /// </summary>
        private static bool TryResolveNamedSheet(string name, ref Extents3d extents, ref double measuredWidth, ref double measuredHeight, double unitScale, SizingOptions settings, out SheetSize sheetSize)
        {
            double shortSide = 0.0;
            double longSide = 0.0;
            double width = 0.0;
            double height = 0.0;
            bool hasExtension = false;
            double extensionValue = 0.0;
            sheetSize = default(SheetSize);
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            string upperName = name.ToUpperInvariant();
            // The first prefix test runs on the upper-cased name and the second on the name as
            // given.
            if (upperName.StartsWith(LazyStrings.RX()) || name.StartsWith(LazyStrings.Rx()))
            {
                return false;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.RY(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return false;
            }
            string paperName;
            // Patterns are tried from the largest size down and the first match wins, so a name
            // matching several patterns gets the larger paper.
            if (System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.aDZ(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                paperName = LazyStrings.GetString171();
                shortSide = 841.0;
                longSide = 1189.0;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.aDz(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                paperName = LazyStrings.GetString170();
                shortSide = 594.0;
                longSide = 841.0;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.adA(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                paperName = LazyStrings.GetString169();
                shortSide = 420.0;
                longSide = 594.0;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.ada(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                paperName = LazyStrings.GetString168();
                shortSide = 297.0;
                longSide = 420.0;
            }
            else
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(upperName, LazyStrings.adB(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return false;
                }
                paperName = LazyStrings.GetString167();
                shortSide = 210.0;
                longSide = 297.0;
            }
            width = measuredWidth;
            height = measuredHeight;
            // Zero or negative measurements or unitScale end here, before any ratio below could
            // divide by zero.
            if (width <= 0.0 || height <= 0.0 || unitScale <= 0.0)
            {
                return false;
            }
            hasExtension = NameValidator.MatchesNamePattern(name);
            extensionValue = 0.0;
            if (hasExtension)
            {
                // Takes the first number in the name that lies strictly between 1.05 times and
                // MaxScaleRatio times the long side. Example: long side 420 and MaxScaleRatio 3
                // accept 630 but reject 420.
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(upperName, LazyStrings.adf()))
                {
                    if (!double.TryParse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var length))
                    {
                        continue;
                    }
                    if (length > longSide * 1.05 && length < longSide * settings.MaxScaleRatio)
                    {
                        extensionValue = length;
                        break;
                    }
                }
                // A numeric suffix after '+' is read separately and, when it parses to an accepted
                // value, replaces any length found by the regex scan.
                int plusIndex = name.IndexOf('+');
                if (plusIndex >= 0)
                {
                    string suffix = name.Substring(plusIndex + 1).Trim();
                    // Collection stops at the first character that is neither a digit nor a dot,
                    // so "+50 X" yields 50.
                    string digits = LazyStrings.GetString42();
                    foreach (char ch in suffix)
                    {
                        if ((ch < '0' || ch > '9') && ch != '.')
                        {
                            break;
                        }
                        digits += ch;
                    }
                    if (double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fraction))
                    {
                        // Values above 1 up to 100 are taken as percentages: "+50" becomes 0.5,
                        // while "+1" stays 1.0 and doubles the long side. Example: 0.5 on a 420
                        // long side gives 630.
                        if (fraction > 1.0 && fraction <= 100.0)
                        {
                            fraction /= 100.0;
                        }
                        if (fraction > 0.0 && fraction <= 3.0)
                        {
                            extensionValue = longSide * (1.0 + fraction);
                            // For the 594 by 841 size a quarter extension would give 841 × 1.25 =
                            // 1051.25; it is pinned to 1051 instead.
                            if (paperName == LazyStrings.GetString170() && fraction > 0.249 && fraction < 0.251)
                            {
                                extensionValue = 1051.0;
                            }
                        }
                    }
                }
            }
            // When the name signals an extension but gives no usable length, it is inferred from
            // geometry. Example on 297 by 420: a 594 by 1260 frame gives short ratio 2, extended
            // length 630 and ratio 1.5, which is accepted.
            if (hasExtension && extensionValue <= 0.0)
            {
                double minSide = Math.Min(width, height);
                double maxSide = Math.Max(width, height);
                double shortRatio = minSide / shortSide;
                double roundedRatio = Math.Round(shortRatio);
                if (roundedRatio > 0.0 && Math.Abs(shortRatio - roundedRatio) <= 0.08)
                {
                    double extendedLength = maxSide / roundedRatio;
                    double extensionRatio = extendedLength / longSide;
                    if (extensionRatio >= 1.18 && extensionRatio <= settings.MaxScaleRatio && IsExtensionRatio(extensionRatio))
                    {
                        extensionValue = extendedLength;
                    }
                }
            }
            List<(double, double, double, double, double)> candidates = new List<(double, double, double, double, double)>();
            // Builds one candidate for a scale guess; rotated puts the long edge on the measured
            // width. Each tuple holds score, width, height, rounded scale and the long length
            // used.
            Action<double, bool> addCandidate = delegate (double scale, bool rotated)
            {
                if (scale <= 0.0)
                {
                    return;
                }
                // Guesses must lie within 0.08 of a whole number: 3.05 becomes 3, while 3.2 is
                // dropped.
                double roundedScale = Math.Round(scale);
                if (Math.Abs(scale - roundedScale) > 0.08)
                {
                    return;
                }
                scale = roundedScale;
                if (scale <= 0.0)
                {
                    return;
                }
                double longLength = ((hasExtension && extensionValue > 0.0) ? extensionValue : longSide);
                double longEdge = longLength * scale;
                double shortEdge = shortSide * scale;
                double candidateWidth = (rotated ? longEdge : shortEdge);
                double candidateHeight = (rotated ? shortEdge : longEdge);
                if (candidateWidth <= 0.0 || candidateHeight <= 0.0)
                {
                    return;
                }
                // A candidate more than 2 percent larger than the measured frame on either side is
                // rejected.
                if (candidateWidth > width * 1.02 || candidateHeight > height * 1.02)
                {
                    return;
                }
                double widthTolerance = Math.Max(settings.AbsoluteTolerance, candidateWidth * settings.RatioTolerance);
                double heightTolerance = Math.Max(settings.AbsoluteTolerance, candidateHeight * settings.RatioTolerance);
                if (Math.Abs(width - candidateWidth) <= widthTolerance && Math.Abs(height - candidateHeight) <= heightTolerance)
                {
                    return;
                }
                double area = candidateWidth * candidateHeight;
                // The 1E+12 bonus lets any standard scale outrank every non-standard one; within
                // each group a larger area wins, then a smaller total deviation.
                double bonus = (IsStandardScale(scale) ? 1E+12 : 0.0);
                double deviation = Math.Abs(width - candidateWidth) + Math.Abs(height - candidateHeight);
                double score = bonus + area - deviation;
                candidates.Add((score, candidateWidth, candidateHeight, scale, longLength));
            };
            // The four probes pair each measured side with each paper side; the rotated flag keeps
            // the side used for the guess on the matching candidate edge.
            addCandidate(height / shortSide, true);
            addCandidate(width / shortSide, false);
            addCandidate(height / longSide, false);
            addCandidate(width / longSide, true);
            if (candidates.Count == 0)
            {
                return false;
            }
            (double _, double bestWidth, double bestHeight, double bestScale, double bestLength) = candidates.OrderByDescending(candidate => candidate.Item1).First();
            // Dividing by unitScale turns paper lengths back into drawing units; the new extents
            // keep MinPoint and the old maximum Z.
            double extentWidth = bestWidth / unitScale;
            double extentHeight = bestHeight / unitScale;
            Point3d minPoint = extents.MinPoint;
            extents = new Extents3d(minPoint, new Point3d(minPoint.X + extentWidth, minPoint.Y + extentHeight, extents.MaxPoint.Z));
            measuredWidth = bestWidth;
            measuredHeight = bestHeight;
            // The 1.0 margin keeps a length equal to the plain long side from being named as
            // extended.
            bool isExtended = bestLength > longSide + 1.0;
            // Width keeps the unscaled short side, while Multiplier carries the scale; which name
            // format is used depends on isExtended.
            sheetSize = new SheetSize
            {
                Name = (isExtended ? string.Format(LazyStrings.adC(), paperName, bestScale) : string.Format(LazyStrings.adb(), paperName, bestScale)),
                Width = shortSide,
                Length = bestLength,
                Multiplier = bestScale
            };
            return true;
        }

        private static bool IsStandardScale(double scale)
        {
            // A value counts as standard when it lies within 0.001 of an entry here.
            double[] standardScales = new double[22]
            {
                1.0, 2.0, 2.5, 4.0, 5.0, 10.0, 15.0, 20.0, 25.0, 30.0,
                40.0, 50.0, 60.0, 75.0, 80.0, 100.0, 150.0, 200.0, 250.0, 300.0,
                500.0, 1000.0
            };
            foreach (double standard in standardScales)
            {
                if (Math.Abs(scale - standard) < 0.001)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsExtensionRatio(double ratio)
        {
            // A ratio within 0.04 of any entry counts, so 1.46 passes as 1.5 while 1.40 fails.
            double[] extensionRatios = new double[5]
            {
                1.25,
                1.5,
                2.0,
                2.5,
                3.0
            };
            foreach (double extension in extensionRatios)
            {
                if (Math.Abs(ratio - extension) <= 0.04)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The tolerance is the larger of 0.02 and 2 percent of the rounded value: 49.3 rounds to
        /// 49 with tolerance 0.98 and passes, while 2.1 rounds to 2 with tolerance 0.04 and fails.
        /// Values that round to zero or less always fail.
        /// </summary>
        private static bool TryRoundToInteger(double value, out double rounded)
        {
            rounded = Math.Round(value);
            if (rounded <= 0.0)
            {
                return false;
            }
            return Math.Abs(value - rounded) <= Math.Max(0.02, rounded * 0.02);
        }

        private static bool CanHandle(Transaction transaction, BlockOccurrence entry, SizingOptions options)
        {
            return false;
        }

        /// <summary>
        /// Width and height are the distances from the first to the second and from the second to
        /// the third simplified corner, each taken after the transform and multiplied by unitScale.
        /// Both are zero when simplification fails, which leaves MatchSheetSize in Apply to judge a
        /// zero-sized frame.
        /// </summary>
        internal static void MeasureCorners(Polyline polyline, Matrix3d transform, double unitScale, out double width, out double height)
        {
            if (!ScaleResolver.TryGetSimplifiedIndices(polyline, out int[] indices))
            {
                width = 0.0;
                height = 0.0;
                return;
            }
            Point3d first = polyline.GetPoint3dAt(indices[0]);
            Point3d second = polyline.GetPoint3dAt(indices[1]);
            Point3d third = polyline.GetPoint3dAt(indices[2]);
            first = first.TransformBy(transform);
            second = second.TransformBy(transform);
            third = third.TransformBy(transform);
            width = first.DistanceTo(second) * unitScale;
            height = second.DistanceTo(third) * unitScale;
        }
    }
}
