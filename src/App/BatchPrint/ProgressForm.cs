/*
 * Shows a progress dialog meant for long work that blocks the UI thread. ApplyProgress marshals
 * calls from other threads with BeginInvoke; on the UI thread it throttles, clamps and displays
 * the value, repaints, then pumps messages with DoEvents. ReportPercent wraps a plain count into
 * the same path. The user cannot close the form; it closes only through CloseNow.
 */
namespace App.BatchPrint
{
    internal sealed class ProgressForm : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.ProgressBar progressBar;
        private readonly System.Windows.Forms.Label stageLabel;
        private readonly System.Windows.Forms.Label detailLabel;
        private readonly System.Windows.Forms.Label elapsedLabel;
        /// <summary>
        /// Started when the form is constructed, so both the elapsed time and the throttle clock
        /// count from creation, not from Show.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        private readonly string displayName;
        private int shownPercent;
        /// <summary>
        /// Starting at -1000 ensures the first update is never throttled.
        /// </summary>
        private long lastUpdateMs = -1000L;
        /// <summary>
        /// Set only by CloseNow; OnFormClosing checks it.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Prevents a nested DoEvents when an update processed by DoEvents calls back into
        /// ApplyProgress.
        /// </summary>
        private bool isPumping;

        public ProgressForm(string fileName)
        {
            // Falls back to a resource name when no file name is given.
            displayName = string.IsNullOrWhiteSpace(fileName) ? Resources.LazyStrings.GetString93() : fileName;
            this.Text = Resources.LazyStrings.LookupString1315();
            this.Width = 560;
            this.Height = 205;
            this.MinimumSize = new System.Drawing.Size(480, 190);
            this.MaximumSize = new System.Drawing.Size(760, 230);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Without a control box the window has no close button; OnFormClosing also rejects
            // other user close attempts.
            ControlBox = false;
            ShowInTaskbar = false;
            BackColor = ControlFactory.PageBackColor;
            Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular);
            UseWaitCursor = true;

            System.Windows.Forms.TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new System.Windows.Forms.Padding(22, 18, 22, 16),
                BackColor = ControlFactory.CardBack,
            };
            // Four fixed rows for title, stage, bar and detail; the elapsed-time row takes the
            // remaining height.
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));

            System.Windows.Forms.Label titleLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1316(), 12f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.TextDark));
            titleLabel.Dock = System.Windows.Forms.DockStyle.Fill;

            stageLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LoadString531(), 9.5f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.PrimaryColor));
            stageLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            stageLabel.AutoEllipsis = true;

            progressBar = new System.Windows.Forms.ProgressBar()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = System.Windows.Forms.ProgressBarStyle.Continuous,
                Margin = new System.Windows.Forms.Padding(0, 6, 0, 6),
            };

            this.detailLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString67() + displayName, 8.5f, false, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            this.detailLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.detailLabel.AutoEllipsis = true;

            elapsedLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1317(), 8.5f, false, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            elapsedLabel.Dock = System.Windows.Forms.DockStyle.Fill;

            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(stageLabel, 0, 1);
            layout.Controls.Add(progressBar, 0, 2);
            layout.Controls.Add(this.detailLabel, 0, 3);
            layout.Controls.Add(elapsedLabel, 0, 4);
            Controls.Add(layout);
        }

        /// <summary>
        /// Updates are dropped when the form is disposed, disposing, or has no handle yet, so
        /// reports made before the form is shown are lost.
        /// </summary>
        public void ApplyProgress(global::Analysis.PageRecord progress)
        {
            if (!(progress != null && !IsDisposed && !Disposing) || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                // Posts the same call to the UI thread without waiting. Exceptions from a form
                // disposed in the meantime are ignored.
                try { BeginInvoke(new System.Action<global::Analysis.PageRecord>(ApplyProgress), progress); }
                catch (System.ObjectDisposedException) { }
                catch (System.InvalidOperationException) { }
            }
            else
            {
                long nowMs = stopwatch.ElapsedMilliseconds;
                // Index is used as the percentage and clamped to 0..100; for example 140 shows as
                // 100 and -3 as 0.
                int percent = System.Math.Max(0, System.Math.Min(100, progress.Index));
                // A new stage name bypasses the throttle so stage changes are always shown.
                bool stageChanged = !string.Equals(stageLabel.Text, progress.Name, System.StringComparison.Ordinal);

                //// Throttle updates to ~12.5/sec when the stage hasn't changed and we haven't hit 100%
                if (!stageChanged && percent < 100 && nowMs - lastUpdateMs < 80) return;
                // Example: after an update at 100 ms, a same-stage 40% report at 150 ms is
                // dropped, while one at 190 ms is applied.
                lastUpdateMs = nowMs;

                // Clamp progress so it never decreases.
                shownPercent = System.Math.Max(shownPercent, percent);
                progressBar.Value = shownPercent;
                stageLabel.Text = string.IsNullOrWhiteSpace(progress.Name) ? Resources.LazyStrings.LookupString1318() : progress.Name;
                // The detail line changes only when Length is positive; otherwise it keeps its
                // previous text.
                if (progress.Length > 0L)
                    detailLabel.Text = string.Format(Resources.LazyStrings.LookupString1319(), displayName, progress.Offset, progress.Length);
                // Elapsed time is rendered from total seconds by a resource format string.
                elapsedLabel.Text = string.Format(Resources.LazyStrings.LookupString1320(), stopwatch.Elapsed.TotalSeconds);

                // Repaint synchronously so updates are visible while blocking work runs on the UI thread.
                progressBar.Refresh();
                stageLabel.Refresh();
                detailLabel.Refresh();
                elapsedLabel.Refresh();

                // Pump messages so the form stays alive, guarding against re-entrancy.
                if (!isPumping)
                {
                    try
                    {
                        isPumping = true;
                        System.Windows.Forms.Application.DoEvents();
                    }
                    finally { isPumping = false; }
                }
            }
        }

        /// <summary>Thread-safe convenience overload for simple count updates.</summary>
        public void ReportPercent(int count, int total = 0)
        {
            // Index is fixed at 100, so these reports always skip the throttle and fill the bar.
            // Offset and Length both get the count, which also updates the detail line when count
            // is positive.
            global::Analysis.PageRecord progress = new global::Analysis.PageRecord() { Index = 100 };
            progress.Name = total > 0
                ? string.Format(Resources.LazyStrings.LookupString1322(), count, total)
                : string.Format(Resources.LazyStrings.LookupString1321(), count);
            progress.Offset = count;
            progress.Length = count;
            ApplyProgress(progress);
        }

        /// <summary>
        /// Setting allowClose first lets the following Close pass OnFormClosing.
        /// </summary>
        public void CloseNow()
        {
            allowClose = true;
            Close();
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled; closes for other reasons, such as
            // application exit, go ahead even without CloseNow.
            if (!allowClose && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
