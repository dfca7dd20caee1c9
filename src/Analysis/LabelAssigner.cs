/*
 * Reads text from drawing layouts and fills three string fields on each SheetInfo: Status from
 * drawing-number keys, StatusText from certificate keys and Tag from product-number keys. Enrich
 * groups sheets that share a layout and walks that layout's block tree once, breadth-first through
 * nested block references, within character and entity budgets. For each sheet it then keeps only
 * the text inside the sheet's extents, using an X-sorted binary search. Keyed attributes are tried
 * first, then text holding a key and an inline value, then a distance-scored neighbour search; the
 * refined pass also merges nearby code fragments into the result. CollectDrawingText is a simpler
 * path over top-level model-space entities that uses PickLabeledValue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Analysis
{
    /// <summary>
    /// 从原始 CAD 图形中提取稳定的文本字段。
    ///
    /// 1. 在图纸布局中收集 TEXT / MTEXT / ATTRIB 候选，再按图框范围过滤。
    /// 2. 用距离、左右关系和规则评分挑最稳定的选项。
    /// </summary>
    internal static class LabelAssigner
    {
        // 防止遍历特别大的自定义块时无限放大单个文件的提取成本。
        private const int MaxExtractedTextChars = 250000;
        /// <summary>
        /// The counters checked against these limits are advanced by the collectors themselves:
        /// extractedChars grows by 1 per TEXT or MTEXT item and by 2 per attribute (one TextItem
        /// plus one AttributeItem), and inspectedEntities grows by 1 per visible entity read.
        /// Reaching either limit stops the traversal, and whatever was gathered up to that point is
        /// still used.
        /// </summary>
        private const int MaxInspectedEntities = 250000;

        /// <summary>
        /// Plain pass: drawing numbers are accepted with IsStageText, certificate values with
        /// IsProductNumber, and no merging of neighbouring text is done afterwards.
        /// </summary>
        public static void AssignLabels(Database db, IList<SheetInfo> files, bool allowOrdinalFallback = true)
        {
            Enrich(db, files, allowOrdinalFallback, false);
        }

        /// <summary>
        /// Refined pass: values are checked with the TitleBlockTextValidator predicates, and the
        /// results then go through the Enrich* merge steps and the BestDrawingNumber fallback.
        /// </summary>
        public static void AssignRefinedLabels(Database db, IList<SheetInfo> files, bool allowOrdinalFallback = true)
        {
            Enrich(db, files, allowOrdinalFallback, true);
        }

        /// <summary>
        /// Overwrites Status, StatusText and Tag on every sheet whose layout block resolves. Sheets
        /// in a group whose layout cannot be resolved keep their old values, and no report line is
        /// written for that group.
        /// </summary>
        private static void Enrich(Database db, IList<SheetInfo> files, bool allowOrdinalFallback, bool refineFields)
        {
            // Null or empty input is a silent no-op; no transaction is started.
            if (db == null || files == null || files.Count == 0) return;

            // One read-only transaction covers all groups, so each DBObject read during collection
            // stays valid until the commit at the end.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Sheets with the same layout handle and layout name share one key, so their
                // layout is scanned once and each sheet only filters the shared candidate lists by
                // its own extents.
                List<IGrouping<string, SheetInfo>> fileGroups = files.GroupBy(n => GetGroupKey(n)).ToList();
                foreach (IGrouping<string, SheetInfo> fileGroup in fileGroups)
                {
                    Stopwatch fileWatch = Stopwatch.StartNew();
                    // Only the group's first sheet is used to resolve the layout block; the others
                    // share the same key and so the same layout.
                    SheetInfo context = fileGroup.First();
                    BlockTableRecord layout;
                    if (!TryGetLayoutBlock(db, tr, context, out layout)) continue;

                    List<TextItem> candidates = new List<TextItem>();
                    List<AttributeItem> attributeCandidates = new List<AttributeItem>();
                    int extractedChars = 0;
                    int inspectedEntities = 0;
                    // Identity at the top level keeps positions in the layout's own coordinates;
                    // nested blocks compose their transforms on top of it.
                    CollectCandidates(tr, layout, Matrix3d.Identity, candidates, attributeCandidates, ref extractedChars, ref inspectedEntities);

                    // 二次排序让邻近查找可以使用相对二分起点，而不是每次从数组开头扫到窗口末尾。
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        // TextItem is a struct, so the element has to be copied out, changed and
                        // stored back; Index records the collection order, which is used later to
                        // break ties and restore ordering.
                        TextItem value = candidates[i];
                        value.Index = i;
                        candidates[i] = value;
                    }
                    for (int i = 0; i < attributeCandidates.Count; i++)
                    {
                        AttributeItem value = attributeCandidates[i];
                        value.Index = i;
                        attributeCandidates[i] = value;
                    }

                    // Index is a secondary key, so items with equal X keep collection order.
                    // FirstCandidateIndex and FirstAttributeIndex depend on this ascending-X
                    // order.
                    List<TextItem> sortedCandidates = candidates.OrderBy(n => n.Position.X).ThenBy(n => n.Index).ToList();
                    List<AttributeItem> sortedAttributes = attributeCandidates.OrderBy(n => n.Position.X).ThenBy(n => n.Index).ToList();
                    foreach (SheetInfo item in fileGroup)
                    {
                        // Higher Priority comes first, so block-reference attribute values (3) are
                        // tried before attribute-definition defaults (1). The descending sort is
                        // stable, so collection order is kept within each priority.
                        List<AttributeItem> nearbyAttributes = NearbyAttributes(sortedAttributes, item.Extents).OrderByDescending(n => n.Priority).ToList();
                        List<TextItem> nearbyCandidates = NearbyCandidates(sortedCandidates, item.Extents);
                        Func<string, bool> drawingNumberPredicate;
                        if (refineFields) drawingNumberPredicate = TitleBlockTextValidator.IsPlausibleName;
                        else drawingNumberPredicate = IsStageText;
                        Func<string, bool> certificatePredicate;
                        if (refineFields) certificatePredicate = TitleBlockTextValidator.IsPlausibleLabel;
                        else certificatePredicate = IsProductNumber;
                        // Only the drawing-number lookup passes strictDrawingNumber = true, which
                        // turns on the date and page-count penalties in PickOrdinalValue.
                        item.Status = PickAttributeOrColumn(nearbyAttributes, nearbyCandidates, DrawingNumberKeys, item.Extents, allowOrdinalFallback, true, drawingNumberPredicate, refineFields);
                        item.StatusText = PickAttributeOrColumn(nearbyAttributes, nearbyCandidates, CertificateKeys, item.Extents, allowOrdinalFallback, false, certificatePredicate, refineFields);
                        if (refineFields)
                        {
                            // The attribute-position fallback runs only when the key and neighbour
                            // search found nothing for Status.
                            if (string.IsNullOrWhiteSpace(item.Status)) item.Status = BestDrawingNumber(nearbyAttributes, item.Extents);
                            // The order matters: EnrichWithHorizontalNumber runs first, and
                            // EnrichCertificateCodeWithCodePattern returns its input unchanged
                            // when it already passes HasSpecialPattern, so the last step only acts
                            // on what the horizontal merge left.
                            item.Status = EnrichWithNearbyText(item.Status, nearbyCandidates, item.Extents);
                            item.StatusText = EnrichWithHorizontalNumber(item.StatusText, nearbyCandidates, item.Extents);
                            item.StatusText = EnrichCertificateCodeWithCodePattern(item.StatusText, nearbyCandidates, item.Extents);
                        }
                        // Tag always uses the plain settings and no ordinal fallback, so it can
                        // only come from a keyed attribute or from a value written after a key
                        // inside the same text.
                        item.Tag = PickAttributeOrColumn(nearbyAttributes, nearbyCandidates, ProductNumberKeys, item.Extents, false, false, IsProductText, false);
                    }

                    fileWatch.Stop();
                    // One line per layout group is written, with the layout name, the candidate
                    // and attribute counts, the inspected-entity count, the number of sheets in
                    // the group and the elapsed milliseconds.
                    EntityGrouper.ReportLines.Add(string.Format(LazyStrings.SheetScanFormat(), context.LayoutName, candidates.Count, attributeCandidates.Count) + string.Format(LazyStrings.SheetTimingFormat(), inspectedEntities, fileGroup.Count(), fileWatch.ElapsedMilliseconds));
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Reads only the top-level entities of model space, with no nesting, transforms, layers or
        /// directions. Results are written only to sheets whose LayoutName matches
        /// LazyStrings.GetString416() ignoring case; all other sheets are left untouched.
        /// </summary>
        public static void CollectDrawingText(Database db, IList<SheetInfo> files)
        {
            if (db == null || files == null || files.Count == 0) return;

            List<TextItem> candidates = new List<TextItem>();
            List<AttributeItem> attributeCandidates = new List<AttributeItem>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    // Any entity that throws while it is read or inspected is skipped, and the
                    // loop continues with the next one.
                    try
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        if (obj is DBText text && !string.IsNullOrWhiteSpace(text.TextString))
                        {
                            candidates.Add(new TextItem { Text = Sanitize(text.TextString), Position = text.Position, Height = text.Height });
                        }
                        else if (obj is MText mtext && !string.IsNullOrWhiteSpace(mtext.Text))
                        {
                            candidates.Add(new TextItem { Text = Sanitize(mtext.Text), Position = mtext.Location, Height = mtext.TextHeight });
                        }
                        else if (obj is BlockReference reference)
                        {
                            foreach (ObjectId attributeId in reference.AttributeCollection)
                            {
                                AttributeReference attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                                if (attribute == null || string.IsNullOrWhiteSpace(attribute.TextString)) continue;

                                // An attribute value goes into both lists, so it can match as a
                                // keyed attribute and also as plain text next to a label.
                                attributeCandidates.Add(new AttributeItem { Tag = attribute.Tag ?? string.Empty, Value = Sanitize(attribute.TextString), Position = attribute.Position, Priority = 3 });
                                candidates.Add(new TextItem { Text = Sanitize(attribute.TextString), Position = attribute.Position, Height = attribute.Height });
                            }
                        }
                    }
                    catch { }
                }

                tr.Commit();
            }

            // A linear containment filter is used here, because these lists are not sorted by X.
            foreach (SheetInfo item in files.Where(n => string.Equals(n.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase)))
            {
                List<AttributeItem> sheetAttributes = attributeCandidates.Where(n => ContainsPoint(item.Extents, n.Position)).ToList();
                List<TextItem> sheetCandidates = candidates.Where(n => ContainsPoint(item.Extents, n.Position)).ToList();
                item.Status = PickLabeledValue(sheetAttributes, sheetCandidates, DrawingNumberKeys);
                item.StatusText = PickLabeledValue(sheetAttributes, sheetCandidates, CertificateKeys);
                item.Tag = PickLabeledValue(sheetAttributes, sheetCandidates, ProductNumberKeys);
            }
        }

        /// <summary>
        /// Tries three sources in order: an attribute whose tag contains a key, then text with the
        /// value written after a key, then the nearest key-free text to the right of or below that
        /// label. Example: label at (0,0), height 2.5, so limit = 5; a candidate at (30,-3) is
        /// aligned to the right at distance 30.15, and one at (2,-20) is aligned below (dy = 20,
        /// |dx| = 2) at distance 20.1, so the second one wins.
        /// </summary>
        private static string PickLabeledValue(List<AttributeItem> attributes, List<TextItem> candidates, string[] keys)
        {
            foreach (AttributeItem attr in attributes)
            {
                if (ContainsKey(attr.Tag, keys) && !string.IsNullOrWhiteSpace(attr.Value)) return Sanitize(attr.Value);
            }

            foreach (TextItem label in candidates)
            {
                foreach (string key in keys)
                {
                    int index = label.Text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    if (index < 0) continue;

                    // Separators after the key are trimmed, including the full-width colon, so in
                    // "key：value" only "value" is left.
                    string suffix = label.Text.Substring(index + key.Length).TrimStart('：', ':', ' ', '\t', '=', '-', '_');
                    if (suffix.Length > 0) return Sanitize(suffix);

                    // If this key has no inline value and no aligned neighbour, the loop moves on
                    // to the next key and then to the next label, instead of giving up.
                    TextItem? best = null;
                    double bestDistance = double.MaxValue;
                    foreach (TextItem candidate in candidates)
                    {
                        // Skips the label itself and any text placed at exactly the same point.
                        if (candidate.Position.DistanceTo(label.Position) < 0.0000001) continue;
                        // A neighbour that contains any key is another label, so it is never
                        // returned as a value.
                        if (keys.Any(k => candidate.Text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;

                        double dx = candidate.Position.X - label.Position.X;
                        // dy is measured downward (label Y minus candidate Y), so a positive dy
                        // means the candidate lies below the label.
                        double dy = label.Position.Y - candidate.Position.Y;
                        // The alignment tolerance is twice the label height, with at least 1 unit
                        // of height, so it is never below 2 drawing units.
                        double limit = Math.Max(label.Height, 1.0) * 2.0;
                        bool aligned = (dx > 0 && Math.Abs(dy) < limit) || (dy > 0 && Math.Abs(dx) < limit);
                        if (!aligned) continue;

                        double distance = Math.Sqrt(dx * dx + dy * dy);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = candidate;
                        }
                    }

                    if (best.HasValue) return Sanitize(best.Value.Text);
                }
            }

            return string.Empty;
        }

        private static string GetGroupKey(SheetInfo sheet)
        {
            // Both parts are joined, so two sheets are only grouped together when they have the
            // same layout handle and the same layout name.
            return sheet.SheetId.Handle.Value.ToString() + LazyStrings.LookupString959() + sheet.LayoutName;
        }

        /// <summary>
        /// Resolves the sheet's layout to its block record through its Layout object. If that
        /// fails, model space is used, but only when the layout name matches
        /// LazyStrings.GetString416(). Any exception gives false.
        /// </summary>
        private static bool TryGetLayoutBlock(Database db, Transaction tr, SheetInfo sheet, out BlockTableRecord block)
        {
            block = null;
            Layout layout = null;
            try
            {
                if (!sheet.SheetId.IsNull && sheet.SheetId.IsValid) layout = tr.GetObject(sheet.SheetId, OpenMode.ForRead) as Layout;
                if (layout != null)
                {
                    block = tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                    if (block != null) return true;
                }

                BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (string.Equals(sheet.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase))
                    block = tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                return block != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attributes are tried in the order given, and a value is rejected when it is itself a
        /// bare field label or fails the predicate. Text is then tried with TryExtractValue for
        /// each key; when the inline value is missing or rejected, and fallback is allowed, a
        /// geometric neighbour search starts from that label.
        /// </summary>
        private static string PickAttributeOrColumn(
            List<AttributeItem> attributes,
            List<TextItem> nearbyCandidates,
            string[] keys,
            Extents3d extents,
            bool allowLabelOrdinalFallback,
            bool strictDrawingNumber,
            Func<string, bool> predicate,
            bool refineFields = false)
        {
            foreach (AttributeItem attr in attributes)
            {
                if (!ContainsKey(attr.Tag, keys)) continue;
                string value = Sanitize(attr.Value);
                if (!string.IsNullOrWhiteSpace(value) && !HasFieldLabel(value) && predicate(value)) return value;
            }

            foreach (TextItem candidate in nearbyCandidates)
            {
                foreach (string key in keys)
                {
                    string suffix;
                    if (!TitleBlockTextValidator.TryExtractValue(candidate.Text, key, out suffix)) continue;
                    // The suffix is sanitized before it is checked, so the predicate sees exactly
                    // the string that is returned.
                    if (suffix.Length > 0 && !HasFieldLabel(suffix) && predicate(Sanitize(suffix))) return Sanitize(suffix);
                    if (!allowLabelOrdinalFallback) continue;
                    // This search can run once for every key that matches the same label; the
                    // first non-empty result is returned.
                    string ordinal = PickOrdinalValue(candidate, nearbyCandidates, extents, strictDrawingNumber, predicate, refineFields);
                    if (!string.IsNullOrWhiteSpace(ordinal)) return Sanitize(ordinal);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Searches in the label's own text frame, where dx runs along the text and dy is
        /// perpendicular, positive to its left. Example: extents 420×297 give a short side of 297;
        /// a label height of 3.5 gives sameLineY = 14, belowY = 84 and maxDistance = 83.16 (213.84
        /// for refined non-drawing-number fields). A candidate at dx 40, dy -2 scores 40; one at dx
        /// 5, dy -20 misses the same-line band but fits the below band, scoring 20.62 × 1.1 =
        /// 22.68, so it wins.
        /// </summary>
        private static string PickOrdinalValue(TextItem label, List<TextItem> nearbyCandidates, Extents3d extents, bool strictDrawingNumber, Func<string, bool> predicate, bool refineFields)
        {
            double width = extents.MaxPoint.X - extents.MinPoint.X;
            double height = extents.MaxPoint.Y - extents.MinPoint.Y;
            // The floor of 1 keeps the windows positive when the extents have zero or negative
            // size.
            double pageShortSide = Math.Max(1, Math.Min(width, height));
            double sameLineY = Math.Max(label.Height * 4.0, pageShortSide * 0.012);
            double belowY = Math.Max(label.Height * 24.0, pageShortSide * 0.1);
            double maxDistance = refineFields && !strictDrawingNumber ? pageShortSide * 0.72 : pageShortSide * 0.28;
            TextItem? best = null;
            double bestScore = double.MaxValue;

            foreach (TextItem candidate in nearbyCandidates)
            {
                if (candidate.Position.DistanceTo(label.Position) < 0.0000001) continue;
                if (string.IsNullOrWhiteSpace(candidate.Text)) continue;
                // Bare labels, and any text containing a key hint, are never picked as values.
                if (HasFieldLabel(candidate.Text) || ContainsExcludedHint(candidate.Text, ExcludedValueHints)) continue;
                // For fields other than drawing numbers, text on layers matching the frame-layer
                // keys is ignored.
                if (!strictDrawingNumber && IsFormatText(candidate.Layer)) continue;
                if (!predicate(Sanitize(candidate.Text))) continue;

                double dx;
                double dy;
                GetLocalDelta(label, candidate, out dx, out dy);
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance <= 0 || distance > maxDistance) continue;

                double scoreDistance;
                // The first band that fits decides the multiplier: right on the same line ×1,
                // below ×1.1, left on the same line ×1.25, above ×1.35. A refined
                // non-drawing-number value far to the left on a title-block layer with a special
                // pattern gets ×0.25. Text outside every band is dropped.
                if (dx > 0 && Math.Abs(dy) <= sameLineY) scoreDistance = distance;
                else if (dy < 0 && Math.Abs(dy) <= belowY && Math.Abs(dx) <= sameLineY * 2.0) scoreDistance = distance * 1.1;
                else if (dx < 0 && Math.Abs(dy) <= sameLineY) scoreDistance = distance * 1.25;
                else if (dy > 0 && Math.Abs(dy) <= belowY && Math.Abs(dx) <= sameLineY * 2.0) scoreDistance = distance * 1.35;
                else if (refineFields && !strictDrawingNumber && dx < 0 && Math.Abs(dy) <= pageShortSide * 0.18 && TitleBlockTextValidator.HasSpecialPattern(candidate.Text) && IsTitleBlockText(candidate.Layer)) scoreDistance = distance * 0.25;
                else continue;

                if (strictDrawingNumber)
                {
                    string normalized = Sanitize(candidate.Text);
                    // Matches a two- or four-digit year followed by a month and an optional day,
                    // for example "2024/3/15", "24-03" or "2024年3月".
                    bool dateLike = Regex.IsMatch(normalized, @"(?i)^(?:20)?\d{2}[\\/\-.|年]\d{1,2}(?:[\\/\-.|月]\d{1,2}[日号]?|月)?(?:[\\/\-.|]\d{1,2})?$");
                    // For drawing numbers, date-like text gets its score divided by 0.35, which
                    // strongly penalises it. Page-count text such as "3/12" is multiplied by 1.2,
                    // which penalises it.
                    if (dateLike) scoreDistance /= 0.35;
                    else if (Regex.IsMatch(normalized, @"^第?\d+(?:\s*/\s*\d+)?(?:页|张|图)?$")) scoreDistance *= 1.2;
                }
                else if (refineFields)
                {
                    // These factors multiply together: a special pattern, CJK characters and
                    // taller text give 0.16 × 0.72 × 0.62 ≈ 0.0714, so a candidate 100 units away
                    // scores about 7.1.
                    if (TitleBlockTextValidator.HasSpecialPattern(candidate.Text)) scoreDistance *= 0.16;
                    // 0x4E00–0x9FFF is the CJK Unified Ideographs block.
                    if (candidate.Text.Any(c => c >= 0x4E00 && c <= 0x9FFF)) scoreDistance *= 0.72;
                    if (candidate.Height > label.Height * 1.25) scoreDistance *= 0.62;
                }

                // Strict less-than means that on a tie the earlier candidate in collection order
                // is kept.
                if (scoreDistance < bestScore)
                {
                    bestScore = scoreDistance;
                    best = candidate;
                }
            }

            // Returns null when no candidate fits any band; the caller checks it with
            // IsNullOrWhiteSpace.
            return best == null ? null : best.Value.Text;
        }

        /// <summary>
        /// Accepts sanitized text of 1–48 characters that is not a bare label, has at least one
        /// digit and has no trailing hyphen, underscore or backslash; "A-101" passes, while "A-"
        /// and "ABC" fail.
        /// </summary>
        private static bool IsStageText(string value)
        {
            string compact = Sanitize(value);
            if (compact.Length == 0 || compact.Length > 48 || HasFieldLabel(compact)) return false;
            if (!compact.Any(char.IsDigit)) return false;
            if (compact.EndsWith("-") || compact.Contains("_") || compact.Contains(@"\")) return false;
            return true;
        }

        /// <summary>
        /// Only limits the length to 2–160 characters and rejects bare labels; the content itself
        /// is not checked.
        /// </summary>
        private static bool IsProductNumber(string value)
        {
            string compact = Sanitize(value);
            return compact.Length >= 2 && compact.Length <= 160 && !HasFieldLabel(compact);
        }

        /// <summary>
        /// Same as IsProductNumber, but with a 240-character upper limit.
        /// </summary>
        private static bool IsProductText(string value)
        {
            string compact = Sanitize(value);
            return compact.Length >= 2 && compact.Length <= 240 && !HasFieldLabel(compact);
        }

        /// <summary>
        /// A substring match after normalization on both sides, so a tag matches when a key appears
        /// anywhere inside it.
        /// </summary>
        private static bool ContainsKey(string value, string[] keys)
        {
            string normalized = NormalizeKey(value);
            return keys.Any(k => normalized.Contains(NormalizeKey(k)));
        }

        /// <summary>
        /// Tries a raw case-insensitive search first and then a search on the normalized forms, so
        /// variations removed by normalization still match.
        /// </summary>
        private static bool ContainsExcludedHint(string value, string[] hints)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return hints.Any(h => value.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0 || NormalizeKey(value).Contains(NormalizeKey(h)));
        }

        /// <summary>
        /// Needs the whole normalized text to equal a key or label, so "key: value" text is not
        /// counted as a label; only the bare label is.
        /// </summary>
        private static bool HasFieldLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string normalized = NormalizeKey(value);
            return ExcludedValueHints.Any(k => normalized == NormalizeKey(k))
                || FieldLabels.Any(k => normalized == NormalizeKey(k));
        }

        /// <summary>
        /// Null becomes empty, the text is upper-cased with the invariant culture, and every match
        /// of the configured pattern is removed.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return Regex.Replace((value ?? string.Empty).ToUpperInvariant(), LazyStrings.KeyNormalizePattern(), string.Empty);
        }

        /// <summary>
        /// Whitespace-only or null input becomes empty. Otherwise three configured sequences are
        /// replaced with one common replacement, a pattern and two fixed strings are removed, runs
        /// that match the spacing pattern are collapsed and the result is trimmed.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string result = value.Replace(LazyStrings.SanitizeBreak1(), LazyStrings.GetString78()).Replace(LazyStrings.SanitizeBreak2(), LazyStrings.GetString78()).Replace(LazyStrings.GetString27(), LazyStrings.GetString78());
            result = Regex.Replace(result, LazyStrings.SanitizeCodePattern(), string.Empty);
            result = result.Replace(LazyStrings.SanitizeStrip(), string.Empty).Replace(LazyStrings.LoadString683(), string.Empty);
            return Regex.Replace(result, LazyStrings.SanitizeSpacePattern(), LazyStrings.GetString78()).Trim();
        }

        /// <summary>
        /// Each key list is matched as a substring, by ContainsKey for attribute tags, by
        /// TryExtractValue for text values and by IndexOf in PickLabeledValue.
        /// </summary>
        private static readonly string[] DrawingNumberKeys = new[]
        {
            LazyStrings.LoadString700(), LazyStrings.DrawingNumberKey2(), LazyStrings.DrawingNumberKey3(), LazyStrings.DrawingNumberKey4(),
            LazyStrings.DrawingNumberKey5(), LazyStrings.DrawingNumberKey6(), LazyStrings.DrawingNumberKey7(), LazyStrings.DrawingNumberKey8(),
            LazyStrings.DrawingNumberKey9(), LazyStrings.DrawingNumberKey10(), LazyStrings.DrawingNumberKey11()
        };
        private static readonly string[] CertificateKeys = new[]
        {
            LazyStrings.LoadString729(), LazyStrings.CertificateKey2(), LazyStrings.CertificateKey3(), LazyStrings.CertificateKey4(),
            LazyStrings.CertificateKey5(), LazyStrings.CertificateKey6(), LazyStrings.CertificateKey7()
        };
        private static readonly string[] ProductNumberKeys = new[]
        {
            LazyStrings.LoadString730(), LazyStrings.ProductNumberKey2(), LazyStrings.ProductNumberKey3(),
            LazyStrings.ProductNumberKey4(), LazyStrings.ProductNumberKey5(), LazyStrings.ProductNumberKey6()
        };
        /// <summary>
        /// The union of all three key lists; text that contains any of these keys is never taken as
        /// another field's value.
        /// </summary>
        private static readonly string[] ExcludedValueHints = DrawingNumberKeys.Concat(CertificateKeys).Concat(ProductNumberKeys).Distinct().ToArray();
        /// <summary>
        /// Only text that equals one of these labels exactly after normalization is treated as a
        /// label; PrefixLabel is included, so the bare prefix text is never picked as a value.
        /// </summary>
        private static readonly string[] FieldLabels = new[]
        {
            LazyStrings.FieldLabel1(), LazyStrings.FieldLabel2(), LazyStrings.FieldLabel3(), LazyStrings.FieldLabel4(),
            LazyStrings.PrefixLabel(), LazyStrings.FieldLabel6(), LazyStrings.FieldLabel7(), LazyStrings.FieldLabel8(),
            LazyStrings.FieldLabel9(), LazyStrings.FieldLabel10(), LazyStrings.FieldLabel11(), LazyStrings.FieldLabel12(),
            LazyStrings.FieldLabel13(), LazyStrings.FieldLabel14(), LazyStrings.FieldLabel15(), LazyStrings.FieldLabel16(),
            LazyStrings.FieldLabel17(), LazyStrings.FieldLabel18(), LazyStrings.FieldLabel19(), LazyStrings.FieldLabel20(),
            LazyStrings.FieldLabel21(), LazyStrings.FieldLabel22(), LazyStrings.FieldLabel23(), LazyStrings.FieldLabel24(),
            LazyStrings.FieldLabel25(), LazyStrings.FrameLayerKey2(), LazyStrings.FieldLabel27(), LazyStrings.FieldLabel28(),
            LazyStrings.FieldLabel29(), LazyStrings.FieldLabel30(), LazyStrings.FieldLabel31(), LazyStrings.FieldLabel32(),
            LazyStrings.FieldLabel33(), LazyStrings.FieldLabel34(), LazyStrings.FieldLabel35(), LazyStrings.FieldLabel36(),
            LazyStrings.FieldLabel37(), LazyStrings.FieldLabel38()
        };

        /// <summary>
        /// The layer name is upper-cased and then searched for any of the frame-layer keys.
        /// </summary>
        private static bool IsFormatText(string layerName)
        {
            string compact = (layerName ?? string.Empty).ToUpperInvariant();
            return compact.Contains(LazyStrings.FrameLayerKey1()) || compact.Contains(LazyStrings.FrameLayerKey2()) || compact.Contains(LazyStrings.FrameLayerKey3()) || compact.Contains(LazyStrings.FrameLayerKey4()) || compact.Contains(LazyStrings.FrameLayerKey5());
        }

        /// <summary>
        /// Same test against the title-layer keys, plus the first certificate key.
        /// </summary>
        private static bool IsTitleBlockText(string layerName)
        {
            string compact = (layerName ?? string.Empty).ToUpperInvariant();
            return compact.Contains(LazyStrings.TitleLayerKey1()) || compact.Contains(LazyStrings.TitleLayerKey2()) || compact.Contains(LazyStrings.TitleLayerKey3()) || compact.Contains(LazyStrings.TitleLayerKey4()) || compact.Contains(LazyStrings.TitleLayerKey5()) || compact.Contains(LazyStrings.TitleLayerKey6()) || compact.Contains(LazyStrings.TitleLayerKey7()) || compact.Contains(LazyStrings.LoadString729());
        }

        /// <summary>
        /// Position and Height are in layout coordinates after every enclosing block transform.
        /// Direction is a flattened unit vector of the text's baseline, and Index is the collection
        /// order within one scan.
        /// </summary>
        private struct TextItem
        {
            public string Text;
            public Point3d Position;
            public double Height;
            public string Layer;
            public Vector3d Direction;
            public int Index;
        }

        /// <summary>
        /// Priority is 1 for attribute-definition defaults and 3 for attribute-reference values.
        /// </summary>
        private struct AttributeItem
        {
            public string Tag;
            public string Value;
            public Point3d Position;
            public int Priority;
            public int Index;
        }

        /// <summary>
        /// Visited holds only the block records on the path from the layout down to this block. The
        /// same block can still be scanned again through another reference with another transform,
        /// but it can never nest inside itself.
        /// </summary>
        private sealed class BlockVisit
        {
            public BlockTableRecord Block;
            public Matrix3d Transform;
            public int Depth;
            public HashSet<ObjectId> Visited;
        }

        /// <summary>
        /// Breadth-first walk over the block tree. Each visible entity is counted, text and
        /// attributes are added with positions moved by the accumulated transform, and every
        /// non-layout block reference queues its definition with the combined transform. Depth 0–8
        /// is scanned and depth 9 is dropped.
        /// </summary>
        private static void CollectCandidates(Transaction tr, BlockTableRecord block, Matrix3d transform, List<TextItem> candidates, List<AttributeItem> attributeCandidates, ref int extractedChars, ref int inspectedEntities)
        {
            if (block == null || extractedChars >= MaxExtractedTextChars || inspectedEntities >= MaxInspectedEntities) return;
            Queue<BlockVisit> queue = new Queue<BlockVisit>();

            queue.Enqueue(new BlockVisit { Block = block, Transform = transform, Depth = 0, Visited = new HashSet<ObjectId>() });
            while (queue.Count > 0 && extractedChars < MaxExtractedTextChars && inspectedEntities < MaxInspectedEntities)
            {
                BlockVisit scan = queue.Dequeue();
                if (scan.Block == null || scan.Depth > 8 || scan.Visited.Contains(scan.Block.ObjectId)) continue;
                // Each visit gets its own copy of the ancestor set, so sibling branches do not
                // mark blocks for each other.
                HashSet<ObjectId> visited = new HashSet<ObjectId>(scan.Visited) { scan.Block.ObjectId };

                foreach (ObjectId id in scan.Block)
                {
                    if (extractedChars >= MaxExtractedTextChars || inspectedEntities >= MaxInspectedEntities) break;
                    try
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        Entity entity = obj as Entity;
                        // Invisible entities are skipped before counting, so they do not use up
                        // the entity budget.
                        if (entity == null || !entity.Visible) continue;
                        inspectedEntities++;

                        // Attribute definitions met inside block records, or directly on the
                        // layout, contribute their default text with Priority 1, so values from
                        // real attribute references outrank them.
                        if (obj is AttributeDefinition definition && !string.IsNullOrWhiteSpace(definition.TextString))
                        {
                            Point3d insertion = definition.Position.TransformBy(scan.Transform);
                            attributeCandidates.Add(new AttributeItem { Tag = definition.Tag ?? string.Empty, Value = Sanitize(definition.TextString), Position = insertion, Priority = 1 });
                            candidates.Add(new TextItem { Text = Sanitize(definition.TextString), Position = insertion, Height = Math.Max(0.01, definition.Height * MaxUniformScale(scan.Transform)), Layer = entity.Layer ?? string.Empty, Direction = NormalizeUcsDirection(Vector3d.XAxis.RotateBy(definition.Rotation, Vector3d.ZAxis), scan.Transform) });
                            extractedChars += 2;
                        }
                        else if (obj is DBText text && !string.IsNullOrWhiteSpace(text.TextString))
                        {
                            candidates.Add(new TextItem { Text = Sanitize(text.TextString), Position = text.Position.TransformBy(scan.Transform), Height = Math.Max(0.01, text.Height * MaxUniformScale(scan.Transform)), Layer = entity.Layer ?? string.Empty, Direction = NormalizeUcsDirection(Vector3d.XAxis.RotateBy(text.Rotation, Vector3d.ZAxis), scan.Transform) });
                            extractedChars += 1;
                        }
                        else if (obj is MText mtext && !string.IsNullOrWhiteSpace(mtext.Text))
                        {
                            candidates.Add(new TextItem { Text = Sanitize(mtext.Text), Position = mtext.Location.TransformBy(scan.Transform), Height = Math.Max(0.01, mtext.TextHeight * MaxUniformScale(scan.Transform)), Layer = entity.Layer ?? string.Empty, Direction = NormalizeUcsDirection(mtext.Direction, scan.Transform) });
                            extractedChars += 1;
                        }

                        // This is a separate test rather than an else branch: a block reference
                        // adds its attribute references and is then descended into.
                        if (obj is BlockReference reference)
                        {
                            // Only the remaining character budget is passed, so one reference with
                            // many attributes cannot push the total past the limit.
                            extractedChars += AddAttributeCandidates(tr, reference, scan.Transform, candidates, attributeCandidates, MaxExtractedTextChars - extractedChars);
                            ObjectId recordId = reference.BlockTableRecord;
                            // When the reference's own record id is null and it is dynamic, its
                            // dynamic block record is used for descending.
                            if (recordId.IsNull && reference.IsDynamicBlock) recordId = reference.DynamicBlockTableRecord;
                            // The reference's BlockTransform is applied inside the parent's
                            // transform, so nested content lands in layout coordinates; layout
                            // blocks are never entered.
                            if (!recordId.IsNull && tr.GetObject(recordId, OpenMode.ForRead) is BlockTableRecord childBlock && !childBlock.IsLayout)
                                queue.Enqueue(new BlockVisit { Block = childBlock, Transform = scan.Transform * reference.BlockTransform, Depth = scan.Depth + 1, Visited = visited });
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each added attribute costs 2 units, and the loop stops once fewer than 2 remain.
        /// Invisible and empty attributes are skipped. An exception ends this reference's loop but
        /// keeps what was already added, and the units used are returned.
        /// </summary>
        private static int AddAttributeCandidates(Transaction tr, BlockReference reference, Matrix3d transform, List<TextItem> candidates, List<AttributeItem> attributeCandidates, int remaining)
        {
            int added = 0;
            try
            {
                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    if (remaining - added < 2) break;
                    AttributeReference attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                    if (attribute == null || string.IsNullOrWhiteSpace(attribute.TextString) || attribute.Invisible) continue;

                    // Only the enclosing transform is applied, not the reference's BlockTransform,
                    // since attribute references are positioned in the space that holds the
                    // reference.
                    Point3d location = attribute.Position.TransformBy(transform);
                    string value = Sanitize(attribute.TextString);
                    attributeCandidates.Add(new AttributeItem { Tag = attribute.Tag ?? string.Empty, Value = value, Position = location, Priority = 3 });
                    candidates.Add(new TextItem { Text = value, Position = location, Height = Math.Max(0.01, attribute.Height * MaxUniformScale(transform)), Layer = attribute.Layer ?? string.Empty, Direction = NormalizeUcsDirection(Vector3d.XAxis.RotateBy(attribute.Rotation, Vector3d.ZAxis), transform) });
                    added += 2;
                }
            }
            catch { }
            return added;
        }

        /// <summary>
        /// Averages the transformed lengths of the unit X and Y vectors; an X scale of 2 and a Y
        /// scale of 4 give 3. Any exception gives 1.
        /// </summary>
        private static double MaxUniformScale(Matrix3d transform)
        {
            try
            {
                Point3d o = Point3d.Origin.TransformBy(transform);
                Point3d x = new Point3d(1, 0, 0).TransformBy(transform);
                Point3d y = new Point3d(0, 1, 0).TransformBy(transform);
                return (o.DistanceTo(x) + o.DistanceTo(y)) * 0.5;
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// Transforms the vector, drops Z and normalizes it; a near-zero or failing result gives
        /// the X axis.
        /// </summary>
        private static Vector3d NormalizeUcsDirection(Vector3d value, Matrix3d transform)
        {
            try
            {
                Vector3d transformed = value.TransformBy(transform);
                Vector3d flattened = new Vector3d(transformed.X, transformed.Y, 0.0);
                return flattened.Length > 1e-9 ? flattened.GetNormal() : Vector3d.XAxis;
            }
            catch { return Vector3d.XAxis; }
        }

        /// <summary>
        /// Splits the offset into forward, along the anchor's direction, and lateral, along that
        /// direction turned 90° counterclockwise. For vertical text with direction (0,1), sideways
        /// is (-1,0); an offset of (0,10) gives forward 10, lateral 0, and (5,0) gives forward 0,
        /// lateral -5.
        /// </summary>
        private static void GetLocalDelta(TextItem anchor, TextItem candidate, out double forward, out double lateral)
        {
            Vector3d direction = anchor.Direction;
            // Items built without a Direction hold a zero vector, so they fall back to the X axis.
            if (direction.Length <= 1e-9) direction = Vector3d.XAxis;
            else direction = direction.GetNormal();
            Vector3d sideways = new Vector3d(-direction.Y, direction.X, 0.0);
            Vector3d delta = candidate.Position - anchor.Position;
            forward = delta.DotProduct(direction);
            lateral = delta.DotProduct(sideways);
        }

        private static bool ContainsPoint(Extents3d extents, Point3d point)
        {
            // The bounds are inclusive and Z is ignored.
            return point.X >= extents.MinPoint.X && point.X <= extents.MaxPoint.X && point.Y >= extents.MinPoint.Y && point.Y <= extents.MaxPoint.Y;
        }

        // 已按 X 排序的候选集短列表。先二分定位起点，再只枚举横向窗口，
        // 避免每个项目都把 DWG 内部全部文本重复扫描一遍。
        private static List<TextItem> NearbyCandidates(List<TextItem> sortedCandidates, Extents3d extents)
        {
            int first = FirstCandidateIndex(sortedCandidates, extents.MinPoint.X);
            List<TextItem> selected = new List<TextItem>();
            for (int i = first; i < sortedCandidates.Count && sortedCandidates[i].Position.X <= extents.MaxPoint.X; i++)
            {
                if (ContainsPoint(extents, sortedCandidates[i].Position)) selected.Add(sortedCandidates[i]);
            }

            // Restores collection order, so later first-wins loops break ties the same way
            // whatever the X order was.
            selected.Sort((left, right) => left.Index.CompareTo(right.Index));
            return selected;
        }

        private static List<AttributeItem> NearbyAttributes(List<AttributeItem> sortedCandidates, Extents3d extents)
        {
            int first = FirstAttributeIndex(sortedCandidates, extents.MinPoint.X);
            List<AttributeItem> selected = new List<AttributeItem>();
            for (int i = first; i < sortedCandidates.Count && sortedCandidates[i].Position.X <= extents.MaxPoint.X; i++)
            {
                if (ContainsPoint(extents, sortedCandidates[i].Position)) selected.Add(sortedCandidates[i]);
            }

            selected.Sort((left, right) => left.Index.CompareTo(right.Index));
            return selected;
        }

        /// <summary>
        /// Lower bound: the first index whose X is at least minimumX, or Count if there is none.
        /// For X values [1,5,5,9] and minimum 5 it returns 1.
        /// </summary>
        private static int FirstCandidateIndex(List<TextItem> candidates, double minimumX)
        {
            int lo = 0;
            int hi = candidates.Count;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                TextItem candidate = candidates[mid];
                if (candidate.Position.X < minimumX) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Same lower-bound search over attributes.
        /// </summary>
        private static int FirstAttributeIndex(List<AttributeItem> candidates, double minimumX)
        {
            int lo = 0;
            int hi = candidates.Count;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                AttributeItem candidate = candidates[mid];
                if (candidate.Position.X < minimumX) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Considers only attribute-reference values (Priority 3) that the scored validator accepts
        /// at their relative position in the extents. The lowest cy × 100 + (1 − cx) × 15 wins,
        /// minus 10 when the tag itself passes IsPlausibleName, so bottom-right values are
        /// favoured. Example: (cx 0.9, cy 0.05) scores 6.5 and beats (0.2, 0.02) at 14. Degenerate
        /// extents give an empty result.
        /// </summary>
        private static string BestDrawingNumber(List<AttributeItem> attributes, Extents3d extents)
        {
            if (attributes == null || attributes.Count == 0) return string.Empty;
            double width = extents.MaxPoint.X - extents.MinPoint.X;
            double height = extents.MaxPoint.Y - extents.MinPoint.Y;
            if (width <= 0.0000001 || height <= 0.0000001) return string.Empty;
            string best = string.Empty;
            double bestScore = double.MaxValue;

            foreach (AttributeItem attribute in attributes)
            {
                if (attribute.Priority < 3) continue;
                string value = Sanitize(attribute.Value);
                double cx = (attribute.Position.X - extents.MinPoint.X) / width;
                double cy = (attribute.Position.Y - extents.MinPoint.Y) / height;
                if (!TitleBlockTextValidator.IsPlausibleNameScored(value, cx, cy)) continue;
                double score = cy * 100.0 + (1 - cx) * 15.0;
                if (TitleBlockTextValidator.IsPlausibleName(attribute.Tag)) score -= 10.0;
                if (score >= bestScore) continue;
                bestScore = score;
                best = value;
            }
            return best;
        }

        private static string EnrichWithNearbyText(string value, List<TextItem> nearbyCandidates, Extents3d extents)
        {
            string key = Sanitize(value);
            // Only values matching the stage-number pattern are enriched; in every other case the
            // sanitized value is returned unchanged.
            if (!Regex.IsMatch(key, LazyStrings.StageNumberPattern()) || nearbyCandidates == null || nearbyCandidates.Count == 0) return key;
            double shortSide = Math.Max(1.0, Math.Min(extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y));
            double bestScore = double.MaxValue;
            string best = key;

            // First pass: for each text equal to the value, look for a short code just before it
            // on the same line. The value must lie ahead of the code within 8% of the short side
            // (23.76 units for 297), within 0.9 × the taller height sideways; the best code is
            // merged in front of it.
            foreach (TextItem valueCandidate in nearbyCandidates)
            {
                if (!string.Equals(Sanitize(valueCandidate.Text), key, StringComparison.Ordinal)) continue;

                foreach (TextItem codeCandidate in nearbyCandidates)
                {
                    if (!TitleBlockTextValidator.IsShortCode(codeCandidate.Text)) continue;

                    double dx;
                    double dy;
                    GetLocalDelta(codeCandidate, valueCandidate, out dx, out dy);
                    double absDy = Math.Abs(dy);
                    double maxVertical = Math.Max(valueCandidate.Height, codeCandidate.Height) * 0.9;
                    if (dx <= 0 || dx > shortSide * 0.08 || absDy > maxVertical) continue;
                    double score = dx + absDy * 3.0;
                    if (score >= bestScore) continue;

                    bestScore = score;
                    best = TitleBlockTextValidator.MergeNameParts(codeCandidate.Text, key);
                }
            }

            // A merge from the first pass is final, and the prefix-label pass runs only when it
            // found nothing.
            if (!string.Equals(best, key, StringComparison.Ordinal)) return best;

            // Second pass: a bare prefix label with a short code ahead of it (within 15% of the
            // short side and 1.5 × height sideways) and a copy of the value within 16% of the
            // label are joined together; the smallest combined distance wins.
            foreach (TextItem prefixCandidate in nearbyCandidates)
            {
                if (!string.Equals(NormalizeKey(prefixCandidate.Text), NormalizeKey(LazyStrings.PrefixLabel()), StringComparison.Ordinal)) continue;

                foreach (TextItem codeCandidate in nearbyCandidates)
                {
                    if (!TitleBlockTextValidator.IsShortCode(codeCandidate.Text)) continue;

                    double dx;
                    double dy;
                    GetLocalDelta(prefixCandidate, codeCandidate, out dx, out dy);
                    double maxVertical = Math.Max(prefixCandidate.Height, codeCandidate.Height) * 1.5;
                    if (dx <= 0 || dx > shortSide * 0.15 || Math.Abs(dy) > maxVertical) continue;

                    foreach (TextItem stageCandidate in nearbyCandidates)
                    {
                        if (!string.Equals(Sanitize(stageCandidate.Text), key, StringComparison.Ordinal)) continue;

                        double distance = prefixCandidate.Position.DistanceTo(stageCandidate.Position);
                        if (distance > shortSide * 0.16) continue;
                        double score = distance + dx + Math.Abs(dy) * 2.0;
                        if (score >= bestScore) continue;

                        bestScore = score;
                        best = TitleBlockTextValidator.JoinNameParts(codeCandidate.Text, key);
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Leaves the value alone when it is empty or already has a special pattern. Otherwise it
        /// looks, beside each text equal to the value, for a plausible part with a special pattern
        /// on a neighbouring line (lateral gap above zero and up to 2.2 × height, forward within 8%
        /// of the short side). The part is prepended when it lies on the positive lateral side and
        /// appended otherwise.
        /// </summary>
        private static string EnrichWithHorizontalNumber(string value, List<TextItem> nearbyCandidates, Extents3d extents)
        {
            string key = Sanitize(value);
            if (key.Length == 0 || TitleBlockTextValidator.HasSpecialPattern(key) || nearbyCandidates == null || nearbyCandidates.Count == 0) return key;

            double shortSide = Math.Max(1.0, Math.Min(extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y));
            double bestScore = double.MaxValue;
            string best = key;

            foreach (TextItem prefixCandidate in nearbyCandidates)
            {
                if (!string.Equals(Sanitize(prefixCandidate.Text), key, StringComparison.Ordinal)) continue;

                foreach (TextItem partCandidate in nearbyCandidates)
                {
                    string part = Sanitize(partCandidate.Text);
                    if (string.Equals(part, key, StringComparison.Ordinal) || !TitleBlockTextValidator.IsPlausibleLabel(part) || !TitleBlockTextValidator.HasSpecialPattern(part)) continue;

                    double dx;
                    double dy;
                    GetLocalDelta(prefixCandidate, partCandidate, out dx, out dy);
                    double absDx = Math.Abs(dx);
                    double absDy = Math.Abs(dy);
                    double maxVertical = Math.Max(prefixCandidate.Height, partCandidate.Height) * 2.2;
                    if (absDy <= 0 || absDy > maxVertical || absDx > shortSide * 0.08) continue;
                    string merged = dy > 0 ? part + key : key + part;
                    if (merged.Length > 160) continue;
                    // Lateral gap counts four times as much as forward offset, so the closest line
                    // beside the value wins over a nearer horizontal match.
                    double score = absDy + absDx * 0.25;
                    if (score >= bestScore) continue;
                    best = merged;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// When the value has no special pattern, it is replaced by the best special-pattern label
        /// on a title-block layer in the extents. Text in the right half and lower 42% avoids a
        /// 100-point penalty; then leftness × 8, height ratio × 4 and 20 / text height are added.
        /// Example: cx 0.8, cy 0.1, height 5 scores 0 + 1.6 + 0.4 + 4 = 6.
        /// </summary>
        private static string EnrichCertificateCodeWithCodePattern(string value, List<TextItem> nearbyCandidates, Extents3d extents)
        {
            string key = Sanitize(value);
            if (TitleBlockTextValidator.HasSpecialPattern(key) || nearbyCandidates == null || nearbyCandidates.Count == 0) return key;
            double width = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X);
            double height = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            double bestScore = double.MaxValue;
            string best = key;

            foreach (TextItem candidate in nearbyCandidates)
            {
                string text = Sanitize(candidate.Text);
                if (!TitleBlockTextValidator.IsPlausibleLabel(text) || !TitleBlockTextValidator.HasSpecialPattern(text) || !IsTitleBlockText(candidate.Layer)) continue;
                double cx = (candidate.Position.X - extents.MinPoint.X) / width;
                double cy = (candidate.Position.Y - extents.MinPoint.Y) / height;
                // Relative positions are not clamped for the region test, but they are clamped to
                // 0–1 in the two terms that follow.
                double score = cx >= 0.5 && cy <= 0.42 ? 0 : 100;
                score += (1 - Math.Max(0, Math.Min(1, cx))) * 8;
                score += Math.Max(0, Math.Min(1, cy)) * 4;
                score += 20.0 / Math.Max(1.0, candidate.Height);
                if (score >= bestScore) continue;
                bestScore = score;
                best = text;
            }
            return best;
        }
    }
}
