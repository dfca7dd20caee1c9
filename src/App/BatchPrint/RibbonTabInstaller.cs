/*
 * Keeps a custom tab on the AutoCAD ribbon. It finds the tab by Id, then shows and repairs it, or
 * else builds it with output, frame and help panels whose buttons queue commands to the active
 * drawing. Refreshes come from AttachAndRefresh, from ribbon item initialization, from application
 * idle at most every two seconds, and from RefreshNow. All of them pass through TryRefresh, which
 * blocks nesting, swallows exceptions and throttles repeated error logs. DetachHandlers undoes the
 * subscriptions so that a later AttachAndRefresh can attach them again.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace App.BatchPrint
{
    /// <summary>功能区中的独立增强选项卡：初始化或空闲时检查，缺失或内容变化后重建。</summary>
    internal static class RibbonTabInstaller
    {
        private const string RibbonTabId = "CADBATCHPRINT_RIBBON_TAB";

        /// <summary>
        /// Prevents the two handlers from being subscribed twice when AttachAndRefresh is called
        /// repeatedly.
        /// </summary>
        private static bool handlersAttached;

        /// <summary>
        /// Earliest time the idle handler may refresh again; MinValue lets the first idle event
        /// through.
        /// </summary>
        private static DateTime nextIdleRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Type name plus message of the last logged failure. Together with lastErrorLoggedUtc it
        /// limits the same failure to one log entry every ten minutes, and it is cleared after a
        /// successful refresh.
        /// </summary>
        private static string lastErrorKey = string.Empty;

        private static DateTime lastErrorLoggedUtc = DateTime.MinValue;

        /// <summary>
        /// True while TryRefresh runs; a nested call during that time returns false without
        /// touching the ribbon.
        /// </summary>
        private static bool refreshing;

        public static void AttachAndRefresh()
        {
            if (!handlersAttached)
            {
                ComponentManager.ItemInitialized += OnRibbonItemInitialized;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnApplicationIdle;
                handlersAttached = true;
            }
            // Refreshes immediately, even when the handlers were already attached.
            TryRefresh(Resources.LazyStrings.LookupString1226());
        }

        public static void DetachHandlers()
        {
            if (!handlersAttached) return;
            ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnApplicationIdle;
            handlersAttached = false;
        }

        private static void OnRibbonItemInitialized(object sender, RibbonItemEventArgs e)
        {
            TryRefresh(Resources.LazyStrings.OJ());
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            // Idle events fire often, so a refresh runs at most once per two seconds. The next
            // slot is reserved before refreshing, so a failing refresh is not retried any sooner.
            if (DateTime.UtcNow < nextIdleRefreshUtc) return;
            nextIdleRefreshUtc = DateTime.UtcNow.AddSeconds(2.0);
            TryRefresh(Resources.LazyStrings.LookupString1228());
        }

        public static bool RefreshNow()
        {
            // Clearing the throttle also lets the next idle event refresh without waiting.
            nextIdleRefreshUtc = DateTime.MinValue;
            return TryRefresh(Resources.LazyStrings.LookupString1227());
        }

        private static bool TryRefresh(string reason)
        {
            // Returns before the try, so the finally below never clears the flag that belongs to
            // the call already running.
            if (refreshing) return false;
            try
            {
                refreshing = true;
                bool ensured = EnsureTab();
                // A null ribbon returns false without clearing the error key, so a repeat of the
                // earlier failure stays throttled.
                if (ensured) lastErrorKey = string.Empty;
                return ensured;
            }
            catch (Exception ex)
            {
                string errorKey = ex.GetType().Name + Resources.LazyStrings.LookupString963() + ex.Message;
                // Example: the same exception type and message seen again 3 minutes later is not
                // logged; after 11 minutes, or with a different message, it is.
                if (!string.Equals(errorKey, lastErrorKey, StringComparison.Ordinal) || DateTime.UtcNow - lastErrorLoggedUtc > TimeSpan.FromMinutes(10.0))
                {
                    lastErrorKey = errorKey;
                    lastErrorLoggedUtc = DateTime.UtcNow;
                    AcadPlotTools.LicenseService.WriteLog(Resources.LazyStrings.GetString84(), reason + Resources.LazyStrings.LookupString1229(), ex.GetType().Name);
                }
                return false;
            }
            finally { refreshing = false; }
        }

        private static bool EnsureTab()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return false;
            // Only the first tab with the matching Id is handled. It is forced visible and enabled
            // and its panels repaired, and a log entry is written only if it had been hidden or
            // disabled.
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (!string.Equals(tab.Id, Resources.LazyStrings.Oj(), StringComparison.Ordinal)) continue;
                bool wasHidden = !tab.IsVisible || !tab.IsEnabled;
                tab.IsVisible = true; tab.IsEnabled = true; RepairTab(tab);
                if (wasHidden) AcadPlotTools.LicenseService.WriteLog(Resources.LazyStrings.GetString84(), Resources.LazyStrings.LookupString1250(), Resources.LazyStrings.OK());
                return true;
            }
            // No matching tab exists, so it is built with the three panels in output, frame, help
            // order.
            RibbonTab newTab = new RibbonTab
            {
                Id = Resources.LazyStrings.Oj(),
                Name = Resources.LazyStrings.Oj(),
                Title = Resources.LazyStrings.LoadString628(), IsVisible = true, IsEnabled = true
            };
            newTab.Panels.Add(CreateOutputPanel());
            newTab.Panels.Add(CreateFramePanel());
            newTab.Panels.Add(CreateHelpPanel());
            ribbon.Tabs.Add(newTab);
            return true;
        }

        private static void RepairTab(RibbonTab tab)
        {
            // Three checks. The output panel's first two items must be the expected print and
            // preview buttons, the second with the preview command parameter, and the frame and
            // help panels each need one button with a specific command parameter.
            bool hasOutputPanel = false, hasFramePanel = false, hasHelpPanel = false;
            foreach (RibbonPanel panel in tab.Panels)
            {
                if (panel.Source == null) continue;
                if (panel.Source.Id == Resources.LazyStrings.Ok() && panel.Source.Items.Count >= 2)
                {
                    // Assigned rather than combined, so when several panels share the output Id
                    // the last one decides.
                    hasOutputPanel = panel.Source.Items[0] is RibbonButton firstButton && firstButton.Text == Resources.LazyStrings.LookupString1253()
                        && panel.Source.Items[1] is RibbonButton secondButton && secondButton.Text == Resources.LazyStrings.LookupString1255() && Equals(secondButton.CommandParameter, Resources.LazyStrings.LookupString1256());
                }
                foreach (RibbonItem item in panel.Source.Items)
                {
                    if (!(item is RibbonButton button)) continue;
                    if (panel.Source.Id == Resources.LazyStrings.OL() && Equals(button.CommandParameter, Resources.LazyStrings.LookupString1263())) hasFramePanel = true;
                    if (panel.Source.Id == Resources.LazyStrings.Ol() && Equals(button.CommandParameter, Resources.LazyStrings.LookupString1267())) hasHelpPanel = true;
                }
            }
            // A tab with the expected title and all three panels intact is left untouched, so a
            // healthy tab isn't rebuilt on every idle refresh.
            if (tab.Title == Resources.LazyStrings.LoadString628() && hasOutputPanel && hasFramePanel && hasHelpPanel) return;
            tab.Title = Resources.LazyStrings.LoadString628();
            // Walks backwards so RemoveAt doesn't shift panels still to be visited. Only the three
            // own panel Ids are removed, and panels with other Ids or no Source stay.
            for (int i = tab.Panels.Count - 1; i >= 0; i--)
            {
                string id = tab.Panels[i].Source == null ? null : tab.Panels[i].Source.Id;
                if (id == Resources.LazyStrings.Ok() || id == Resources.LazyStrings.OL() || id == Resources.LazyStrings.Ol()) tab.Panels.RemoveAt(i);
            }
            // The fresh panels are appended after any panels that were kept.
            tab.Panels.Add(CreateOutputPanel()); tab.Panels.Add(CreateFramePanel()); tab.Panels.Add(CreateHelpPanel());
        }

        private static RibbonPanel CreateOutputPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = Resources.LazyStrings.Ok(), Title = Resources.LazyStrings.OM() };
            RibbonButton printButton = CreateButton(Resources.LazyStrings.LookupString1253(), Resources.LazyStrings.Om(), Resources.LazyStrings.LookupString1254(), RibbonIconKind.A, true);
            source.Items.Add(printButton);
            RibbonButton previewButton = CreateButton(Resources.LazyStrings.LookupString1255(), Resources.LazyStrings.ON(), Resources.LazyStrings.LookupString1256(), RibbonIconKind.a, true);
            source.Items.Add(previewButton);
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateFramePanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = Resources.LazyStrings.OL(), Title = Resources.LazyStrings.On() };
            RibbonButton frameButton = CreateButton(Resources.LazyStrings.LookupString1257(), Resources.LazyStrings.OO(), Resources.LazyStrings.LookupString1258(), RibbonIconKind.B, true);
            source.Items.Add(frameButton);
            // Shares the frame icon with the frame button on purpose of the shown code: both use
            // RibbonIconKind.B.
            RibbonButton redrawButton = CreateButton(Resources.LazyStrings.LookupString1259(), Resources.LazyStrings.Oo(), Resources.LazyStrings.LookupString1260(), RibbonIconKind.B, true);
            source.Items.Add(redrawButton);
            RibbonButton layersButton = CreateButton(Resources.LazyStrings.GetString37(), Resources.LazyStrings.OP(), Resources.LazyStrings.LookupString1261(), RibbonIconKind.b, true);
            source.Items.Add(layersButton);
            RibbonButton styleButton = CreateButton(Resources.LazyStrings.GetString96(), Resources.LazyStrings.Op(), Resources.LazyStrings.LookupString1262(), RibbonIconKind.b, true);
            source.Items.Add(styleButton);
            RibbonButton detailsButton = CreateButton(Resources.LazyStrings.GetString41(), Resources.LazyStrings.OQ(), Resources.LazyStrings.LookupString1263(), RibbonIconKind.b, true);
            source.Items.Add(detailsButton);
            RibbonButton batchButton = CreateButton(Resources.LazyStrings.GetString19(), Resources.LazyStrings.Oq(), Resources.LazyStrings.LookupString1264(), RibbonIconKind.C, true);
            source.Items.Add(batchButton);
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateHelpPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Id = Resources.LazyStrings.Ol(), Title = Resources.LazyStrings.OR() };
            RibbonButton helpButton = CreateButton(Resources.LazyStrings.LoadString603(), Resources.LazyStrings.Or(), Resources.LazyStrings.LookupString1267(), RibbonIconKind.c, true);
            source.Items.Add(helpButton);
            return new RibbonPanel { Source = source };
        }

        private static RibbonButton CreateButton(string text, string description, string command, RibbonIconKind icon, bool large)
        {
            RibbonButton button = new RibbonButton();
            // Id and Name are a prefix plus the command name, so each button's Id is derived from
            // the command it sends.
            button.Id = Resources.LazyStrings.OS() + command;
            button.Name = Resources.LazyStrings.OS() + command;
            button.Text = text; button.Description = description; button.ShowText = true; button.ShowImage = true;
            button.Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard; button.Orientation = System.Windows.Controls.Orientation.Vertical;
            // The 16-pixel icon is the small image and the 32-pixel icon the large one; both come
            // from the RibbonIcons cache.
            button.Image = RibbonIcons.GetIcon(icon, 16); button.LargeImage = RibbonIcons.GetIcon(icon, 32);
            button.CommandHandler = new RibbonCommand(command);
            // RepairTab reads CommandParameter back to recognise the buttons this class built.
            button.CommandParameter = command;
            return button;
        }

        private sealed class RibbonCommand : ICommand
        {
            private readonly string command;

            public RibbonCommand(string command) { this.command = command; }

            /// <summary>
            /// CanExecute always returns true, so there is never a change to announce and
            /// subscriptions are ignored.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) { return true; }

            public void Execute(object parameter)
            {
                // The name comes from the constructor argument, else from a string parameter, else
                // from a RibbonButton parameter's CommandParameter. If all of these are blank,
                // nothing happens.
                string name = command;
                if (string.IsNullOrWhiteSpace(name)) name = parameter as string;
                RibbonButton button;
                if (string.IsNullOrWhiteSpace(name) && (button = parameter as RibbonButton) != null) name = button.CommandParameter as string;
                if (string.IsNullOrWhiteSpace(name)) return;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active drawing there is no document to send the command to, so an
                // alert is shown instead.
                if (doc == null) { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(Resources.LazyStrings.acE()); return; }
                // Wraps the name in two resource strings and queues it to the command line, asking
                // AutoCAD to activate the document, not to wrap up an inactive one, and to echo
                // the command. Errors from queueing show an alert with the exception message.
                try { doc.SendStringToExecute(Resources.LazyStrings.LookupString1273() + name + Resources.LazyStrings.GetString78(), true, false, true); }
                catch (Exception ex) { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(Resources.LazyStrings.ace() + ex.Message); }
            }
        }
    }
}
