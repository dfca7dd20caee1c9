/*
 * Turns AutoCAD block references into sheet records (`SheetInfo`), then fills in their labels and
 * filters them. `CollectBlockEntities` walks nested block definitions and builds a flat list of
 * `BlockOccurrence` values, each carrying the transform accumulated from its parents. Its
 * recursion is bounded by the `GroupingState` counters and by `HasLargeCachedExtents`, which
 * caches its scan per definition in that state. `MatchBlockNames` reads sizes out of definition
 * names into `EntitySnapshot` values, `SnapToPolylines` matches those against polylines found
 * under the same owner, and `BuildQuantityItems` reads the `WasModified` flag it sets. Report
 * output goes to the shared `ReportLines`, with `LogOnce` suppressing repeated messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Analysis;
using BlockSizing;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Analysis
{
	internal static partial class EntityGrouper
	{
		/// <summary>
		/// Returns the input list itself unless `RotationMode` is `Any2` and `ReportOnly` is set.
		/// Otherwise it keeps the items that `filter.Overlaps` accepts against the configured
		/// regions, keeping their original order.
		/// </summary>
		private static List<SheetInfo> SelectMatchingItems(Database database, List<SheetInfo> items, SizingOptions options, double scale)
		{
			BlockFilter filter = new BlockFilter();
			if (options.RotationMode != FilterMode.Any2 || !options.ReportOnly)
			{
				return items;
			}
			List<BlockRef> regions;
			// When `Entries` is null or empty, one region is built from `options.Bounds` and
			// `TemplateId`. Its label is the output suffix in batch mode and a resource string
			// otherwise.
			if (options.Entries == null || options.Entries.Count <= 0)
			{
				regions = new List<BlockRef>();
				BlockRef region = new BlockRef();
				region.Bounds = options.Bounds;
				region.BlockId = options.TemplateId;
				string label = (options.IsBatchMode ? options.OutputSuffix : Resources.LazyStrings.GetString416());
				region.Label = label;
				regions.Add(region);
			}
			else
			{
				regions = options.Entries;
			}
			filter.Regions = regions;
			List<SheetInfo> matched = Enumerable.ToList<SheetInfo>(Enumerable.Where<SheetInfo>(items, new Func<SheetInfo, bool>(filter.Overlaps)));
			// Logs three counts, for example 1 region, 40 items in, 12 matched.
			ReportLines.Add(string.Format(Resources.LazyStrings.Xl(), filter.Regions.Count, items.Count, matched.Count));
			return matched;
		}

		/// <summary>
		/// Edits each item in place. It fills empty text fields from other fields, then picks
		/// `Margins`, `Info` and a default `FilePath` by precedence. Kind `c` or an enabled item
		/// wins first, then landscape or `Generated`, then the text-based frame tests. `FilePath`
		/// is only set when empty, so a path already present survives.
		/// </summary>
		private static void FillDefaults(List<SheetInfo> items)
		{
			foreach (SheetInfo item in items)
			{
				// Only kind `A` items get `Notes` replaced by `Label`; every other kind keeps its
				// current `Notes`.
				item.Notes = ((item.Layout == EntityKind.A) ? item.Label : item.Notes);
				item.Comment = (string.IsNullOrEmpty(item.Comment) ? item.Title : item.Comment);
				// An empty `Description` falls back to the viewport handle text, but only when a
				// viewport id is present.
				item.Description = ((string.IsNullOrEmpty(item.Description) && !item.ViewportId.IsNull) ? item.ViewportId.Handle.ToString() : item.Description);
				// `LayoutName` is copied into an empty `Subtitle` unless it equals the resource
				// string, compared ignoring case.
				item.Subtitle = ((string.IsNullOrEmpty(item.Subtitle) && !string.Equals(item.LayoutName, Resources.LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase)) ? item.LayoutName : item.Subtitle);
				if (item.Layout == EntityKind.c || item.IsEnabled)
				{
					item.Margins = LabelKind.C;
					item.Info = DrawingInfo.f;
					if (string.IsNullOrEmpty(item.FilePath))
					{
						item.FilePath = Resources.LazyStrings.XM();
					}
				}
				else if (item.IsLandscape || item.Layout == EntityKind.Generated)
				{
					item.Margins = LabelKind.A;
					item.Info = DrawingInfo.A;
					if (string.IsNullOrEmpty(item.FilePath))
					{
						item.FilePath = Resources.LazyStrings.Xm();
					}
				}
				else
				{
					// `Label` and `Title` are joined and upper-cased so that `IsLayoutText` sees
					// the same upper-case form it receives elsewhere in this class.
					string text = (item.Label + Resources.LazyStrings.GetString78() + item.Title).ToUpperInvariant();
					// Both frame tests use the same text. The sheet frame also accepts
					// `IsValidSheetEntry` but requires kind `A`, while the model frame requires
					// kind `Model`.
					bool isSheetFrame = item.Layout == EntityKind.A && (IsLayoutText(text) || IsValidSheetEntry(item));
					bool isModelFrame = item.Layout == EntityKind.Model && IsLayoutText(text);
					if (isSheetFrame)
					{
						item.Margins = LabelKind.A;
						item.Info = ((item.Label != null && item.Label.StartsWith(Resources.LazyStrings.RX(), StringComparison.OrdinalIgnoreCase)) ? DrawingInfo.f : DrawingInfo.c);
						if (string.IsNullOrEmpty(item.FilePath))
						{
							item.FilePath = Resources.LazyStrings.XN();
						}
					}
					else if (isModelFrame)
					{
						item.Margins = LabelKind.a;
						item.Info = DrawingInfo.c;
						if (string.IsNullOrEmpty(item.FilePath))
						{
							item.FilePath = Resources.LazyStrings.Xn();
						}
					}
					else if (item.Layout == EntityKind.Sheet)
					{
						item.Margins = LabelKind.b;
						item.Info = DrawingInfo.E;
						if (string.IsNullOrEmpty(item.FilePath))
						{
							item.FilePath = Resources.LazyStrings.XO();
						}
					}
					else if (item.Layout == EntityKind.Paper)
					{
						item.Margins = LabelKind.b;
						item.Info = DrawingInfo.e;
						if (string.IsNullOrEmpty(item.FilePath))
						{
							item.FilePath = Resources.LazyStrings.Xo();
						}
					}
					else
					{
						// The fallback margin depends on `Sequence`: 150 gives `LabelKind.a`, and
						// 100 gives `LabelKind.b`.
						item.Margins = ((item.Sequence >= 120.0) ? LabelKind.a : LabelKind.b);
						item.Info = ((item.Layout == EntityKind.A) ? DrawingInfo.f : DrawingInfo.g);
						if (string.IsNullOrEmpty(item.FilePath))
						{
							item.FilePath = Resources.LazyStrings.XP();
						}
					}
				}
			}
		}

		/// <summary>
		/// Gathers the `ObjectId`s of the items `IsMarked` selects. When that set is empty, the
		/// same list instance comes back rather than a copy. Otherwise the result holds the items
		/// for which `excluded.IsExcluded` returns true.
		/// </summary>
		private static List<SheetInfo> ExcludeMatchingHandles(List<SheetInfo> items)
		{
			ExcludedIds excluded = new ExcludedIds();
			excluded.Ids = new HashSet<ObjectId>(items.Where(new Func<SheetInfo, bool>(Selectors.Instance.IsMarked)).Select(new Func<SheetInfo, ObjectId>(Selectors.Instance.GetObjectId)));
			if (excluded.Ids.Count == 0)
			{
				return items;
			}
			return Enumerable.ToList<SheetInfo>(Enumerable.Where<SheetInfo>(items, new Func<SheetInfo, bool>(excluded.IsExcluded)));
		}

		/// <summary>
		/// Appends a prefixed report line only the first time a given non-blank message is seen.
		/// `InfoMessages` remembers every message already written.
		/// </summary>
		internal static void LogOnce(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return;
			}
			if (InfoMessages.Contains(message))
			{
				return;
			}
			InfoMessages.Add(message);
			List<string> lines = ReportLines;
			string prefix = Resources.LazyStrings.qv();
			lines.Add(prefix + message);
		}

		/// <summary>
		/// Records which traversal limit was reached, and more than one can be recorded in one
		/// call. 320000 nested groups marks the state dirty. 80000 visited entries stores a key
		/// made of source handle, separator and owner name. Reaching `limit` stores the owner
		/// handle, but only when the owner id is set. These thresholds equal the maxima checked in
		/// `CollectBlockEntities`.
		/// </summary>
		private static void NoteLimitIssues(GroupingState state, ObjectId ownerId, ObjectId sourceId, string ownerName, int visited, int total, int limit)
		{
			if (state.GroupCount >= 320000)
			{
				state.IsDirty = true;
			}
			if (visited >= 80000)
			{
				HashSet<string> names = state.SeenNames;
				string text = sourceId.Handle.Value.ToString() + Resources.LazyStrings.LookupString959() + (ownerName ?? string.Empty);
				names.Add(text);
			}
			if (total < limit || ownerId.IsNull)
			{
				return;
			}
			state.SeenIds.Add(ownerId.Handle.Value);
		}

		/// <summary>
		/// Builds a ranking score from three parts: 1 for a block reference, 1E+18 for a frame-like
		/// name or layer, and the extents area capped at 9E+17. Because the cap is below the bonus,
		/// any frame-like entity outranks every other one. For example, a plain block with area
		/// 5E+6 scores 5000001, while a matching block with area 10 scores 1E+18 + 11. An exception
		/// leaves the score built so far.
		/// </summary>
		private static double MeasureEntityArea(Transaction transaction, Entity entity, SizingOptions options)
		{
			if (entity == null)
			{
				return 0.0;
			}
			double score = ((entity is BlockReference) ? 1.0 : 0.0);
			try
			{
				string name = Resources.LazyStrings.GetString42();
				BlockReference blockReference;
				if ((blockReference = entity as BlockReference) != null)
				{
					name = global::BlockSizing.SheetSizeDetector.GetBlockName(transaction, blockReference) ?? Resources.LazyStrings.GetString42();
				}
				// The key combines block name and layer, so a frame can be recognised by either
				// one.
				string key = (name + Resources.LazyStrings.GetString78() + entity.Layer).ToUpperInvariant();
				if (IsLayoutText(key) || (name.Length > 0 && global::Analysis.ScaleResolver.AnyPatternMatches(name, options.StandardPaperNames)))
				{
					score += 1E+18;
				}
				Extents3d extents;
				if (global::Analysis.ScaleResolver.TryGetGeometricExtents(entity, out extents))
				{
					score += Math.Min(Math.Abs(extents.MaxPoint.X - extents.MinPoint.X) * Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y), 9E+17);
				}
			}
			catch
			{
			}
			return score;
		}

		/// <summary>
		/// Searches nested block definitions depth first with an explicit stack, starting from the
		/// reference's own definition. It returns true at the first nested reference whose name
		/// looks like a frame, or whose layer matches the extended paper names while its name
		/// matches a resource pattern. Any exception ends the search with false.
		/// </summary>
		private static bool ContainsExcludedBlock(Transaction transaction, BlockReference reference, SizingOptions options)
		{
			try
			{
				Stack<ObjectId> pending = new Stack<ObjectId>();
				HashSet<ObjectId> visited = new HashSet<ObjectId>();
				// Dynamic blocks are resolved to their dynamic definition, so every anonymous
				// variant is searched as that one record.
				ObjectId rootId = (reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord);
				if (!rootId.IsNull)
				{
					pending.Push(rootId);
				}
				int count = 0;
				while (pending.Count > 0 && count < 8192)
				{
					ObjectId recordId = pending.Pop();
					BlockTableRecord blockTableRecord = null;
					bool skip;
					// The visited check happens on pop. A shared definition can therefore be
					// pushed many times but is expanded only once, which also stops cycles.
					if (!recordId.IsNull && visited.Add(recordId))
					{
						blockTableRecord = transaction.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
						skip = blockTableRecord == null || blockTableRecord.IsLayout;
					}
					else
					{
						skip = true;
					}
					if (!skip)
					{
						foreach (ObjectId childId in blockTableRecord)
						{
							// The 8192 cap counts every child entry across the whole search, not
							// only block references, and bounds the work on very large or deep
							// definitions.
							if (++count > 8192)
							{
								break;
							}
							BlockReference blockReference = transaction.GetObject(childId, OpenMode.ForRead) as BlockReference;
							if (blockReference != null)
							{
								string text = global::BlockSizing.SheetSizeDetector.GetBlockName(transaction, blockReference) ?? string.Empty;
								if (IsLayoutText(text.ToUpperInvariant()) || global::Analysis.ScaleResolver.AnyPatternMatches(text, options.StandardPaperNames))
								{
									return true;
								}
								if (global::Analysis.ScaleResolver.AnyPatternMatches(blockReference.Layer ?? string.Empty, options.ExtendedPaperNames) && Regex.IsMatch(text, Resources.LazyStrings.RY(), RegexOptions.IgnoreCase))
								{
									return true;
								}
								ObjectId nestedId = (blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord);
								if (!nestedId.IsNull)
								{
									pending.Push(nestedId);
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Adds the entity as an occurrence, then recurses into block definitions while passing
		/// down the combined transform. Depth 0 is neither limit-checked nor counted. Each nested
		/// entity raises three counters: `state.GroupCount` (capped at 320000 across the whole
		/// state), `visited` (capped at 80000) and `total` (capped at `limit`). The last two are
		/// shared by reference across the recursion. Reaching any cap calls `NoteLimitIssues` and
		/// stops. An exception while expanding increments `state.Depth`.
		/// </summary>
		private static void CollectBlockEntities(Transaction transaction, Entity entity, ObjectId ownerId, ObjectId sourceId, string ownerName, Matrix3d transform, bool isWorld, int depth, int maxDepth, double minSize, List<BlockOccurrence> results, Action<int> progress, SizingOptions options, GroupingState state, ref int visited, ref int total, int limit)
		{
			AreaCalculator calculator = new AreaCalculator();
			calculator.Transaction = transaction;
			calculator.Settings = options;
			if (depth > 0 && !SheetRules.IsIndexInRange(new SheetRules.IndexRange
			{
				MinRow = state.GroupCount,
				MinColumn = visited,
				MinPage = total,
				MaxRow = 320000,
				MaxColumn = 80000,
				MaxPage = limit
			}))
			{
				NoteLimitIssues(state, ownerId, sourceId, ownerName, visited, total, limit);
				return;
			}
			if (depth > 0)
			{
				state.GroupCount++;
				visited++;
				total++;
			}
			results.Add(new BlockOccurrence
			{
				Entity = entity,
				Transform = transform,
				BlockId = ownerId,
				EntityId = sourceId,
				LayoutName = ownerName,
				Depth = depth,
				IsIdentityTransform = isWorld
			});
			// Reports progress every 2048 nested entities, because the mask is zero only on
			// multiples of 2048.
			if (depth > 0 && (state.GroupCount & 2047) == 0)
			{
				if (progress != null)
				{
					progress(state.GroupCount);
				}
			}
			if (depth >= maxDepth)
			{
				return;
			}
			BlockReference blockReference;
			if ((blockReference = entity as BlockReference) == null)
			{
				return;
			}
			try
			{
				// Here the static definition is tried first, and the dynamic one is used only when
				// it is null.
				ObjectId recordId = blockReference.BlockTableRecord;
				if (recordId.IsNull && blockReference.IsDynamicBlock)
				{
					recordId = blockReference.DynamicBlockTableRecord;
				}
				if (recordId.IsNull)
				{
					return;
				}
				BlockTableRecord blockTableRecord = calculator.Transaction.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
				if (blockTableRecord == null || blockTableRecord.IsLayout)
				{
					return;
				}
				Extents3d extents;
				bool hasExtents = global::Analysis.ScaleResolver.TryGetGeometricExtents(blockReference, out extents);
				// The reference's extents are moved into the parent's space unless `isWorld` marks
				// the transform as not needed; recursive calls always pass false.
				if (hasExtents && !isWorld)
				{
					extents.TransformBy(transform);
				}
				// The smaller side is what gets compared with `minSize`; extents of 420 by 297
				// give 297.
				double minSide = (hasExtents ? Math.Min(Math.Abs(extents.MaxPoint.X - extents.MinPoint.X), Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y)) : 0.0);
				bool expand = SheetRules.IsExtentValid(new SheetRules.ExtentCriteria
				{
					IsFixedExtent = blockTableRecord.IsFromExternalReference,
					HasExtent = hasExtents,
					Extent = minSide,
					Limit = minSize
				});
				// When the reference has no extents and `IsExtentValid` rejected it, the
				// definition is still expanded if it holds a large enough frame. The limit for
				// that subtree then drops to 30000; since `limit` is passed by value, only this
				// call and its descendants see the change.
				if (!expand && !hasExtents)
				{
					expand = HasLargeCachedExtents(calculator.Transaction, blockTableRecord, transform * blockReference.BlockTransform, minSize, calculator.Settings, state);
					if (expand)
					{
						limit = 30000;
					}
				}
				if (!expand)
				{
					return;
				}
				// The children receive the parent transform composed with this reference's block
				// transform.
				Matrix3d childTransform = transform * blockReference.BlockTransform;
				List<Entity> children = new List<Entity>();
				foreach (ObjectId childId in blockTableRecord)
				{
					Entity child = calculator.Transaction.GetObject(childId, OpenMode.ForRead) as Entity;
					if (child != null)
					{
						children.Add(child);
					}
				}
				// Children are visited largest-scoring first, so that when a limit cuts the walk
				// short, the biggest candidates are already collected.
				List<Entity> ordered = Enumerable.ToList<Entity>(Enumerable.OrderByDescending<Entity, double>(children, new Func<Entity, double>(calculator.ComputeArea)));
				for (int i = 0; i < ordered.Count; i++)
				{
					Entity child = ordered[i];
					CollectBlockEntities(calculator.Transaction, child, ownerId, sourceId, ownerName, childTransform, false, depth + 1, maxDepth, minSize, results, progress, calculator.Settings, state, ref visited, ref total, limit);
					// Limits are rechecked only between siblings; each recursive call checks its
					// own entry.
					if (i + 1 < ordered.Count)
					{
						SheetRules.IndexRange range = new SheetRules.IndexRange
						{
							MinRow = state.GroupCount,
							MinColumn = visited,
							MinPage = total,
							MaxRow = 320000,
							MaxColumn = 80000,
							MaxPage = limit
						};
						if (!SheetRules.IsIndexInRange(range))
						{
							NoteLimitIssues(state, ownerId, sourceId, ownerName, visited, total, limit);
							break;
						}
					}
				}
			}
			catch
			{
				state.Depth++;
			}
		}

		/// <summary>
		/// Caches, once per definition id, the local extents of nested frame-like references; the
		/// cache is stored before scanning, so even a partial or empty scan is reused later. The
		/// scan stops at 12000 children per definition or at 80000 children across all definitions
		/// via `state.Total`. Every cached box is then transformed by the given matrix. For
		/// example, a cached 420 by 297 box under a scale of 2 becomes 840 by 594, which passes a
		/// `minSize` of 500.
		/// </summary>
		private static bool HasLargeCachedExtents(Transaction transaction, BlockTableRecord record, Matrix3d transform, double minSize, SizingOptions options, GroupingState state)
		{
			List<Extents3d> cached;
			if (!state.ExtentsByEntity.TryGetValue(record.ObjectId, out cached))
			{
				cached = new List<Extents3d>();
				state.ExtentsByEntity.Add(record.ObjectId, cached);
				int scanned = 0;
				foreach (ObjectId childId in record)
				{
					if (++scanned > 12000 || state.Total >= 80000)
					{
						break;
					}
					state.Total++;
					try
					{
						BlockReference blockReference = transaction.GetObject(childId, OpenMode.ForRead) as BlockReference;
						if (blockReference != null)
						{
							string text = global::BlockSizing.SheetSizeDetector.GetBlockName(transaction, blockReference) ?? Resources.LazyStrings.GetString42();
							if (IsLayoutText(text.ToUpperInvariant()) || global::Analysis.ScaleResolver.AnyPatternMatches(text, options.StandardPaperNames))
							{
								Extents3d extents;
								if (global::Analysis.ScaleResolver.TryGetGeometricExtents(blockReference, out extents))
								{
									cached.Add(extents);
								}
							}
						}
					}
					catch
					{
					}
				}
			}
			// The extents are cached untransformed, so the same definition can be tested again
			// under a different transform.
			foreach (Extents3d item in cached)
			{
				Extents3d transformed = item;
				transformed.TransformBy(transform);
				double minSide = Math.Min(transformed.MaxPoint.X - transformed.MinPoint.X, transformed.MaxPoint.Y - transformed.MinPoint.Y);
				if (!double.IsNaN(minSide) && !double.IsInfinity(minSide) && !(minSide < minSize))
				{
					ReportLines.Add(Resources.LazyStrings.Xp());
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does nothing when no name patterns are configured. For each block reference it tests the
		/// definition name against the patterns in order, and only the first pattern that matches
		/// is used. Four named groups must all parse into numbers; if any one fails, the reference
		/// yields no snapshot.
		/// </summary>
		private static void MatchBlockNames(Transaction transaction, IList<BlockOccurrence> occurrences, SizingOptions options, double scale, List<EntitySnapshot> results)
		{
			if (options.IgnoredPrefixes == null || options.IgnoredPrefixes.Count == 0)
			{
				return;
			}
			List<Regex> patterns = Enumerable.ToList<Regex>(Enumerable.Select<string, Regex>(options.IgnoredPrefixes, new Func<string, Regex>(Selectors.Instance.BuildRegex)));
			foreach (BlockOccurrence occurrence in occurrences)
			{
				try
				{
					BlockReference blockReference = occurrence.Entity as BlockReference;
					if (blockReference != null)
					{
						ObjectId recordId = (blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord);
						if (!recordId.IsNull)
						{
							string name = ((BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead)).Name ?? Resources.LazyStrings.GetString42();
							foreach (Regex regex in patterns)
							{
								Match match = regex.Match(name);
								if (match.Success)
								{
									double minX;
									double minY;
									double maxX;
									double maxY;
									if (!TryReadGroupNumber(match, Resources.LazyStrings.rn(), out minX) || !TryReadGroupNumber(match, Resources.LazyStrings.rO(), out minY) || !TryReadGroupNumber(match, Resources.LazyStrings.rm(), out maxX))
									{
										break;
									}
									if (!TryReadGroupNumber(match, Resources.LazyStrings.rN(), out maxY))
									{
										break;
									}
									Extents3d extents;
									bool hasExtents = global::Analysis.ScaleResolver.TryGetGeometricExtents(blockReference, out extents);
									if (hasExtents && !occurrence.IsIdentityTransform)
									{
										extents.TransformBy(occurrence.Transform);
									}
									// `MinX`/`MinY` and `MaxX`/`MaxY` hold the two parsed number
									// pairs. `Width` holds the rotation in degrees, and `Depth`
									// and `Elevation` hold the absolute X and Y scale factors.
									// When no extents exist, `IsValid` is false and `Extents` is
									// left at its default.
									results.Add(new EntitySnapshot
									{
										MinX = minX,
										MinY = minY,
										MaxX = maxX,
										MaxY = maxY,
										Extents = extents,
										IsValid = hasExtents,
										OwnerId = occurrence.BlockId,
										ReferenceId = occurrence.EntityId,
										Label = occurrence.LayoutName,
										Origin = (occurrence.IsIdentityTransform ? blockReference.Position : blockReference.Position.TransformBy(occurrence.Transform)),
										Width = blockReference.Rotation * 180.0 / Math.PI,
										Depth = Math.Abs(blockReference.ScaleFactors.X),
										Elevation = Math.Abs(blockReference.ScaleFactors.Y)
									});
									break;
								}
							}
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// For each snapshot, searches the polylines recorded under the same owner `BlockId` for
		/// one whose measured sides fit the nominal size. The sides are compared long with long and
		/// short with short, so orientation does not matter. The closest fit by summed deviation
		/// replaces the extents in `PreviousExtents` and sets `WasModified`.
		/// </summary>
		private static void SnapToPolylines(List<EntitySnapshot> snapshots, IList<BlockOccurrence> occurrences, double scale, SizingOptions options)
		{
			double baseTolerance = options.AbsoluteTolerance * 3.0;
			for (int i = 0; i < snapshots.Count; i++)
			{
				EntitySnapshot snapshot = snapshots[i];
				double longSide = Math.Max(snapshot.MinX, snapshot.MinY);
				double shortSide = Math.Min(snapshot.MinX, snapshot.MinY);
				if (longSide <= 0.0)
				{
					continue;
				}
				// The tolerance is the larger of three times `AbsoluteTolerance` and 5% of the
				// long side. For example, with a long side of 841 and a tolerance setting of 1,
				// the result is 42.05. A polyline measuring 850 by 590 against a nominal 841 by
				// 594 is then accepted with a deviation of 13.
				double tolerance = Math.Max(baseTolerance, longSide * 0.05);
				double bestDeviation = double.MaxValue;
				Extents3d bestExtents = default(Extents3d);
				bool found = false;
				foreach (BlockOccurrence occurrence in occurrences)
				{
					if (occurrence.BlockId != snapshot.OwnerId)
					{
						continue;
					}
					Autodesk.AutoCAD.DatabaseServices.Polyline polyline = occurrence.Entity as Autodesk.AutoCAD.DatabaseServices.Polyline;
					if (polyline == null || !global::Analysis.ScaleResolver.TryGetVertices(polyline))
					{
						continue;
					}
					double first;
					double second;
					global::BlockSizing.SheetExtractor.MeasureCorners(polyline, occurrence.Transform, scale, out first, out second);
					double measuredLong = Math.Max(first, second);
					double measuredShort = Math.Min(first, second);
					if (Math.Abs(measuredLong - longSide) <= tolerance && Math.Abs(measuredShort - shortSide) <= tolerance)
					{
						Extents3d extents;
						if (!global::Analysis.ScaleResolver.TryGetGeometricExtents(polyline, out extents))
						{
							continue;
						}
						if (!occurrence.IsIdentityTransform)
						{
							extents.TransformBy(occurrence.Transform);
						}
						double deviation = Math.Abs(measuredLong - longSide) + Math.Abs(measuredShort - shortSide);
						if (deviation < bestDeviation)
						{
							bestDeviation = deviation;
							bestExtents = extents;
							found = true;
						}
					}
				}
				if (found)
				{
					snapshot.PreviousExtents = bestExtents;
					snapshot.WasModified = true;
					// The updated snapshot is written back into the list at its index.
					snapshots[i] = snapshot;
				}
			}
		}

		/// <summary>
		/// Builds one kind `A` sheet per snapshot in one of three ways. A snapped snapshot uses the
		/// polyline extents. One without extents gets a rectangle rebuilt from its origin, rotation
		/// and nominal size. One with extents gets them resized to the nominal aspect ratio. In
		/// every case `Rotation` and `ScaleFactor` hold the long and short sides from the second
		/// parsed pair, and `PaperSize` appends a rounded drawing-to-paper ratio.
		/// </summary>
		private static List<SheetInfo> BuildQuantityItems(List<EntitySnapshot> snapshots, double scale, SizingOptions options)
		{
			List<SheetInfo> list = new List<SheetInfo>();
			foreach (EntitySnapshot snapshot in snapshots)
			{
				if (snapshot.WasModified)
				{
					Extents3d bounds = snapshot.PreviousExtents;
					double width = bounds.MaxPoint.X - bounds.MinPoint.X;
					double height = bounds.MaxPoint.Y - bounds.MinPoint.Y;
					double paperLong = Math.Max(snapshot.MaxX, snapshot.MaxY);
					double paperShort = Math.Min(snapshot.MaxX, snapshot.MaxY);
					double longSide = Math.Max(width, height);
					// The ratio compares the scaled long side with the paper's long side; 8410
					// units at scale 1 against 841 gives 10.
					double ratio = ((paperLong > 0.0) ? Math.Round(longSide * scale / paperLong) : 0.0);
					list.Add(new SheetInfo
					{
						ViewportId = snapshot.OwnerId,
						SheetId = snapshot.ReferenceId,
						LayoutName = snapshot.Label,
						Layout = EntityKind.A,
						Extents = snapshot.PreviousExtents,
						Width = width * scale,
						Height = height * scale,
						Rotation = paperLong,
						ScaleFactor = paperShort,
						PaperSize = MatchStandardSize(paperLong, paperShort) + ((ratio > 0.0) ? string.Format(Resources.LazyStrings.OF(), ratio) : Resources.LazyStrings.GetString42()),
						Label = Resources.LazyStrings.XQ()
					});
				}
				else if (!snapshot.IsValid)
				{
					// Scale factors at or near zero count as 1, and `scale` is floored at 1E-09 to
					// avoid dividing by zero.
					double scaleX = ((snapshot.Depth > 1E-09) ? snapshot.Depth : 1.0);
					double scaleY = ((snapshot.Elevation > 1E-09) ? snapshot.Elevation : 1.0);
					double sizeX = snapshot.MinX / Math.Max(scale, 1E-09) * scaleX;
					double sizeY = snapshot.MinY / Math.Max(scale, 1E-09) * scaleY;
					if (sizeX <= 0.0 || sizeY <= 0.0)
					{
						continue;
					}
					// `Width` carries the rotation in degrees here, so it is converted back to
					// radians.
					double angle = snapshot.Width * 3.141592653589793 / 180.0;
					double cos = Math.Cos(angle);
					double sin = Math.Sin(angle);
					Point3d origin = snapshot.Origin;
					// The four corners are the origin, the end of the X side, the end of the Y
					// side and the opposite corner, and the result is their axis-aligned bounds.
					// For example, sizes 100 and 50 at 90° give corners (0,0), (0,100), (-50,0)
					// and (-50,100), which produce bounds from -50 to 0 in X and 0 to 100 in Y.
					Point3d[] corners = new Point3d[]
					{
						origin,
						new Point3d(origin.X + sizeX * cos, origin.Y + sizeX * sin, origin.Z),
						new Point3d(origin.X - sizeY * sin, origin.Y + sizeY * cos, origin.Z),
						new Point3d(origin.X + sizeX * cos - sizeY * sin, origin.Y + sizeX * sin + sizeY * cos, origin.Z)
					};
					double minX = Enumerable.Min<Point3d>(corners, new Func<Point3d, double>(Selectors.Instance.PointXForMin));
					double minY = Enumerable.Min<Point3d>(corners, new Func<Point3d, double>(Selectors.Instance.PointYForMin));
					double maxX = Enumerable.Max<Point3d>(corners, new Func<Point3d, double>(Selectors.Instance.PointXForMax));
					double maxY = Enumerable.Max<Point3d>(corners, new Func<Point3d, double>(Selectors.Instance.PointYForMax));
					Extents3d extents = new Extents3d(new Point3d(minX, minY, origin.Z), new Point3d(maxX, maxY, origin.Z));
					double paperLong = Math.Max(snapshot.MaxX, snapshot.MaxY);
					double paperShort = Math.Min(snapshot.MaxX, snapshot.MaxY);
					// Here the long side is already multiplied by `scale`, so the ratio below does
					// not scale it again.
					double longSide = Math.Max(maxX - minX, maxY - minY) * scale;
					double ratio = ((paperLong > 0.0) ? Math.Round(longSide / paperLong) : 0.0);
					list.Add(new SheetInfo
					{
						ViewportId = snapshot.OwnerId,
						SheetId = snapshot.ReferenceId,
						LayoutName = snapshot.Label,
						Layout = EntityKind.A,
						Extents = extents,
						Width = (maxX - minX) * scale,
						Height = (maxY - minY) * scale,
						Rotation = paperLong,
						ScaleFactor = paperShort,
						PaperSize = MatchStandardSize(paperLong, paperShort) + ((ratio > 0.0) ? string.Format(Resources.LazyStrings.OF(), ratio) : Resources.LazyStrings.GetString42()),
						Label = Resources.LazyStrings.Xq()
					});
				}
				else
				{
					Extents3d bounds = snapshot.Extents;
					double width = bounds.MaxPoint.X - bounds.MinPoint.X;
					double height = bounds.MaxPoint.Y - bounds.MinPoint.Y;
					bool isWide = width >= height;
					double longSide = Math.Max(width, height);
					double nominalLong = Math.Max(snapshot.MinX, snapshot.MinY);
					double nominalShort = Math.Min(snapshot.MinX, snapshot.MinY);
					double fittedLong = longSide;
					// The measured long side is kept and the short side is derived from the
					// nominal ratio. For example, extents of 1000 by 600 with a nominal 841 by 594
					// become about 1000 by 706.3, anchored at the minimum corner.
					double fittedShort = ((nominalLong > 0.0) ? (longSide * (nominalShort / nominalLong)) : Math.Min(width, height));
					double fittedWidth = (isWide ? fittedLong : fittedShort);
					double fittedHeight = (isWide ? fittedShort : fittedLong);
					Point3d minPoint = bounds.MinPoint;
					Extents3d extents = new Extents3d(minPoint, new Point3d(minPoint.X + fittedWidth, minPoint.Y + fittedHeight, minPoint.Z));
					double paperLong = Math.Max(snapshot.MaxX, snapshot.MaxY);
					double paperShort = Math.Min(snapshot.MaxX, snapshot.MaxY);
					double ratio = ((paperLong > 0.0) ? Math.Round(fittedLong * scale / paperLong) : 0.0);
					list.Add(new SheetInfo
					{
						ViewportId = snapshot.OwnerId,
						SheetId = snapshot.ReferenceId,
						LayoutName = snapshot.Label,
						Layout = EntityKind.A,
						Extents = extents,
						Width = fittedWidth * scale,
						Height = fittedHeight * scale,
						Rotation = paperLong,
						ScaleFactor = paperShort,
						PaperSize = MatchStandardSize(paperLong, paperShort) + ((ratio > 0.0) ? string.Format(Resources.LazyStrings.OF(), ratio) : Resources.LazyStrings.GetString42()),
						Label = Resources.LazyStrings.XQ()
					});
				}
			}
			return list;
		}
	}
}
