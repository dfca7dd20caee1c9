/*
 * Shows a modal picker that lists saved print tasks found under the task store directory, newest
 * first, and returns the path of the chosen task file, or null if the user cancels. A browse
 * button can return any task file chosen from disk instead of a listed one. The remaining nested
 * types are small holders the form uses for export items, render contexts, live print scopes and
 * font data. The render context and the live print scope are disposable wrappers that release what
 * they hold when disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.IO;
using System.Linq;
using System.Drawing.Printing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using AcPoint = Autodesk.AutoCAD.Geometry.Point3d;
using AcPageOrientation = System.Drawing.Printing.PageOrientation;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Both the open and browse handlers set selectedPath before setting DialogResult to OK,
        /// which closes the modal dialog. Any other way of closing it makes the method return null.
        /// </summary>
        private string ChooseWorkbenchTask()
        {
            using (var dialog = new Form
            {
                Text = "春晖出图 · 打开任务", Width = 860, Height = 540,
                StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96F, 96F), Font = AppTheme.Font(9F), BackColor = AppTheme.Background,
                MinimizeBox = false, ShowInTaskbar = false, Icon = Icon
            })
            {
                // The button handlers capture this local. Its value is only read when the dialog
                // ends with OK.
                string selectedPath = null;
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.Controls.Add(AppTheme.Label("最近保存的出图任务", 12f, true), 0, 0);

                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false, RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    ScrollBars = ScrollBars.Vertical, Margin = new Padding(0, 14, 0, 14)
                };
                AppTheme.StyleGrid(grid);
                grid.Columns.Add("name", "任务名称");
                grid.Columns.Add("sheets", "图纸");
                grid.Columns.Add("updated", "保存时间");
                grid.Columns["name"].FillWeight = 160f;
                grid.Columns["sheets"].FillWeight = 45f;
                grid.Columns["updated"].FillWeight = 90f;

                var loaded = new List<KeyValuePair<string, PrintTaskDocument>>();
                // Searches all subdirectories for files with exactly this name. If the directory
                // is missing, the list stays empty and the open button is disabled.
                if (Directory.Exists(PrintTaskStore.TasksDirectory))
                    foreach (var path in Directory.GetFiles(PrintTaskStore.TasksDirectory, "task.chprint.json", SearchOption.AllDirectories))
                    {
                        // A file that fails to load is logged by file name and skipped, so one
                        // broken task does not stop the rest from listing.
                        try
                        {
                            var task = PrintTaskStore.Load(path);
                            // Tasks with zero sources are left out of the list.
                            if (task.Sources.Count > 0) loaded.Add(new KeyValuePair<string, PrintTaskDocument>(path, task));
                        }
                        catch (System.Exception ex) { Log("历史任务无法读取：" + Path.GetFileName(path) + " / " + ex.Message); }
                    }
                // Sorts by UpdatedUtc descending and shows the time converted to local time, so
                // the most recently saved task is the first row.
                foreach (var item in loaded.OrderByDescending(x => x.Value.UpdatedUtc))
                {
                    int row = grid.Rows.Add(item.Value.Name, item.Value.Sheets.Count + " 张", item.Value.UpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    // The row Tag holds the task file path, which the open button reads back
                    // through CurrentRow.
                    grid.Rows[row].Tag = item.Key;
                    // The tooltip shows each source's display name on its own line.
                    grid.Rows[row].Cells[0].ToolTipText = string.Join("\n", item.Value.Sources.Select(s => s.DisplayName));
                }
                panel.Controls.Add(grid, 0, 1);

                var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
                // If no row is current, the click does nothing and the dialog stays open.
                var open = WorkbenchButton("打开所选任务", (s, e) => { if (grid.CurrentRow != null) { selectedPath = grid.CurrentRow.Tag as string; dialog.DialogResult = DialogResult.OK; } }, true, 138);
                open.Enabled = grid.Rows.Count > 0; footer.Controls.Add(open);
                footer.Controls.Add(WorkbenchButton("浏览任务文件", (s, e) =>
                {
                    using (var file = new OpenFileDialog { Filter = "春晖出图任务 (*.chprint.json)|*.chprint.json" })
                        if (file.ShowDialog(dialog) == DialogResult.OK) { selectedPath = file.FileName; dialog.DialogResult = DialogResult.OK; }
                }, false, 138));
                var cancel = WorkbenchButton("取消", null, false, 100) as Button;
                cancel.DialogResult = DialogResult.Cancel; footer.Controls.Add(cancel);
                // A double-click on the column header has RowIndex -1 and is ignored. A
                // double-click on a data row acts like the open button.
                grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) open.PerformClick(); };
                panel.Controls.Add(footer, 0, 2);
                // Enter triggers the open button and Escape triggers cancel.
                dialog.Controls.Add(panel); dialog.AcceptButton = open; dialog.CancelButton = cancel;
                var area = Screen.FromControl(this).WorkingArea;
                // Keeps the dialog 24 pixels smaller than the working area of the screen that
                // shows this form.
                dialog.MaximumSize = new Size(area.Width - 24, area.Height - 24);
                return dialog.ShowDialog(this) == DialogResult.OK ? selectedPath : null;
            }
        }

        private sealed class WorkbenchSettingRow
        {
            public Control Caption, Value;
            public bool IsNote;
        }

        private sealed class WorkbenchDwgExportItem
        {
            public string SheetId, OriginalName, TargetPath, StagedPath, Error;
            public int Order;
            /// <summary>
            /// Each new export item starts with the initial status text, and Error stays null until
            /// it is set.
            /// </summary>
            public string Status = "待导出";
        }

        private sealed class WorkbenchRenderContext : IDisposable
        {
            internal Database Database;
            internal Func<IDisposable> AcquireLock;
            internal Action Release;
            /// <summary>
            /// Release is cleared before it is invoked, so calling Dispose again does not run the
            /// callback a second time.
            /// </summary>
            public void Dispose() { var release = Release; Release = null; if (release != null) release(); }
        }

        private sealed class LivePrintScope : IDisposable
        {
            private readonly IDisposable documentLock;
            private readonly Autodesk.AutoCAD.DatabaseServices.Transaction transaction;
            /// <summary>
            /// Takes the document lock first, then starts a transaction. If StartTransaction
            /// throws, the lock is released before the exception is rethrown, so a failed
            /// construction does not leave the document locked.
            /// </summary>
            internal LivePrintScope(Document doc)
            {
                documentLock = doc.LockDocument();
                try { transaction = doc.Database.TransactionManager.StartTransaction(); }
                catch { documentLock.Dispose(); throw; }
            }
            public void Dispose()
            {
                // Aborting discards anything the transaction changed. The finally block releases
                // the document lock even if Abort or the transaction's Dispose throws.
                try { transaction.Abort(); transaction.Dispose(); }
                finally { documentLock.Dispose(); }
            }
        }

        private sealed class WorkbenchFontFile { internal string Key, Name, Path; }
        /// <summary>
        /// Id joins the family name with the two flags using bool's ToString. For example, family
        /// Arial with bold only gives "Arial|True|False".
        /// </summary>
        private sealed class WorkbenchFontFace { internal string Key, Family; internal bool Bold, Italic; internal string Id { get { return Family + "|" + Bold + "|" + Italic; } } }

        private sealed class WorkbenchFontCache
        {
            /// <summary>
            /// Every set here compares strings ignoring case, so names and paths that differ only
            /// in letter case count as one entry.
            /// </summary>
            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal string WatchSignature;
            internal readonly HashSet<string> KnownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> DrawingDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly List<WorkbenchFontFace> WatchFaces = new List<WorkbenchFontFace>();
            internal readonly List<WorkbenchFontFile> Files = new List<WorkbenchFontFile>();
            internal readonly List<WorkbenchFontFace> Faces = new List<WorkbenchFontFace>();
        }

        private sealed class WorkbenchFontWatch
        {
            internal string Signature;
            /// <summary>
            /// Both maps are kept sorted by key, and keys are compared ignoring case.
            /// </summary>
            internal readonly SortedDictionary<string,string> Files = new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            internal readonly SortedDictionary<string,string> Faces = new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
