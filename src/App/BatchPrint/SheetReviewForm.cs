/*
 * Shows one drawing's recognised sheets in a grid with a tick column, lists any recognition
 * warnings below it, and offers a print button plus, in batch mode, skip and stop buttons. Every
 * decision goes through a single TaskCompletionSource: Finish sets it and closes the window, and
 * FormClosed sets Stop, which only lands when nothing was set before. In batch mode Print just
 * records the decision and PendingItems supplies the ticked sheets; standalone, the form plots the
 * ticked sheets to PDF itself while holding the document lock. The open-folder tick writes
 * straight into the output options and reports each change to a callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// What the review of one drawing in a batch decided: print the ticked sheets, skip the
    /// drawing, or stop the batch.
    /// </summary>
    public enum ReviewDecision
    {
        /// <summary>
        /// Stop has the value zero, so it is also the default of this enum.
        /// </summary>
        Stop,
        Skip,
        Print
    }

    /// <summary>
    /// The review window for the sheets recognised in one drawing. The user ticks the sheets to
    /// output. On its own it prints them to PDF; inside a batch it hands the decision back through
    /// ResultTask and the ticked sheets through PendingItems.
    /// </summary>
    internal sealed class SheetReviewForm : Form
    {
        private readonly Document document;
        private readonly List<SheetInfo> sheets;
        private readonly Action<string> log;
        private readonly string plotStyle;
        private readonly string printer;
        private readonly bool batchMode;
        private readonly BatchOutputOptions outputOptions;
        private readonly Action<bool> openFolderChanged;
        /// <summary>
        /// Completed once; TrySetResult keeps whichever decision arrives first and ignores later
        /// ones.
        /// </summary>
        private readonly TaskCompletionSource<ReviewDecision> result = new TaskCompletionSource<ReviewDecision>();
        private readonly DataGridView grid;

        public SheetReviewForm(Document document, List<SheetInfo> sheets, Action<string> log, string plotStyle, string printer, bool batchMode, BatchOutputOptions outputOptions, List<string> messages, Action<bool> openFolderChanged)
        {
            this.document = document;
            // A null list gives an empty grid; a null log becomes a no-op so later calls need no
            // null check.
            this.sheets = sheets ?? new List<SheetInfo>();
            this.log = log ?? (message => { });
            this.plotStyle = plotStyle;
            this.printer = printer;
            this.batchMode = batchMode;
            // With null options a fresh default instance is used, so the open-folder tick then
            // changes only this private copy.
            this.outputOptions = outputOptions ?? new BatchOutputOptions();
            this.openFolderChanged = openFolderChanged;
            Text = Path.GetFileName(document?.Name ?? LazyStrings.GetString42());
            Width = 760;
            Height = 520;
            MinimumSize = new Size(480, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Font = ControlFactory.CreateFont(9f);
            BackColor = ControlFactory.PageBackColor;
            ShowInTaskbar = false;

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
            // The grid row takes all spare height; the warnings and button rows size to their
            // content.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            ControlFactory.StyleGrid(grid);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = LazyStrings.LoadString642(), FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LazyStrings.LoadString700(), ReadOnly = true, FillWeight = 25 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LazyStrings.LoadString729(), ReadOnly = true, FillWeight = 40 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LazyStrings.LoadString705(), ReadOnly = true, FillWeight = 23 });
            // Every recognised sheet starts ticked; the row keeps its sheet in Tag.
            foreach (SheetInfo sheet in this.sheets)
            {
                // Values follow column order: tick, status, status text, paper size.
                int row = grid.Rows.Add(true, sheet.Status, sheet.StatusText, sheet.PaperSize);
                grid.Rows[row].Tag = sheet;
            }
            root.Controls.Add(grid, 0, 0);
            // The warnings of the recognition, when there are any, are listed under the sheets.
            if (messages != null && messages.Count > 0)
            {
                ListBox warnings = new ListBox { Dock = DockStyle.Fill, Height = 80, IntegralHeight = false };
                // ListBox.Items.AddRange takes an object array, hence the cast.
                warnings.Items.AddRange(messages.Cast<object>().ToArray());
                root.Controls.Add(warnings, 0, 1);
            }
            // Right-to-left flow puts the first-added print button at the right edge, with skip,
            // stop and the open-folder tick following to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            Button print = ControlFactory.CreateButton(LazyStrings.LoadString665(), true, 120);
            print.Click += OnPrintClick;
            buttons.Controls.Add(print);
            if (batchMode)
            {
                Button skip = ControlFactory.CreateButton(LazyStrings.LoadString667(), false, 110);
                skip.Click += (sender, e) => Finish(ReviewDecision.Skip);
                Button stop = ControlFactory.CreateButton(LazyStrings.LoadString668(), false, 90);
                stop.Click += (sender, e) => Finish(ReviewDecision.Stop);
                buttons.Controls.Add(skip);
                buttons.Controls.Add(stop);
            }
            CheckBox openFolder = new CheckBox { Text = LazyStrings.GetString202(), AutoSize = true, Checked = this.outputOptions.OpenOutputFolderAfterPrint, Margin = new Padding(0, 8, 16, 0) };
            openFolder.CheckedChanged += (sender, e) =>
            {
                // Updating the options object means the plot in OnPrintClick reads the user's
                // latest choice.
                this.outputOptions.OpenOutputFolderAfterPrint = openFolder.Checked;
                this.openFolderChanged?.Invoke(openFolder.Checked);
            };
            buttons.Controls.Add(openFolder);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);
            // Closing the window without a choice stops the batch.
            FormClosed += (sender, e) => result.TrySetResult(ReviewDecision.Stop);
        }

        /// <summary>
        /// Completes with the decision once the user chooses, or with Stop when the window closes.
        /// </summary>
        public Task<ReviewDecision> ResultTask()
        {
            return result.Task;
        }

        /// <summary>
        /// The ticked sheets, in list order.
        /// </summary>
        public List<SheetInfo> PendingItems()
        {
            // Commits a tick still being edited; without it a checkbox the user just clicked could
            // report its old value.
            grid.EndEdit();
            // A cell whose value is null or not a bool counts as unticked; Tag gives back the
            // sheet stored when the row was added.
            return grid.Rows.Cast<DataGridViewRow>().Where(row => row.Cells[0].Value is bool ticked && ticked).Select(row => (SheetInfo)row.Tag).ToList();
        }

        private void Finish(ReviewDecision decision)
        {
            // Close raises FormClosed, which tries to set Stop; TrySetResult here wins first, so
            // that later Stop is ignored.
            result.TrySetResult(decision);
            Close();
        }

        private void OnPrintClick(object sender, EventArgs e)
        {
            // In a batch the caller does the printing, so only the decision is recorded.
            if (batchMode)
            {
                Finish(ReviewDecision.Print);
                return;
            }
            List<SheetInfo> selected = PendingItems();
            // With nothing ticked the click does nothing and the window stays open.
            if (selected.Count == 0) return;
            try
            {
                string pdfPath = outputOptions.ResolvePdfPath(document.Name);
                DrawingBatchPrinter plotter = new DrawingBatchPrinter(log, null, plotStyle, printer, outputOptions);
                string output;
                // The drawing's database is read under a document lock for the whole plot.
                using (document.LockDocument())
                {
                    output = plotter.PlotToPdf(document.Database, selected, document.Name, pdfPath);
                }
                // An empty result path means nothing is logged and no folder opens, yet the
                // decision still becomes Print.
                if (!string.IsNullOrEmpty(output))
                {
                    log(output);
                    if (outputOptions.OpenOutputFolderAfterPrint) ExplorerLauncher.OpenInExplorer(Path.GetDirectoryName(output), log);
                }
                Finish(ReviewDecision.Print);
            }
            catch (Exception ex)
            {
                // On failure no decision is set and the window stays open, so the user can change
                // the ticks and try again.
                log(ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
