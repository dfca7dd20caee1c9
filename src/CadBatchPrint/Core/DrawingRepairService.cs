/*
 * Diagnoses and repairs AutoCAD drawing databases. Each call that reaches the database works
 * inside one transaction: it walks the layer table, every entity through VisitEntities, or both.
 * Diagnose only reads and fills a report. The repair methods open matching objects for write and
 * return how many they changed. SuperExplode works through a breadth-first queue of block
 * references, appending each one's parts to the record that owns it and queueing nested references
 * one level deeper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core {
	/// <summary>
	/// Diagnostics and database repair operations for drawings.
	/// </summary>
	public static class DrawingRepairService {
		/// <summary>
		/// A null database yields an empty report with every count zero. Layer counts overlap, so a
		/// layer that is both off and frozen adds to both counts.
		/// </summary>
		public static DrawingPreflightReport Diagnose(Database db) {
			var report = new DrawingPreflightReport();
			if (db == null) return report;
			report.UsesColorDependentPlotStyles = db.PlotStyleMode;

			using (var tr = db.TransactionManager.StartTransaction()) {
				var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (ObjectId id in layers) {
					var layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
					if (layer == null) continue;
					if (layer.IsOff) report.OffLayerCount++;
					if (layer.IsFrozen) report.FrozenLayerCount++;
					if (!layer.IsPlottable) report.NonPlottableLayerCount++;
					if (IsTrueColor(layer.Color)) report.TrueColorLayerCount++;
				}

				DBDictionary plotStyles = null;
				// A true PlotStyleMode means color-dependent styles, so the named-style dictionary
				// is read only in named mode. If that read fails, plotStyles stays null and
				// MissingNamedPlotStyleCount stays zero.
				if (!db.PlotStyleMode) {
					try { plotStyles = tr.GetObject(db.PlotStyleNameDictionaryId, OpenMode.ForRead) as DBDictionary; }
					catch { }
				}

				VisitEntities(tr, db, entity => {
					if (IsTrueColor(entity.Color)) report.TrueColorEntityCount++;
					if (plotStyles != null) {
						var styleName = SafePlotStyleName(entity);
						// For example, an entity styled "Thick" adds one when the dictionary lacks
						// it; blank, ByLayer, ByBlock and Normal never count.
						if (!IsBuiltInPlotStyle(styleName) && !plotStyles.Contains(styleName))
							report.MissingNamedPlotStyleCount++;
					}
				});
				tr.Commit();
			}
			return report;
		}

		/// <summary>
		/// Turns on and thaws non-plottable drawing layers without changing their plot flag.
		/// This changes the source DWG.
		/// </summary>
		public static int RevealNonPlottableLayers(Database db) {
			return UpdateNonPlottableLayers(db, makePlottable: false);
		}

		/// <summary>Reveals and makes non-plottable drawing layers plottable.</summary>
		public static int EnableNonPlottableLayers(Database db) {
			return UpdateNonPlottableLayers(db, makePlottable: true);
		}

		/// <summary>
		/// Skips layers that depend on an external reference and layers that already plot. Each
		/// remaining layer counts once even if it was already on and thawed. With makePlottable
		/// false the layer becomes visible but still won't plot.
		/// </summary>
		private static int UpdateNonPlottableLayers(Database db, bool makePlottable) {
			var changed = 0;
			using (var tr = db.TransactionManager.StartTransaction()) {
				var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (ObjectId id in layers) {
					var layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
					if (layer == null || layer.IsDependent || layer.IsPlottable) continue;
					// The layer was opened for read, so it must be upgraded before any property is
					// set.
					layer.UpgradeOpen();
					if (layer.IsOff) layer.IsOff = false;
					if (layer.IsFrozen) layer.IsFrozen = false;
					if (makePlottable) layer.IsPlottable = true;
					changed++;
				}
				tr.Commit();
			}
			return changed;
		}

		/// <summary>
		/// Both layers and entities that use an RGB color are replaced with their nearest indexed
		/// color. The returned total is layers plus entities, so 2 layers and 5 entities return 7.
		/// </summary>
		public static int ConvertTrueColorsToIndexed(Database db) {
			var changed = 0;
			using (var tr = db.TransactionManager.StartTransaction()) {
				var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (ObjectId id in layers) {
					var layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
					if (layer == null || layer.IsDependent || !IsTrueColor(layer.Color)) continue;
					layer.UpgradeOpen();
					layer.Color = ToAci(layer.Color);
					changed++;
				}
				VisitEntities(tr, db, entity => {
					if (!IsTrueColor(entity.Color) || entity.IsErased) return;
					entity.UpgradeOpen();
					entity.Color = ToAci(entity.Color);
					changed++;
				});
				tr.Commit();
			}
			return changed;
		}

		/// <summary>
		/// Index 7 is set explicitly, so entities that were ByLayer or ByBlock are also overwritten
		/// and stop following their layer or block. Only colors that are already index 7 are
		/// skipped.
		/// </summary>
		public static int SetAllEntityAndLayerColorsToWhite(Database db) {
			var changed = 0;
			var white = Color.FromColorIndex(ColorMethod.ByAci, 7);
			using (var tr = db.TransactionManager.StartTransaction()) {
				var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (ObjectId id in layers) {
					var layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
					if (layer == null || layer.IsDependent) continue;
					// Already index 7, so no write and no count.
					if (layer.Color.ColorMethod == ColorMethod.ByAci && layer.Color.ColorIndex == 7) continue;
					layer.UpgradeOpen();
					layer.Color = white;
					changed++;
				}
				VisitEntities(tr, db, entity => {
					if (entity.IsErased) return;
					if (entity.Color.ColorMethod == ColorMethod.ByAci && entity.Color.ColorIndex == 7) return;
					entity.UpgradeOpen();
					entity.Color = white;
					changed++;
				});
				tr.Commit();
			}
			return changed;
		}

		/// <summary>
		/// Returns 0 in color-dependent mode and when the named-style dictionary can't be read as a
		/// dictionary. Any style name that is neither built in nor in the dictionary is replaced
		/// with "Normal".
		/// </summary>
		public static int CorrectMissingNamedPlotStyles(Database db) {
			if (db == null || db.PlotStyleMode) return 0;
			var changed = 0;
			using (var tr = db.TransactionManager.StartTransaction()) {
				var styles = tr.GetObject(db.PlotStyleNameDictionaryId, OpenMode.ForRead) as DBDictionary;
				if (styles == null) return 0;
				VisitEntities(tr, db, entity => {
					var style = SafePlotStyleName(entity);
					if (IsBuiltInPlotStyle(style) || styles.Contains(style)) return;
					entity.UpgradeOpen();
					entity.PlotStyleName = "Normal";
					changed++;
				});
				tr.Commit();
			}
			return changed;
		}

		/// <summary>Explodes selected block references and nested block references up to the given depth.</summary>
		public static int SuperExplode(Database db, IEnumerable<ObjectId> selectedBlockIds, int maxDepth = 12) {
			if (db == null || selectedBlockIds == null) return 0;
			var exploded = 0;
			using (var tr = db.TransactionManager.StartTransaction()) {
				// Null or invalid ids are dropped before the loop.
				var queue = new Queue<Tuple<ObjectId, int>>(selectedBlockIds
					.Where(id => !id.IsNull && id.IsValid)
					.Select(id => Tuple.Create(id, 0)));
				while (queue.Count > 0) {
					var current = queue.Dequeue();
					BlockReference br;
					// Erased objects are not opened, and an id that fails to open is skipped.
					try { br = tr.GetObject(current.Item1, OpenMode.ForWrite, false) as BlockReference; }
					catch { continue; }
					if (br == null || br.IsErased) continue;
					BlockTableRecord owner;
					// The owner must be open for write so that exploded parts can be appended to
					// it.
					try { owner = tr.GetObject(br.OwnerId, OpenMode.ForWrite) as BlockTableRecord; }
					catch { continue; }
					if (owner == null) continue;

					try {
						// The block is exploded first, so one that can't be leaves no attribute
						// text behind; the visible attribute texts are kept as normal drawing
						// entities before its parts are appended.
						var parts = new DBObjectCollection();
						br.Explode(parts);
						foreach (ObjectId attributeId in br.AttributeCollection) {
							var reference = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
							// Hidden attributes are dropped along with the block.
							if (reference == null || reference.Invisible) continue;
							var attributeText = new DBObjectCollection();
							try {
								reference.Explode(attributeText);
								AppendExploded(owner, tr, attributeText, queue, current.Item2, maxDepth);
							} catch {
								// If an attribute fails to explode or append, its pieces are
								// disposed and only that attribute is lost. The block itself still
								// explodes.
								foreach (DBObject item in attributeText) item.Dispose();
							}
						}

						AppendExploded(owner, tr, parts, queue, current.Item2, maxDepth);
						// The reference is erased only after its parts are in place, so a failure
						// above leaves it unchanged and uncounted.
						br.Erase();
						exploded++;
					} catch { }
				}
				tr.Commit();
			}
			return exploded;
		}

		/// <summary>
		/// Non-entities and attribute definitions are disposed instead of added. Attribute values
		/// already come through as text from the references.
		/// </summary>
		private static void AppendExploded(BlockTableRecord owner, Transaction tr, DBObjectCollection parts,
			Queue<Tuple<ObjectId, int>> queue, int depth, int maxDepth) {
			foreach (DBObject obj in parts) {
				var entity = obj as Entity;
				if (entity == null || entity is AttributeDefinition) {
					obj.Dispose();
					continue;
				}
				owner.AppendEntity(entity);
				// Registering the entity with the transaction makes it commit or roll back with
				// the other changes.
				tr.AddNewlyCreatedDBObject(entity, true);
				var nested = entity as BlockReference;
				// The ObjectId is only meaningful after AppendEntity, so queueing happens after
				// the append.
				if (nested != null && depth < maxDepth) queue.Enqueue(Tuple.Create(nested.ObjectId, depth + 1));
			}
		}

		/// <summary>
		/// Visits every block table record that is not from an xref or overlay, which covers layout
		/// spaces and block definitions. Each entity is open for read, so the visitor must upgrade
		/// it before writing. Any exception from opening or from the visitor skips only that
		/// entity.
		/// </summary>
		private static void VisitEntities(Transaction tr, Database db, Action<Entity> visitor) {
			var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
			foreach (ObjectId blockId in blocks) {
				var block = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
				if (block == null || block.IsFromExternalReference || block.IsFromOverlayReference) continue;
				foreach (ObjectId id in block) {
					try {
						var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
						if (entity != null) visitor(entity);
					} catch { }
				}
			}
		}

		private static bool IsTrueColor(Color color) {
			// ByColor marks an RGB color. Index, ByLayer and ByBlock colors don't match.
			return color != null && color.ColorMethod == ColorMethod.ByColor;
		}

		private static Color ToAci(Color color) {
			// LookUpAci returns the nearest index for the RGB triple.
			byte aci = EntityColor.LookUpAci(color.Red, color.Green, color.Blue);
			if (aci == 0) aci = 7; // Preserve a readable fallback instead of writing byblock.
			return Color.FromColorIndex(ColorMethod.ByAci, (short)aci);
		}

		/// <summary>
		/// A PlotStyleName that throws or is null becomes empty. Callers treat empty as built-in,
		/// so the entity is left untouched.
		/// </summary>
		private static string SafePlotStyleName(Entity entity) {
			try { return entity.PlotStyleName ?? string.Empty; }
			catch { return string.Empty; }
		}

		private static bool IsBuiltInPlotStyle(string name) {
			// Matching is case-insensitive, so "bylayer" and "ByLayer" are both built in.
			return string.IsNullOrWhiteSpace(name)
				|| name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
				|| name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
				|| name.Equals("Normal", StringComparison.OrdinalIgnoreCase);
		}
	}
}
