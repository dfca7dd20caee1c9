/*
 * Creates and keeps alive a custom AutoCAD ribbon tab with three panels whose buttons send
 * commands to the active drawing. Initialize subscribes once to ribbon-item initialization and
 * application idle events. Those events, a throttled idle pass or Restore call EnsureRibbonSafe,
 * which finds the tab by its fixed Id, makes it visible and enabled, and rebuilds its panels if
 * their layout differs; otherwise it adds a new tab. Errors are caught and written to the
 * diagnostic log, with identical repeats suppressed for ten minutes. Terminate only unsubscribes
 * and leaves any tab in place.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using CadBatchPrint.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint.UI
{
    internal static class RibbonService
    {
        /// <summary>
        /// The tab is recognised by this fixed Id on every pass, so it is never added twice.
        /// </summary>
        private const string TabId = "CADBATCHPRINT_RIBBON_TAB";
        private static bool _subscribed;
        /// <summary>
        /// This flag keeps a nested call from running while the ribbon is being edited.
        /// </summary>
        private static bool _creating;
        /// <summary>
        /// Idle passes before this time are ignored, and each checked pass moves it two seconds
        /// ahead.
        /// </summary>
        private static DateTime _nextEnsureUtc = DateTime.MinValue;
        private static string _lastFailure = string.Empty;
        private static DateTime _lastFailureLoggedUtc = DateTime.MinValue;

        public static void Initialize()
        {
            if (!_subscribed)
            {
                ComponentManager.ItemInitialized += OnRibbonItemInitialized;
                AcadApp.Idle += OnApplicationIdle;
                _subscribed = true;
            }
            // This also runs on every Initialize call, even when the events are already
            // subscribed.
            EnsureRibbonSafe("initialize");
        }

        public static void Terminate()
        {
            if (!_subscribed) return;
            ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            AcadApp.Idle -= OnApplicationIdle;
            _subscribed = false;
        }

        private static void OnRibbonItemInitialized(object sender, RibbonItemEventArgs e)
        {
            EnsureRibbonSafe("item_initialized");
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            if (DateTime.UtcNow < _nextEnsureUtc) return;
            // The time is set before the call, so a failing attempt still waits two seconds before
            // the next one.
            _nextEnsureUtc = DateTime.UtcNow.AddSeconds(2);
            EnsureRibbonSafe("idle");
        }

        public static bool Restore()
        {
            // Clearing the throttle also lets the next idle pass check the ribbon immediately.
            _nextEnsureUtc = DateTime.MinValue;
            return EnsureRibbonSafe("command");
        }

        private static bool EnsureRibbonSafe(string source)
        {
            // A nested call returns false without touching the ribbon.
            if (_creating) return false;
            try
            {
                _creating = true;
                bool changed = EnsureRibbon();
                if (changed) _lastFailure = string.Empty;
                return changed;
            }
            catch (Exception ex)
            {
                string failure = ex.GetType().Name + ":" + ex.Message;
                // A new failure text is logged at once, while the same text is logged again only
                // 10 minutes after it was last logged. Only the exception type name goes to the
                // log. A pass that returns true clears the remembered text, so a repeat after that
                // is logged again.
                if (!string.Equals(failure, _lastFailure, StringComparison.Ordinal) || DateTime.UtcNow - _lastFailureLoggedUtc > TimeSpan.FromMinutes(10))
                {
                    _lastFailure = failure;
                    _lastFailureLoggedUtc = DateTime.UtcNow;
                    LicenseService.WriteDiagnostic("ribbon", source + "_failed", ex.GetType().Name);
                }
                return false;
            }
            finally
            {
                _creating = false;
            }
        }

        private static bool EnsureRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // Before the ribbon exists there is nothing to do, and the ItemInitialized and idle
            // hooks try again later.
            if (ribbon == null) return false;
            foreach (RibbonTab existing in ribbon.Tabs)
            {
                if (!string.Equals(existing.Id, TabId, StringComparison.Ordinal)) continue;
                // A tab that is hidden or disabled is turned back on, and only that case is logged
                // as a restore.
                bool wasInactive = !existing.IsVisible || !existing.IsEnabled;
                existing.IsVisible = true;
                existing.IsEnabled = true;
                UpdateWorkbenchRibbon(existing);
                if (wasInactive) LicenseService.WriteDiagnostic("ribbon", "restored", "existing_tab");
                // True means the tab is present after the call, whether it was found or created.
                return true;
            }

            RibbonTab tab = new RibbonTab
            {
                Id = TabId,
                Name = TabId,
                Title = "春晖出图",
                IsVisible = true,
                IsEnabled = true
            };
            tab.Panels.Add(CreatePrintPanel());
            tab.Panels.Add(CreateToolsPanel());
            tab.Panels.Add(CreateHelpPanel());
            ribbon.Tabs.Add(tab);
            return true;
        }

        private static void UpdateWorkbenchRibbon(RibbonTab tab)
        {
            // The tab is left alone only when all of these hold: the title matches, the print
            // panel starts with the workbench and task buttons (the latter bound to CHTASKS), the
            // tools panel holds the CHSCAN button, and the help panel holds the CHABOUT button.
            bool printOnly = false; bool hasRepair = false; bool hasHelp = false;
            foreach (RibbonPanel panel in tab.Panels)
            {
                if (panel.Source == null) continue;
                if (panel.Source.Id == "CADBP_PRINT_PANEL")
                    printOnly = panel.Source.Items.Count >= 2 &&
                                panel.Source.Items[0] is RibbonButton print && print.Text == "图纸工作台" &&
                                panel.Source.Items[1] is RibbonButton tasks && tasks.Text == "任务与结果" &&
                                Equals(tasks.CommandParameter, "CHTASKS");
                foreach (RibbonItem item in panel.Source.Items)
                {
                    if (!(item is RibbonButton button)) continue;
                    if (panel.Source.Id == "CADBP_TOOLS_PANEL" && Equals(button.CommandParameter, "CHSCAN")) hasRepair = true;
                    if (panel.Source.Id == "CADBP_HELP_PANEL" && Equals(button.CommandParameter, "CHABOUT")) hasHelp = true;
                }
            }
            if (tab.Title == "春晖出图" && printOnly && hasRepair && hasHelp) return;
            tab.Title = "春晖出图";
            // The loop runs backward so RemoveAt does not skip the next panel. Panels with other
            // Ids are kept, and the three fresh ones are appended after them.
            for (int i = tab.Panels.Count - 1; i >= 0; i--)
            {
                string panelId = tab.Panels[i].Source == null ? null : tab.Panels[i].Source.Id;
                if (panelId == "CADBP_PRINT_PANEL" || panelId == "CADBP_TOOLS_PANEL" || panelId == "CADBP_HELP_PANEL") tab.Panels.RemoveAt(i);
            }
            tab.Panels.Add(CreatePrintPanel());
            tab.Panels.Add(CreateToolsPanel());
            tab.Panels.Add(CreateHelpPanel());
        }

        private static RibbonPanel CreatePrintPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = "CADBP_PRINT_PANEL", Title = "出图任务" };
            source.Items.Add(CreateButton("图纸工作台", "打开出图任务，统一加入当前图纸、DWG 和文件夹", "CHPRINT", IconKind.Print, true));
            source.Items.Add(CreateButton("任务与结果", "查看来源处理状态、输出记录和失败项", "CHTASKS", IconKind.Batch, true));
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateToolsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = "CADBP_TOOLS_PANEL", Title = "检查与修复" };
            source.Items.Add(CreateButton("问号/缺字修复", "选择文字或检查全图，按文字样式安全替换缺失字体", "CHFONTREPAIR", IconKind.Font, true));
            source.Items.Add(CreateButton("出图字体设置", "设置当前任务的 SHX、大字体与图层规则", "CHFONTSTYLE", IconKind.Font, true));
            source.Items.Add(CreateButton("打印预检", "检查不可打印图层、打印样式、颜色和缺失字体", "CHPREFLIGHT", IconKind.Scan, true));
            source.Items.Add(CreateButton("图纸修复", "不可打印图层、索引色、STB/CTB 和图块分解工具", "CHDRAWREPAIR", IconKind.Scan, true));
            source.Items.Add(CreateButton("图框诊断", "扫描当前 DWG 并生成图框诊断报告", "CHSCAN", IconKind.Scan, true));
            source.Items.Add(CreateButton("文件夹估价", "统计文件夹内 DWG、图纸数量、图幅和面积，生成报价汇总", "CHESTIMATE", IconKind.Folder, true));
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateHelpPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = "CADBP_HELP_PANEL", Title = "帮助" };
            source.Items.Add(CreateButton("使用帮助", "查看任务工作流程、设置作用范围和产品版本", "CHABOUT", IconKind.Help, true));
            return new RibbonPanel { Source = source };
        }

        private static RibbonButton CreateButton(string text, string description, string command, IconKind icon, bool large)
        {
            RibbonButton button = new RibbonButton();
            // Id and Name derive from the command, for example "CADBP_CHPRINT". The command string
            // also becomes CommandParameter, which UpdateWorkbenchRibbon checks.
            button.Id = "CADBP_" + command;
            button.Name = "CADBP_" + command;
            button.Text = text;
            button.Description = description;
            button.ShowText = true;
            button.ShowImage = true;
            button.Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard;
            button.Orientation = Orientation.Vertical;
            // The 16-pixel image is for standard size and the 32-pixel image for large; both come
            // from the shared icon cache.
            button.Image = RibbonIconFactory.Get(icon, 16);
            button.LargeImage = RibbonIconFactory.Get(icon, 32);
            button.CommandHandler = new RibbonCommandHandler(command);
            button.CommandParameter = command;
            return button;
        }

        /// <summary>
        /// This handler is bound to one command name. Its availability never changes, so
        /// CanExecuteChanged keeps no subscribers.
        /// </summary>
        private sealed class RibbonCommandHandler : ICommand
        {
            private readonly string _command;
            public RibbonCommandHandler(string command)
            {
                _command = command;
            }

            public bool CanExecute(object parameter) => true;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object parameter)
            {
                string command = _command;
                // When no command was given at construction, the handler falls back to the
                // parameter text, then to the clicked button's CommandParameter.
                if (string.IsNullOrWhiteSpace(command)) command = parameter as string;
                if (string.IsNullOrWhiteSpace(command) && parameter is RibbonButton ribbonButton)
                    command = ribbonButton.CommandParameter as string;
                if (string.IsNullOrWhiteSpace(command)) return;
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                // Commands need an open drawing; without one the user is told to open a DWG.
                if (doc == null)
                {
                    AcadApp.ShowAlertDialog("请先打开一张 DWG 图纸。");
                    return;
                }
                // The two Ctrl+C escape characters cancel whatever command is running, and the
                // trailing space submits the command. The flags activate the document, skip
                // wrapping up an inactive document, and echo the command.
                try { doc.SendStringToExecute("\u0003\u0003" + command + " ", true, false, true); }
                catch (Exception ex) { AcadApp.ShowAlertDialog("按钮命令执行失败：" + ex.Message); }
            }
        }
    }
}
