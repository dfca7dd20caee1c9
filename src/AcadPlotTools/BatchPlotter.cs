/*
 * Drives AutoCAD's plot engine to print or write sheets from a database: model-space extents, a
 * model-space window at a fixed scale, a window or extents fitted to a matched paper size, a whole
 * layout, or consecutive pages of one multi-page document. Each public plot method swaps in the
 * target database as the working database and opens a transaction. It builds a validated PlotInfo,
 * starts the engine lazily through EnsureBegun, and runs the engine's document and page calls. The
 * engine, the progress dialog and the open-document state are shared across calls until
 * EndPlotting and Dispose close them. Every engine stage is timed and appended to a trace file,
 * and one-time diagnostics go to the caller's progress callback.
 */
using System;
using Analysis;
using App.BatchPrint;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using CadBatchPrint.Core;
using Resources;

namespace AcadPlotTools {
    /// <summary>
    /// Owns a publish engine: BeginPlot once, then per sheet BeginDocument/BeginPage/graphics/EndPage/EndDocument,
    /// and EndPlot + Destroy at the end, reporting milestones through the caller's progress callback.
    /// Implements IDisposable.
    /// </summary>
    internal sealed class BatchPlotter : IDisposable {
        private readonly string _plotStyleFile;        // CTB file name to use as the current style sheet
        private readonly Action<string> _progress;     // stage milestones (never null)
        private readonly string _plotterConfig;        // plotter configuration name
        private readonly BatchOutputOptions _outputOptions; // user-selectable output/page options

        private PlotEngine _engine;            // publish engine handle
        private bool _begun;                   // true between BeginPlot and EndPlot/Destroy
        private PlotProgressDialog _dialog;    // shared progress dialog; null in publish mode
        // Model-space corners of the current sheet window (null = use the window's extents).
        private Point3d[] _composite;
        private bool _documentOpen;            // a multi-page document is open
        /// <summary>
        /// Page count the open multi-page document was begun with; later PlotPages calls must pass
        /// the same count.
        /// </summary>
        private int _documentSheetCount;
        /// <summary>
        /// Last page number written into the open document, so the next PlotPages call must pass
        /// this value plus one.
        /// </summary>
        private int _lastPageNumber;
        /// <summary>
        /// Static, so these three flags are shared by every instance in the process; each covers a
        /// group of messages, and only the first message in a group is logged until a new plotter
        /// resets the flags.
        /// </summary>
        private static bool _paperSizeLogged;
        private static bool _styleSheetLogged;
        private static bool _originWarningLogged;

        /// <summary>
        /// Installs corners from BoundingBoxTools for the sheet as the window used by
        /// BuildPlotInfo, and returns a scope whose disposal restores the earlier corners. Nested
        /// scopes therefore unwind correctly when they are disposed in reverse order.
        /// </summary>
        internal IDisposable ApplyWindowScope(SheetInfo sheet, Extents2d window) {
            Point3d[] previous = _composite;
            _composite = BoundingBoxTools.GetMatchingCorners(sheet, window);
            return new ActionScope(() => _composite = previous);
        }

        private void StageStart(string name, Action body) {
            // Writes a start and an end trace line around the body with the elapsed milliseconds.
            // The finally block logs the end line even when the body throws, and the exception
            // still propagates to the caller.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            StageTrace(name + LazyStrings.Tx());
            try { body(); }
            finally { StageTrace(name + LazyStrings.TY() + sw.ElapsedMilliseconds + LazyStrings.GetString107()); }
        }

        private void StageTrace(string message) {
            // Each line holds a timestamp, the process id and the message, and is appended to a
            // file in a folder under LocalApplicationData that is created on demand. Every
            // exception is swallowed, so a trace failure never interrupts plotting.
            try {
                string folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    LazyStrings.GetString79());
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(folder, LazyStrings.Ty()),
                    DateTime.Now.ToString(LazyStrings.TZ()) + LazyStrings.Tz() +
                    System.Diagnostics.Process.GetCurrentProcess().Id + LazyStrings.GetString78() + message +
                    Environment.NewLine);
            }
            catch { }
        }

        public BatchPlotter(Action<string> progress, string plotStyleFile = null,
            string plotterConfig = null, BatchOutputOptions outputOptions = null) {
            // A null callback becomes a no-op, so _progress can be invoked without null checks
            // everywhere.
            _progress = progress ?? (_ => { });
            _plotStyleFile = plotStyleFile;
            // A null or empty configuration name falls back to a default name; publish mode is
            // later detected by a substring of this name.
            _plotterConfig = string.IsNullOrEmpty(plotterConfig) ? LazyStrings.LoadString483() : plotterConfig;
            _outputOptions = outputOptions ?? new BatchOutputOptions();
            // Fresh per plotter: each one-time message is logged once per run.
            _styleSheetLogged = false;
            _paperSizeLogged = false;
            _originWarningLogged = false;
        }

        public void PlotModelSpace(Database database, string fileName) {
            // The working database is switched so plot settings and validation resolve against the
            // target drawing. The finally block restores the previous database even if plotting
            // throws.
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    var layout = (Layout)tr.GetObject(modelSpace.LayoutId, OpenMode.ForRead);
                    // No window, no paper size and scale 0 yield an Extents plot scaled to fit,
                    // with the layout's own media kept.
                    PlotInfo info = BuildPlotInfo(layout, null, 0, 0, _progress, tr, null, 0, false);
                    // Settings are built before the engine starts, so a failure while preparing
                    // settings never begins a plot.
                    EnsureBegun();
                    PlotSheet(info, fileName, database.Filename, true);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotWindow(Database database, Extents2d window, double scale, string mediaName, string fileName,
            string styleSheet = null, ObjectId layoutId = default(ObjectId)) {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    // Settings start as a copy of the layout's and are overridden below, so the
                    // layout itself is only read. The plotter is set and RefreshLists run before
                    // the media name, because the media list depends on the selected device.
                    var settings = new PlotSettings(layout.ModelType);
                    settings.CopyFrom(layout);
                    PlotSettingsValidator validator = PlotSettingsValidator.Current;
                    validator.SetPlotConfigurationName(settings, _plotterConfig, null);
                    validator.RefreshLists(settings);
                    validator.SetCanonicalMediaName(settings, mediaName);
                    validator.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);
                    // Corners from ApplyWindowScope are not passed here, so only the four window
                    // corners are mapped to display coordinates.
                    validator.SetPlotWindowArea(settings, ToDisplayWindow(database, tr, layout, window, _progress, null));
                    validator.SetPlotType(settings, PlotType.Window);
                    validator.SetUseStandardScale(settings, false);
                    // Fixed scale of scale paper millimetres per drawing unit, placed at the paper
                    // origin without centering or rotation. This differs from BuildPlotInfo, which
                    // always centers.
                    validator.SetCustomPrintScale(settings, new CustomScale(scale, 1.0));
                    validator.SetPlotOrigin(settings, new Point2d(0, 0));
                    validator.SetPlotCentered(settings, false);
                    validator.SetPlotRotation(settings, Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000);
                    // Applied after the explicit zero rotation, so a forced orientation in the
                    // output options can still turn the sheet to 90 degrees.
                    ApplyOutputOptions(settings, validator);
                    string sheetStyle = string.IsNullOrEmpty(styleSheet) ? _plotStyleFile : styleSheet;
                    // A style sheet passed per call takes precedence over the constructor's. A
                    // failure to apply it is ignored silently here, whereas BuildPlotInfo logs it
                    // once.
                    if (!string.IsNullOrEmpty(sheetStyle)) {
                        try {
                            validator.SetCurrentStyleSheet(settings, sheetStyle);
                            settings.PlotPlotStyles = true;
                        }
                        catch { }
                    }
                    var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                    EnsureBegun();
                    PlotSheet(info, fileName, database.Filename, true);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotView(Database database, Extents2d? window, string fileName, double paperWidth = 0,
            double paperHeight = 0, string styleSheet = null, ObjectId layoutId = default(ObjectId), double scale = 0) {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    // fitToPaper true lets BuildPlotInfo rescale a positive scale to the matched
                    // paper.
                    PlotInfo info = BuildPlotInfo(layout, window, paperWidth, paperHeight, _progress, tr, styleSheet, scale, true);
                    EnsureBegun();
                    PlotSheet(info, fileName, database.Filename, true);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotPages(Database database, Extents2d? window, string fileName, int sheetCount, int pageNumber,
            bool finalizeDocument, double paperWidth = 0, double paperHeight = 0, string styleSheet = null,
            ObjectId layoutId = default(ObjectId), double scale = 0) {
            // Pages are 1-based and must lie within the sheet count; for example, sheetCount 3
            // accepts pageNumber 1 to 3.
            if (sheetCount <= 0 || pageNumber < 1 || pageNumber > sheetCount)
                throw new ArgumentOutOfRangeException(LazyStrings.tA());
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    // Settings are built for every page, so each page may carry its own window,
                    // paper size and scale.
                    PlotInfo info = BuildPlotInfo(layout, window, paperWidth, paperHeight, _progress, tr, styleSheet, scale, true);
                    EnsureBegun();
                    // The first call opens the shared document, sized to sheetCount and written to
                    // fileName. Later calls reuse it until a call with finalizeDocument closes it.
                    if (!_documentOpen) {
                        StageStart(LazyStrings.ta(), () => _engine.BeginDocument(info,
                            System.IO.Path.GetFileNameWithoutExtension(fileName), null, sheetCount, true, fileName));
                        _documentOpen = true;
                        _documentSheetCount = sheetCount;
                        _lastPageNumber = 0;
                    }
                    // Pages must arrive in order with a constant count: after page 2 of 3 only
                    // page 3 of 3 is accepted, and repeats or gaps throw.
                    if (_documentSheetCount != sheetCount || pageNumber != _lastPageNumber + 1)
                        throw new InvalidOperationException(LazyStrings.tB());
                    var pageInfo = new PlotPageInfo();
                    _dialog?.OnBeginSheet();
                    // finalizeDocument is passed as the last-page flag, so the engine knows this
                    // page ends the document before EndDocument runs below.
                    StageStart(LazyStrings.tb(), () => _engine.BeginPage(pageInfo, info, finalizeDocument, null));
                    StageStart(LazyStrings.tC(), () => _engine.BeginGenerateGraphics(null));
                    StageStart(LazyStrings.tc(), () => _engine.EndGenerateGraphics(null));
                    StageStart(LazyStrings.tD(), () => _engine.EndPage(null));
                    _dialog?.OnEndSheet();
                    // Recorded only after EndPage succeeds, so a failed page does not advance the
                    // expected number.
                    _lastPageNumber = pageNumber;
                    if (finalizeDocument) {
                        StageStart(LazyStrings.td(), () => _engine.EndDocument(null));
                        _documentOpen = false;
                    }
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotExtents(Database database, Extents2d window, double paperWidth = 0, double paperHeight = 0,
            string styleSheet = null, ObjectId layoutId = default(ObjectId), double scale = 0) {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    // fitToPaper false, so a positive scale is used exactly as given, with no
                    // rescaling to the matched paper.
                    PlotInfo info = BuildPlotInfo(layout, window, paperWidth, paperHeight, _progress, tr, styleSheet, scale, false);
                    EnsureBegun();
                    // With plotToFile false and no file name, output goes to the configured
                    // device. The document name then comes from the database file name or a
                    // default.
                    PlotSheet(info, null, database.Filename, false);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotLayout(Database database, ObjectId layoutId, string fileName, string styleSheet = null) {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    // Plots the layout as laid out, scaled to fit and centered; no window, paper
                    // matching or custom scale applies.
                    PlotInfo info = BuildLayoutPlotInfo(layout, _progress, styleSheet);
                    EnsureBegun();
                    PlotSheet(info, fileName, database.Filename, true);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        public void PlotLayoutDefault(Database database, ObjectId layoutId, string styleSheet = null) {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = database;
            try {
                using (Transaction tr = database.TransactionManager.StartTransaction()) {
                    Layout layout = GetLayout(database, tr, layoutId);
                    PlotInfo info = BuildLayoutPlotInfo(layout, _progress, styleSheet);
                    EnsureBegun();
                    PlotSheet(info, null, database.Filename, false);
                    tr.Commit();
                }
            }
            finally {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        private PlotInfo BuildPlotInfo(Layout layout, Extents2d? window, double paperWidth, double paperHeight,
            Action<string> log, Transaction tr, string styleSheet = null, double scale = 0, bool fitToPaper = false) {
            var settings = new PlotSettings(layout.ModelType);
            settings.CopyFrom(layout);
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            validator.SetPlotConfigurationName(settings, _plotterConfig, null);
            validator.RefreshLists(settings);
            bool paperMatched = false;
            // Paper matching runs only when both requested dimensions are positive. The closest
            // cached paper is tried first; with Auto page size, the device's preferred paper is
            // used as a fallback.
            if (paperWidth > 0 && paperHeight > 0) {
                try {
                    PaperSizeCache.LoadPaperSizes(layout.ModelType, _plotterConfig);
                    string media = PaperSizeCache.FindClosestPaper(paperWidth, paperHeight);
                    if (media == null && _outputOptions.PdfPageSize == PdfPageSizeMode.Auto) {
                        media = PaperSizeCache.FindPreferredPaper(layout.ModelType, _plotterConfig).Item1;
                        if (media != null && !_paperSizeLogged) {
                            _paperSizeLogged = true;
                            // Logged when the preferred paper replaces a missing close match.
                            // Because the same flag guards the no-match and error messages, only
                            // one of the three appears per run.
                            log(string.Format(LazyStrings.tE(), paperWidth, paperHeight) + LazyStrings.te());
                        }
                    }
                    if (media != null) {
                        validator.SetCanonicalMediaName(settings, media);
                        validator.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);
                        paperMatched = true;
                    }
                    else if (!_paperSizeLogged) {
                        _paperSizeLogged = true;
                        log(string.Format(LazyStrings.tF(), paperWidth, paperHeight));
                    }
                }
                catch (Exception ex) {
                    if (!_paperSizeLogged) {
                        _paperSizeLogged = true;
                        log(string.Format(LazyStrings.tf(), paperWidth, paperHeight, ex.Message));
                    }
                }
            }
            if (window.HasValue) {
                // Corners from an active ApplyWindowScope replace the window's own corners when
                // mapping into display coordinates.
                Extents2d area = ToDisplayWindow(layout.Database, tr, layout, window.Value, log, _composite);
                validator.SetPlotWindowArea(settings, area);
                validator.SetPlotType(settings, PlotType.Window);
            }
            else {
                validator.SetPlotType(settings, PlotType.Extents);
            }
            // Rotation is chosen only when both paper and window are known. For example, 297 x 210
            // paper is landscape; a window 100 wide and 300 tall is portrait, so 90 degrees is
            // chosen, while matching shapes give 0. Square shapes count as landscape. Failures
            // leave the copied rotation.
            if (paperMatched && window.HasValue) {
                try {
                    Point2d paper = settings.PlotPaperSize;
                    bool paperLandscape = paper.X >= paper.Y;
                    Extents2d extents = window.Value;
                    bool windowLandscape = extents.MaxPoint.X - extents.MinPoint.X >= extents.MaxPoint.Y - extents.MinPoint.Y;
                    validator.SetPlotRotation(settings,
                        paperLandscape == windowLandscape ? Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000 : Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees090);
                }
                catch { }
            }
            // Runs after the automatic rotation, so a forced orientation overrides it.
            ApplyOutputOptions(settings, validator);
            if (scale > 0) {
                // A positive scale is rescaled only for fit-to-paper callers, with Auto page size,
                // a matched paper and a known requested size. Otherwise it is used unchanged as a
                // custom scale.
                if (fitToPaper && paperMatched && _outputOptions.PdfPageSize == PdfPageSizeMode.Auto &&
                    paperWidth > 0 && paperHeight > 0) {
                    Point2d paper = settings.PlotPaperSize;
                    // The sheet is measured as it will be printed: 210 x 297 paper rotated 90
                    // degrees gives a sheet 297 wide and 210 high.
                    bool rotated = settings.PlotRotation == Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees090 ||
                                   settings.PlotRotation == Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees270;
                    double sheetWidth = rotated ? paper.Y : paper.X;
                    double sheetHeight = rotated ? paper.X : paper.Y;
                    // Orientation comes from the forced option when set; otherwise a missing
                    // window or a window at least as wide as tall counts as landscape. The
                    // requested dimensions are paired accordingly before being passed with the
                    // sheet size to ScaleCalculator.
                    bool landscape = _outputOptions.ForceOrientation
                        ? _outputOptions.LandscapeOrientation
                        : !window.HasValue || window.Value.MaxPoint.X - window.Value.MinPoint.X >=
                          window.Value.MaxPoint.Y - window.Value.MinPoint.Y;
                    double factor = ScaleCalculator.ComputeScaleFactor(landscape ? paperWidth : paperHeight,
                        landscape ? paperHeight : paperWidth, sheetWidth, sheetHeight);
                    scale *= factor;
                }
                validator.SetUseStandardScale(settings, false);
                validator.SetCustomPrintScale(settings, new CustomScale(scale, 1.0));
            }
            else {
                // Without a positive scale the plot is scaled to fit the paper.
                validator.SetUseStandardScale(settings, true);
                validator.SetStdScaleType(settings, StdScaleType.ScaleToFit);
            }
            validator.SetPlotCentered(settings, true);
            string sheetStyle = string.IsNullOrEmpty(styleSheet) ? _plotStyleFile : styleSheet;
            // A missing style sheet is logged once, and plotting continues with the layout's
            // copied style settings.
            if (string.IsNullOrEmpty(sheetStyle)) {
                if (!_styleSheetLogged) {
                    _styleSheetLogged = true;
                    log(LazyStrings.tG());
                }
            }
            else {
                try {
                    validator.SetCurrentStyleSheet(settings, sheetStyle);
                    settings.PlotPlotStyles = true;
                    if (!_styleSheetLogged) {
                        _styleSheetLogged = true;
                        string current = settings.CurrentStyleSheet;
                        // When applying the style sheet succeeds but no current sheet reads back,
                        // the requested name is logged with a separate message; otherwise the
                        // sheet in effect is logged.
                        if (string.IsNullOrEmpty(current)) log(LazyStrings.tg() + sheetStyle + LazyStrings.tH());
                        else log(LazyStrings.th() + current);
                    }
                }
                catch (Exception ex) {
                    if (!_styleSheetLogged) {
                        _styleSheetLogged = true;
                        log(LazyStrings.tI() + ex.Message);
                    }
                }
            }
            // The validator checks the overrides against the layout before the engine sees them,
            // with media matching enabled.
            var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
            var infoValidator = new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled };
            infoValidator.Validate(info);
            return info;
        }

        // Maps a model-space window into display coordinates of the current viewport.
        private static Extents2d ToDisplayWindow(Database database, Transaction tr, Layout layout, Extents2d window,
            Action<string> log, Point3d[] corners = null) {
            // Only model-space layouts are mapped; paper-space windows and missing inputs pass
            // through unchanged, as does a zero-length view direction below.
            if (database == null || tr == null || layout == null || !layout.ModelType) return window;
            try {
                var viewport = tr.GetObject(database.CurrentViewportTableRecordId, OpenMode.ForRead) as ViewportTableRecord;
                if (viewport == null || viewport.ViewDirection.Length < 1e-12) return window;
                // Builds display-to-world as plane-to-world for the view direction, then moves it
                // to the target and rotates by the negated twist about that direction. The inverse
                // maps world points into the view's display plane.
                Matrix3d toDisplay = Matrix3d.PlaneToWorld(viewport.ViewDirection);
                toDisplay = Matrix3d.Displacement(viewport.Target - Point3d.Origin) * toDisplay;
                toDisplay = Matrix3d.Rotation(-viewport.ViewTwist, viewport.ViewDirection, viewport.Target) * toDisplay;
                toDisplay = toDisplay.Inverse();
                // Corners are taken at Z = 0. All four are transformed because a twisted view can
                // turn the rectangle, so its axis-aligned bounds must be recomputed below.
                var points = new[] {
                    new Point3d(window.MinPoint.X, window.MinPoint.Y, 0).TransformBy(toDisplay),
                    new Point3d(window.MinPoint.X, window.MaxPoint.Y, 0).TransformBy(toDisplay),
                    new Point3d(window.MaxPoint.X, window.MinPoint.Y, 0).TransformBy(toDisplay),
                    new Point3d(window.MaxPoint.X, window.MaxPoint.Y, 0).TransformBy(toDisplay)
                };
                // Corner arrays of any length other than four are ignored, and the window's own
                // corners are kept.
                if (corners != null && corners.Length == 4) {
                    for (int i = 0; i < 4; i++) points[i] = corners[i].TransformBy(toDisplay);
                }
                double minX = points[0].X;
                double minY = points[0].Y;
                double maxX = points[0].X;
                double maxY = points[0].Y;
                // Axis-aligned bounds of the transformed points, so a rotated rectangle is
                // enclosed by its full extent.
                for (int i = 1; i < points.Length; i++) {
                    minX = Math.Min(minX, points[i].X);
                    minY = Math.Min(minY, points[i].Y);
                    maxX = Math.Max(maxX, points[i].X);
                    maxY = Math.Max(maxY, points[i].Y);
                }
                // The view target is logged once per run, on the first successful mapping.
                if (!_originWarningLogged) {
                    _originWarningLogged = true;
                    log?.Invoke(string.Format(LazyStrings.ti(), viewport.Target.X, viewport.Target.Y));
                }
                return new Extents2d(minX, minY, maxX, maxY);
            }
            catch (Exception ex) {
                if (!_originWarningLogged) {
                    _originWarningLogged = true;
                    log?.Invoke(LazyStrings.tJ() + ex.Message);
                }
                return window;
            }
        }

        private PlotInfo BuildLayoutPlotInfo(Layout layout, Action<string> log, string styleSheet = null) {
            var settings = new PlotSettings(layout.ModelType);
            settings.CopyFrom(layout);
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            validator.SetPlotConfigurationName(settings, _plotterConfig, null);
            validator.RefreshLists(settings);
            // Layout plot type uses the layout's own plot area; scale-to-fit, centering and output
            // options override the copied settings.
            validator.SetPlotType(settings, PlotType.Layout);
            validator.SetUseStandardScale(settings, true);
            validator.SetStdScaleType(settings, StdScaleType.ScaleToFit);
            validator.SetPlotCentered(settings, true);
            ApplyOutputOptions(settings, validator);
            string sheetStyle = string.IsNullOrEmpty(styleSheet) ? _plotStyleFile : styleSheet;
            // Style sheet errors are ignored silently here, and no missing-sheet message is
            // logged.
            if (!string.IsNullOrEmpty(sheetStyle)) {
                try {
                    validator.SetCurrentStyleSheet(settings, sheetStyle);
                    settings.PlotPlotStyles = true;
                }
                catch { }
            }
            var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
            var infoValidator = new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled };
            infoValidator.Validate(info);
            return info;
        }

        private void ApplyOutputOptions(PlotSettings settings, PlotSettingsValidator validator) {
            // Each setting is set in its own try block so one unsupported property does not stop
            // the others.
            try { settings.PrintLineweights = _outputOptions.PlotLineweights; }
            catch { }
            try { settings.PlotTransparency = _outputOptions.PlotTransparency; }
            catch { }
            // Rotation is changed only when orientation is forced. For example, 210 x 297 paper is
            // portrait, so a forced landscape selects 90 degrees and a forced portrait selects 0.
            if (!_outputOptions.ForceOrientation) return;
            try {
                Point2d paper = settings.PlotPaperSize;
                bool paperLandscape = paper.X >= paper.Y;
                bool landscape = _outputOptions.LandscapeOrientation;
                validator.SetPlotRotation(settings,
                    paperLandscape == landscape ? Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000 : Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees090);
            }
            catch { }
        }

        private static Layout GetLayout(Database database, Transaction tr, ObjectId layoutId) {
            // A given, valid layout id is used directly; a null or invalid id falls back to the
            // model-space layout. The cast throws if the id refers to an object that is not a
            // Layout.
            if (!layoutId.IsNull && layoutId.IsValid) return (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            return (Layout)tr.GetObject(modelSpace.LayoutId, OpenMode.ForRead);
        }

        private void EnsureBegun() {
            // The engine is started once and reused for every later sheet until EndPlotting.
            if (_begun) return;
            // Refuses to start while any other plot is in progress in the process, and reports the
            // current state in the exception message.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException(LazyStrings.tj() + PlotFactory.ProcessPlotState + LazyStrings.tK());
            _engine = PlotFactory.CreatePublishEngine();
            // Plotter configurations whose name contains this text run without a progress dialog,
            // and the engine then gets a null dialog.
            bool publishMode = _plotterConfig.IndexOf(LazyStrings.tk(), StringComparison.OrdinalIgnoreCase) >= 0;
            if (!publishMode) {
                // The dialog is set to a 0 to 100 range, begun and hidden, so sheet events can be
                // reported without showing it.
                _dialog = new PlotProgressDialog(false, 1, true);
                _dialog.LowerPlotProgressRange = 0;
                _dialog.UpperPlotProgressRange = 100;
                _dialog.PlotProgressPos = 0;
                _dialog.OnBeginPlot();
                _dialog.IsVisible = false;
            }
            else {
                _dialog = null;
                _progress(LazyStrings.tL());
            }
            StageStart(LazyStrings.tl(), () => _engine.BeginPlot(_dialog, null));
            // Set only after BeginPlot succeeds. If BeginPlot throws, _engine is assigned but
            // _begun stays false, so Dispose skips EndPlotting and only destroys the engine.
            _begun = true;
            _progress(string.Format(LazyStrings.tM(), _engine.IsBackgroundPackaging));
        }

        private void PlotSheet(PlotInfo info, string fileName, string documentName, bool plotToFile = true) {
            bool documentBegun = false;
            try {
                // The document name comes from the drawing file name, then from the output file
                // name without its extension, then from a default text.
                string name = string.IsNullOrWhiteSpace(documentName)
                    ? (string.IsNullOrWhiteSpace(fileName)
                        ? LazyStrings.OV()
                        : System.IO.Path.GetFileNameWithoutExtension(fileName))
                    : documentName;
                // Opens a one-page document. The output file name is passed only when plotting to
                // file.
                StageStart(LazyStrings.tm(), () => _engine.BeginDocument(info, name, null, 1, plotToFile,
                    plotToFile ? fileName : null));
                documentBegun = true;
                _dialog?.OnBeginSheet();
                var pageInfo = new PlotPageInfo();
                // The last-page flag is true because each call produces exactly one page.
                StageStart(LazyStrings.tN(), () => _engine.BeginPage(pageInfo, info, true, null));
                StageStart(LazyStrings.tn(), () => _engine.BeginGenerateGraphics(null));
                StageStart(LazyStrings.tO(), () => _engine.EndGenerateGraphics(null));
                StageStart(LazyStrings.to(), () => _engine.EndPage(null));
                _dialog?.OnEndSheet();
                StageStart(LazyStrings.tP(), () => _engine.EndDocument(null));
                // Cleared after EndDocument succeeds, so the catch block does not end the document
                // a second time.
                documentBegun = false;
            }
            catch {
                // Tries to close a half-written document so the engine is not left with it open.
                // Errors from that attempt are swallowed, and the original exception is rethrown
                // with its stack trace.
                if (documentBegun) {
                    try { _engine.EndDocument(null); }
                    catch { }
                }
                throw;
            }
        }

        // Ends the run: publish mode destroys the engine at once; otherwise EndPlot and close the dialog,
        // leaving Destroy to Dispose.
        public void EndPlotting() {
            // Returns at once when nothing was started, so repeated calls are harmless.
            if (_engine == null || !_begun) return;
            // Publish mode is detected with the same configuration-name test as EnsureBegun.
            if (_plotterConfig.IndexOf(LazyStrings.tk(), StringComparison.OrdinalIgnoreCase) >= 0) {
                try {
                    StageStart(LazyStrings.tp(), () => _engine.Destroy());
                    _progress(LazyStrings.tQ());
                }
                finally {
                    // Clearing the engine here leaves nothing for Dispose to destroy, even if
                    // Destroy threw.
                    _engine = null;
                    _begun = false;
                    _documentOpen = false;
                }
            } else {
                try {
                    // The engine is kept after EndPlot; Dispose destroys it later.
                    StageStart(LazyStrings.tq(), () => _engine.EndPlot(null));
                    _progress(LazyStrings.tR());
                }
                finally {
                    // The run counts as ended even if EndPlot throws, and the dialog is still
                    // moved to 100 and closed.
                    _begun = false;
                    if (_dialog != null) {
                        _dialog.PlotProgressPos = 100;
                        StageStart(LazyStrings.tr(), () => _dialog.OnEndPlot());
                    }
                }
            }
        }

        public void Dispose() {
            // A plotter that never started an engine has nothing to release.
            if (_engine == null) return;
            try {
                if (_begun) EndPlotting();
            }
            catch (Exception ex) {
                _progress(LazyStrings.tS() + ex.Message);
            }
            finally {
                // Destroy is attempted whenever an engine remains. The inner finally block clears
                // the fields and disposes the dialog even if Destroy throws, and that exception
                // then leaves Dispose.
                try { if (_engine != null) StageStart(LazyStrings.ts(), () => _engine.Destroy()); }
                finally { _engine = null; _begun = false; if (_dialog != null) { _dialog.Dispose(); _dialog = null; } }
            }
        }

        /// <summary>
        /// Runs its action at most once: the first Dispose clears the field before invoking, so
        /// later Dispose calls do nothing.
        /// </summary>
        private sealed class ActionScope : IDisposable {
            private Action _action;

            internal ActionScope(Action action) {
                _action = action;
            }

            public void Dispose() {
                Action action = _action;
                _action = null;
                action?.Invoke();
            }
        }
    }
}
