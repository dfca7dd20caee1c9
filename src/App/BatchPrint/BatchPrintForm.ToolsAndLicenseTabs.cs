/*
 * Builds two tabs of the batch print form and handles their buttons. BuildActionsTab lays out a
 * preparation card and a utilities grid whose buttons report on the active drawing, let the user
 * pick objects for a bulk operation, and queue a command to AutoCAD. BuildStatusTab lays out the
 * licence status, the activation inputs and the support actions. The drawing handlers share one
 * pattern: check ValidateAccess, require an active document, lock it while its database is used,
 * then log the outcome and show it. All of them except the report ask for Yes/No confirmation
 * first. RefreshStatus and SetControlsEnabled read the licence and update the controls that
 * BuildStatusTab stores in fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Resources;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Lays out the actions tab: an 8-pixel spacer row sits above a two-column grid, with the
        /// preparation card in the left cell and the utilities card in the right.
        /// </summary>
        private void BuildActionsTab(TabPage page)
        {
            var root = new TableLayoutPanel() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // An empty panel fills the fixed first row so that the cards start below an 8-pixel
            // gap; row 1 then takes all the remaining height.
            root.Controls.Add(new Panel() { Dock = DockStyle.Fill }, 0, 0);
            var grid = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Panel prepCard = ControlFactory.CreateCardPanel(LazyStrings.GetString37(), LazyStrings.GetString222());
            // A top-down flow without wrapping keeps the five buttons and the help label in a
            // single column, whatever the card's height.
            var prepContent = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2, 12, 0, 0) };
            Button b1 = ControlFactory.CreateButton(LazyStrings.GetString223(), true, 200); b1.Click += OnReportClick;
            Button b2 = ControlFactory.CreateButton(LazyStrings.GetString224(), false, 200); b2.Click += OnSelectEntitiesClick;
            Button b3 = ControlFactory.CreateButton(LazyStrings.GetString225(), false, 200); b3.Click += RunSelectedCommand;
            Button b4 = ControlFactory.CreateButton(LazyStrings.GetString226(), false, 200); b4.Click += OnSelectSheetsClick;
            Button b5 = ControlFactory.CreateButton(LazyStrings.GetString227(), false, 200); b5.Click += OnAddFilesClick;
            // AddRange keeps this order, so the buttons run top to bottom from b1 to b5, and the
            // help label added next sits below them.
            prepContent.Controls.AddRange(new Control[] { b1, b2, b3, b4, b5 });
            // A maximum width of 410 with height 0 makes the auto-sized label wrap at 410 pixels
            // while its height grows freely; the larger top margin separates it from the last
            // button.
            Label help = ControlFactory.CreateLabel(LazyStrings.GetString228(), 8.5f, false, ControlFactory.MutedText); help.MaximumSize = new Size(410, 0); help.Margin = new Padding(2, 14, 0, 0);
            prepContent.Controls.Add(help);
            prepCard.Controls.Add(prepContent);
            // WinForms docks children in reverse z-order, so bringing the Fill content to the
            // front docks it last and lets it take only the space left by any other docked
            // children of the card.
            prepContent.BringToFront();

            Panel utilCard = ControlFactory.CreateCardPanel(LazyStrings.GetString229(), LazyStrings.GetString230());
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(2, 12, 2, 2) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Four fixed rows of 54 pixels hold seven buttons and one label in a grid of 2 columns
            // by 4 rows.
            for (int i = 0; i < 4; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            // AddGridButton takes the column before the row, so OnCountTextClicked at (1, 1) lands
            // in the right cell of the second row, beside OnCountLayersClicked.
            AddGridButton(table, LazyStrings.GetString231(), 0, 0, OnCountLayoutsClicked);
            AddGridButton(table, LazyStrings.GetString232(), 1, 0, OnCountBlocksClicked);
            AddGridButton(table, LazyStrings.GetString233(), 0, 1, OnCountLayersClicked);
            AddGridButton(table, LazyStrings.GetString234(), 1, 1, OnCountTextClicked);
            AddGridButton(table, LazyStrings.GetString235(), 0, 2, OnCountDimensionsClicked);
            AddGridButton(table, LazyStrings.GetString236(), 1, 2, OnRestartClick);
            AddGridButton(table, LazyStrings.GetString237(), 0, 3, OnSelectObjectsClick);
            // The last cell, column 1 of row 3, holds a help label instead of an eighth button; it
            // fills the cell and is centred vertically to line up with the button on its left.
            Label restartHelp = ControlFactory.CreateLabel(LazyStrings.GetString238(), 8.2f, false, ControlFactory.MutedText); restartHelp.Dock = DockStyle.Fill; restartHelp.TextAlign = ContentAlignment.MiddleLeft;
            table.Controls.Add(restartHelp, 1, 3);
            utilCard.Controls.Add(table);
            // Same z-order step as for the preparation card, so the table fills what is left of
            // the utilities card.
            table.BringToFront();
            grid.Controls.Add(prepCard, 0, 0); grid.Controls.Add(utilCard, 1, 0);
            root.Controls.Add(grid, 0, 1);
            page.Controls.Add(root);
        }

        /// <summary>
        /// Docking to Fill stretches the button over its table cell, so the cell size and the
        /// 4/5-pixel margins decide its real size rather than the width of 185 passed in.
        /// </summary>
        private static void AddGridButton(TableLayoutPanel panel, string text, int col, int row, EventHandler handler)
        {
            Button btn = ControlFactory.CreateButton(text, false, 185);
            btn.Dock = DockStyle.Fill;
            btn.Margin = new Padding(4, 5, 4, 5);
            btn.Click += handler;
            panel.Controls.Add(btn, col, row);
        }

        /// <summary>
        /// Only reads the drawing, so there is no confirmation step; nothing happens when access is
        /// refused or no document is active.
        /// </summary>
        private void OnReportClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString239())) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(LazyStrings.GetString240()); return; }
            try
            {
                PrintInfo result;
                DrawingSummary diagnostics;
                // Both reports are gathered under a single document lock, because the handler runs
                // from a form event rather than from a command, where AutoCAD expects the document
                // to be locked before its database is read.
                using (doc.LockDocument())
                {
                    result = LayerCleaner.GetLayerSummary(doc.Database);
                    diagnostics = TextStyleFixer.ReportTextStyles(doc.Database);
                }
                // The message is composed after leaving the lock, so the document stays locked
                // only while the two reports are collected.
                string details = result.Describe() + Environment.NewLine + Environment.NewLine
                    + diagnostics.BuildSummary(12) + Environment.NewLine
                    + LazyStrings.GetString241();
                // The log line holds the mode name plus a formatted pair: result.Left and the
                // number of entries in the text-style diagnostics.
                LogMessage(LazyStrings.GetString242() + result.ModeName + string.Format(LazyStrings.GetString243(), result.Left, diagnostics.Entries.Count));
                MessageBox.Show(details, LazyStrings.GetString239(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // An exception from either report or from building the text is logged and shown
                // with the same prefix, and the form stays open.
                LogMessage(LazyStrings.GetString244() + ex.Message);
                MessageBox.Show(LazyStrings.GetString244() + ex.Message, LazyStrings.GetString239(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared wrapper for changes to the drawing. The caller supplies a title for the prompts
        /// and the log, a description for the confirmation, and an action that edits the database
        /// and returns how many objects it affected. Nothing runs unless access passes, a document
        /// is active and the user answers Yes.
        /// </summary>
        private void RunDatabaseOperation(string title, string description, Func<Database, int> action)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), title)) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(LazyStrings.GetString245()); return; }
            if (!(MessageBox.Show(description + LazyStrings.GetString246(), title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)) return;
            try
            {
                int affected;
                // The lock covers only the action; Regen runs after the lock is released so that
                // the editor redraws with the changed data.
                using (doc.LockDocument()) { affected = action(doc.Database); }
                doc.Editor.Regen();
                // The log and the dialog both receive the title as placeholder 0 and the affected
                // count as placeholder 1, for example "Purge" and 3.
                LogMessage(string.Format(LazyStrings.GetString247(), title, affected));
                MessageBox.Show(string.Format(LazyStrings.GetString248(), title, affected), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A failure is reported as the title, a fixed separator and the exception message;
                // if the action throws, Regen does not run.
                LogMessage(title + LazyStrings.GetString249() + ex.Message);
                MessageBox.Show(title + LazyStrings.GetString249() + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After confirmation, queues a command string to AutoCAD instead of changing the database
        /// itself, so no lock is taken here.
        /// </summary>
        private void OnRestartClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString236())) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(LazyStrings.GetString250()); return; }
            // PlotStyleMode chooses the pair of strings that names and describes the object in the
            // prompt: true selects 252 and 254, false selects 251 and 253.
            bool colorBook = doc.Database.PlotStyleMode;
            string objectName = colorBook ? LazyStrings.GetString252() : LazyStrings.GetString251();
            string objectDescription = colorBook ? LazyStrings.GetString254() : LazyStrings.GetString253();
            if (!(MessageBox.Show(LazyStrings.GetString255() + objectName + LazyStrings.GetString256() + objectDescription + LazyStrings.GetString257(), objectName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)) return;
            // The form is hidden before the command is queued, and this handler does not show it
            // again.
            Hide();
            LogMessage(LazyStrings.GetString258() + objectName + LazyStrings.GetString259());
            // SendStringToExecute queues the text to run once AutoCAD is idle; the flags activate
            // the document, do not wrap up an inactive one and do not echo. The work therefore
            // finishes after this method returns, and its outcome is not checked here.
            doc.SendStringToExecute(LazyStrings.GetString260(), true, false, false);
        }

        /// <summary>
        /// Lets the user pick objects in the drawing and, once the user confirms the count, passes
        /// their ids to LayerCleaner.ExplodeBlockReferences.
        /// </summary>
        private void OnSelectObjectsClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString237())) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(LazyStrings.GetString261()); return; }

            ObjectId[] selection = null;
            try
            {
                // The form is hidden so the drawing can be reached for picking. The same document
                // is set as active so that the prompt goes to the document whose database is
                // changed afterwards.
                Hide();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
                var options = new PromptSelectionOptions { MessageForAdding = LazyStrings.GetString262() };
                // The filter limits picking by entity type (DXF start code) to the value returned
                // by GetString263.
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, LazyStrings.GetString263()) });
                PromptSelectionResult result = doc.Editor.GetSelection(options, filter);
                // Cancel, an error or an empty result leaves selection null, and the handler then
                // ends quietly once the form is restored.
                if (result.Status == PromptStatus.OK && result.Value != null) selection = result.Value.GetObjectIds();
            }
            finally { Show(); BringToFront(); Activate(); }

            // By this point the finally block has shown, raised and activated the form again,
            // whether picking succeeded, was cancelled or threw.
            if (selection == null || selection.Length == 0) return;
            // The confirmation shows how many objects were picked; with 5 objects, placeholder 0
            // becomes 5.
            if (!(MessageBox.Show(string.Format(LazyStrings.GetString264(), selection.Length), LazyStrings.GetString237(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)) return;
            try
            {
                int affected;
                // The picked ids are passed together with the fixed argument 12. The log and
                // dialog report the count returned here, which can differ from the number of
                // objects picked.
                using (doc.LockDocument()) { affected = LayerCleaner.ExplodeBlockReferences(doc.Database, selection, 12); }
                doc.Editor.Regen();
                LogMessage(string.Format(LazyStrings.GetString265(), affected));
                MessageBox.Show(string.Format(LazyStrings.GetString266(), affected), LazyStrings.GetString237(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.GetString267() + ex.Message);
                MessageBox.Show(LazyStrings.GetString267() + ex.Message, LazyStrings.GetString237(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lays out the status tab as a 2 by 2 grid. The status panel sits top left (58% wide, 64%
        /// high), the activation panel top right, and the actions panel spans the whole bottom row.
        /// The controls created here are kept in form fields that RefreshStatus and
        /// SetControlsEnabled update later.
        /// </summary>
        private void BuildStatusTab(TabPage page)
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(14) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 36));

            Panel status = CreateGroupPanel(LazyStrings.GetString268());
            status.Margin = new Padding(6);
            var statusContent = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 8, 8, 0) };
            // These texts are placeholders until RefreshStatus replaces them; FieldLabel2 and
            // DetailsLabel start with the same string.
            FieldLabel1 = ControlFactory.CreateLabel(LazyStrings.GetString269(), 16, true, ControlFactory.PrimaryColor);
            FieldLabel2 = ControlFactory.CreateLabel(LazyStrings.GetString42(), 10, true, ControlFactory.TextDark);
            FieldLabel2.Margin = new Padding(0, 18, 0, 0);
            DetailsLabel = ControlFactory.CreateLabel(LazyStrings.GetString42(), 9, false, ControlFactory.MutedText);
            // A width of 500 with unlimited height makes long details wrap onto several lines.
            DetailsLabel.MaximumSize = new Size(500, 0);
            DetailsLabel.Margin = new Padding(0, 10, 0, 0);
            statusContent.Controls.AddRange(new Control[] { FieldLabel1, FieldLabel2, DetailsLabel });
            status.Controls.Add(statusContent);
            statusContent.BringToFront();

            Panel activation = CreateGroupPanel(LazyStrings.GetString270());
            activation.Margin = new Padding(6);
            // The seven rows hold a label, ExcludeBox, a label, PasswordBox, AddButton, a note and
            // CloseButton; the final percentage row gives the last control all the leftover
            // height.
            var activationContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(8) };
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            activationContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            activationContent.Controls.Add(ControlFactory.CreateLabel(LazyStrings.GetString271(), 9, false, ControlFactory.MutedText), 0, 0);
            ExcludeBox = new TextBox() { Dock = DockStyle.Fill, Font = ControlFactory.CreateFont(10, FontStyle.Regular), Margin = new Padding(0, 0, 0, 5) };
            activationContent.Controls.Add(ExcludeBox, 0, 1);
            activationContent.Controls.Add(ControlFactory.CreateLabel(LazyStrings.GetString272(), 9, false, ControlFactory.MutedText), 0, 2);
            // UseSystemPasswordChar hides the typed characters behind the system password glyph.
            PasswordBox = new TextBox() { Dock = DockStyle.Fill, Font = ControlFactory.CreateFont(10, FontStyle.Regular), UseSystemPasswordChar = true, Margin = new Padding(0, 0, 0, 5) };
            activationContent.Controls.Add(PasswordBox, 0, 3);
            AddButton = ControlFactory.CreateButton(LazyStrings.GetString273(), true, 180);
            AddButton.Dock = DockStyle.Fill;
            AddButton.Margin = new Padding(0, 3, 0, 3);
            // AddButton starts the activation flow through OnLoginClick.
            AddButton.Click += OnLoginClick;
            activationContent.Controls.Add(AddButton, 0, 4);
            activationContent.Controls.Add(ControlFactory.CreateLabel(LazyStrings.GetString274(), 8, false, ControlFactory.MutedText), 0, 5);
            CloseButton = ControlFactory.CreateButton(LazyStrings.GetString275(), false, 180);
            CloseButton.Dock = DockStyle.Fill;
            CloseButton.Height = 32;
            // CloseButton triggers a licence refresh; RefreshStatus enables it only while the
            // licence is not valid.
            CloseButton.Click += OnRefreshLicenseClick;
            activationContent.Controls.Add(CloseButton, 0, 6);
            activation.Controls.Add(activationContent);
            activationContent.BringToFront();

            Panel actions = CreateGroupPanel(LazyStrings.GetString276());
            actions.Margin = new Padding(6);
            // A left-to-right flow with wrapping moves the buttons, the wide identity box and the
            // bind label onto new lines when the panel is narrower than their total width.
            var actionFlow = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8, 12, 8, 8), WrapContents = true };
            RemoveButton = ControlFactory.CreateButton(LazyStrings.GetString277(), true, 130); RemoveButton.Height = 34; RemoveButton.Click += OnSaveClick;
            MoveUpButton = ControlFactory.CreateButton(LazyStrings.GetString278(), false, 130); MoveUpButton.Height = 34; MoveUpButton.Click += OnValidateLicenseClick;
            // These five buttons are wired to handlers on the shared CachedDelegates instance
            // rather than to methods of the form.
            Button diagnosticsButton = ControlFactory.CreateButton(LazyStrings.GetString279(), false, 130); diagnosticsButton.Height = 34; diagnosticsButton.Click += CachedDelegates.Instance.OnCopyDiagnostics;
            Button helpButton = ControlFactory.CreateButton(LazyStrings.GetString280(), false, 130); helpButton.Height = 34; helpButton.Click += CachedDelegates.Instance.OnOpenHelp;
            Button logButton = ControlFactory.CreateButton(LazyStrings.GetString281(), true, 160); logButton.Height = 34; logButton.Click += CachedDelegates.Instance.OnOpenLog;
            Button docsButton = ControlFactory.CreateButton(LazyStrings.GetString282(), false, 160); docsButton.Height = 34; docsButton.Click += CachedDelegates.Instance.OnOpenDocs;
            Button exportLogButton = ControlFactory.CreateButton(LazyStrings.GetString283(), false, 130); exportLogButton.Height = 34; exportLogButton.Click += CachedDelegates.Instance.OnOpenExportLog;
            // A read-only box shows the machine identity so that it can be selected and copied;
            // RefreshStatus rewrites it on every refresh.
            PathTextBox2 = new TextBox() { Width = 660, Height = 28, ReadOnly = true, Text = LicenseService.GetMachineIdentity(), Font = ControlFactory.CreateFont(8, FontStyle.Regular), Margin = new Padding(8, 7, 0, 0) };
            FieldLabel4 = ControlFactory.CreateLabel(LazyStrings.GetString284(), 9, true, ControlFactory.MutedText); FieldLabel4.Width = 420; FieldLabel4.Margin = new Padding(8, 9, 0, 0);
            actionFlow.Controls.AddRange(new Control[] { RemoveButton, MoveUpButton, diagnosticsButton, helpButton, logButton, docsButton, exportLogButton, PathTextBox2, FieldLabel4 });
            actions.Controls.Add(actionFlow);
            actionFlow.BringToFront();

            // SetColumnSpan stretches the actions panel across both columns of row 1.
            root.Controls.Add(status, 0, 0); root.Controls.Add(activation, 1, 0); root.Controls.Add(actions, 0, 1); root.SetColumnSpan(actions, 2);
            page.Controls.Add(root);
        }

        /// <summary>
        /// Activation and licence refresh run as the state machines CreateJobStateMachine and
        /// LoadDefaultStateMachine, started here the way the compiler starts an async void method.
        /// </summary>
        private void OnLoginClick(object sender, EventArgs e)
        {
            // State -1 marks the machine as not yet started. Start runs its first step
            // synchronously on the UI thread up to the first await that has not completed. An
            // exception it raises goes to the synchronization context, as with any async void
            // handler.
            CreateJobStateMachine stateMachine = new CreateJobStateMachine();
            stateMachine.Builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Sender = sender;
            stateMachine.Args = e;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            // Same start sequence as OnLoginClick, here for the handler behind RemoveButton.
            LoadDefaultStateMachine stateMachine = new LoadDefaultStateMachine();
            stateMachine.Builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Sender = sender;
            stateMachine.Args = e;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Switches the licence buttons on or off together and shows the wait cursor while they are
        /// off. Each control is null-checked, so the call works before BuildStatusTab has run.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            if (AddButton != null) AddButton.Enabled = enabled;
            if (RemoveButton != null) RemoveButton.Enabled = enabled;
            // Even when enabling, MoveUpButton stays off unless the licence can be unbound, and
            // CloseButton stays off while the licence is valid; LoadLicense is called separately
            // for each of these checks.
            if (MoveUpButton != null) MoveUpButton.Enabled = enabled && LicenseService.LoadLicense().CanUnbind;
            if (CloseButton != null) CloseButton.Enabled = enabled && !LicenseService.LoadLicense().IsValid;
            UseWaitCursor = !enabled;
        }

        /// <summary>
        /// Updates the status tab from the status passed in, or from LicenseService.LoadLicense
        /// when none is given. It returns at once if FieldLabel1 does not exist yet, since
        /// FieldLabel2 and DetailsLabel are created together with it.
        /// </summary>
        private void RefreshStatus(CadBatchPrint.Core.LicenseStatus status = null)
        {
            if (FieldLabel1 == null) return;
            status = status ?? LicenseService.LoadLicense();
            FieldLabel1.Text = status.StateText;
            // A green tone when the licence is valid, a red tone otherwise.
            FieldLabel1.ForeColor = status.IsValid ? Color.FromArgb(5, 150, 105) : Color.FromArgb(220, 38, 38);
            // When valid, the customer and edition are joined by a separator; otherwise a prefix
            // is followed by the machine identity.
            FieldLabel2.Text = status.IsValid
                ? status.Customer + LazyStrings.GetString286() + status.Edition
                : LazyStrings.GetString285() + LicenseService.GetMachineIdentity();
            // The next-bind time is held in UTC and shown in local time using the format from
            // GetString288; without a value, the placeholder string used for the initial label
            // texts is used instead.
            string accessText = status.NextBindUtc.HasValue
                ? LazyStrings.GetString287() + status.NextBindUtc.Value.ToLocalTime().ToString(LazyStrings.GetString288())
                : LazyStrings.GetString42();
            // The details text is the status detail, then the bind text, then the licence id with
            // its prefix, the id part appearing only when the id is not blank.
            DetailsLabel.Text = status.Detail + accessText + (string.IsNullOrWhiteSpace(status.LicenseId) ? LazyStrings.GetString42() : LazyStrings.GetString289() + status.LicenseId);
            if (PathTextBox2 != null) PathTextBox2.Text = LicenseService.GetMachineIdentity();
            // Unlike SetControlsEnabled, these two lines follow the licence alone and ignore
            // whether the other controls are currently disabled.
            if (MoveUpButton != null) MoveUpButton.Enabled = status.CanUnbind;
            if (CloseButton != null) CloseButton.Enabled = !status.IsValid;
            if (FieldLabel4 != null)
            {
                FieldLabel4.Text = status.NextBindUtc.HasValue
                    ? LazyStrings.GetString290() + status.NextBindUtc.Value.ToLocalTime().ToString(LazyStrings.GetString288())
                    : LazyStrings.GetString284();
                // An orange tone marks a pending next-bind time; otherwise the label uses the
                // muted text colour.
                FieldLabel4.ForeColor = status.NextBindUtc.HasValue ? Color.FromArgb(217, 119, 6) : ControlFactory.MutedText;
            }
        }
    }
}
