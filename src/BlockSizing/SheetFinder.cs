using System;
using System.Collections.Generic;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using Resources;

namespace BlockSizing
{
    /// <summary>
    /// Finds sheets by size alone: a rectangular polyline whose sides, in millimetres, match a
    /// standard sheet at one of the scale candidates. Outlines on the paper layers are left to
    /// SheetExtractor and block references to SheetSizeDetector.
    /// </summary>
    internal sealed class SheetFinder : IDrawingSheetRule
    {
        public EntityKind Kind => EntityKind.Paper;

        /// <summary>
        /// Any exception skips only the current entry.
        /// </summary>
        public void Apply(Transaction transaction, IList<BlockOccurrence> occurrences, SizingOptions options, double unitScale, List<SheetInfo> sheets)
        {
            foreach (BlockOccurrence occurrence in occurrences)
            {
                try
                {
                    Polyline polyline = occurrence.Entity as Polyline;
                    if (polyline == null || !ScaleResolver.TryGetVertices(polyline)) continue;
                    if (ScaleResolver.AnyPatternMatches(polyline.Layer, options.ExtendedPaperNames)) continue;
                    if (!ScaleResolver.TryGetGeometricExtents(polyline, out Extents3d extents)) continue;
                    if (!occurrence.IsIdentityTransform) extents.TransformBy(occurrence.Transform);
                    double width = (extents.MaxPoint.X - extents.MinPoint.X) * unitScale;
                    double height = (extents.MaxPoint.Y - extents.MinPoint.Y) * unitScale;
                    // Without a standard size there is no evidence at all, so nothing is recorded.
                    SheetSize? size = ScaleResolver.MatchSheetSize(width, height, options);
                    if (!size.HasValue) continue;
                    sheets.Add(new SheetInfo
                    {
                        ViewportId = occurrence.BlockId,
                        SheetId = occurrence.EntityId,
                        LayoutName = occurrence.LayoutName,
                        Layout = Kind,
                        Label = polyline.Layer,
                        Title = polyline.Layer,
                        Extents = extents,
                        Width = width,
                        Height = height,
                        IsSelected = true,
                        PaperSize = size.Value.Name ?? LazyStrings.GetString42(),
                        ScaleFactor = size.Value.Width,
                        Rotation = size.Value.Length
                    });
                }
                catch
                {
                }
            }
        }
    }
}
