/*
 * Keeps a custom popup menu on AutoCAD's classic menu bar, working entirely through late-bound COM
 * calls on the AcadApplication object. Initialize subscribes to Idle once and checks right away,
 * the idle handler re-checks on a three-second throttle, and Restore forces a check. Every check
 * passes through EnsureMenuSafe, which blocks reentry and turns exceptions into throttled
 * diagnostics. EnsureMenu then finds the menu in the first menu group, creates or repairs it, and
 * inserts it into the menu bar when hidden, updating _stage before each COM step so a failure
 * names where it happened.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadBatchPrint.UI
{
    internal static class ClassicMenuService
    {
        private const string MenuName = "春晖出图";
        private const string LegacyMenuName = "春晖批打";
        /// <summary>
        /// Guards the Idle subscription so repeated Initialize calls add the handler once and
        /// Terminate removes it once.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// True while a check runs; a nested call, such as an Idle event raised during the COM
        /// calls, returns false instead of re-entering.
        /// </summary>
        private static bool _creating;
        /// <summary>
        /// Earliest time the idle handler may check again; MinValue lets the next idle event check
        /// immediately.
        /// </summary>
        private static DateTime _nextEnsureUtc = DateTime.MinValue;
        /// <summary>
        /// Text of the last logged failure; an identical failure is logged again only after ten
        /// minutes, and a successful check clears it so a later recurrence is logged at once.
        /// </summary>
        private static string _lastFailure = string.Empty;
        private static DateTime _lastFailureLoggedUtc = DateTime.MinValue;
        /// <summary>
        /// Name of the step EnsureMenu reached last, prefixed to the failure text logged by
        /// EnsureMenuSafe.
        /// </summary>
        private static string _stage = "idle";

        public static void Initialize()
        {
            if (!_subscribed)
            {
                Application.Idle += OnApplicationIdle;
                _subscribed = true;
            }
            // Runs on every Initialize call, even when the handler was already subscribed.
            EnsureMenuSafe("initialize");
        }

        public static void Terminate()
        {
            if (!_subscribed) return;
            Application.Idle -= OnApplicationIdle;
            _subscribed = false;
        }

        public static bool Restore()
        {
            // Clearing the throttle also lets the next idle event check instead of waiting up to
            // three seconds.
            _nextEnsureUtc = DateTime.MinValue;
            // False when a check is already running, when EnsureMenu finds nothing to work on, or
            // when it throws.
            return EnsureMenuSafe("command");
        }

        // AutoCAD may rewrite the menu bar when the workspace changes, so the
        // idle handler re-checks the menu at most every three seconds.
        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            if (DateTime.UtcNow < _nextEnsureUtc) return;
            // The deadline moves before the check runs, so a slow or failing check still waits
            // three seconds before the next one.
            _nextEnsureUtc = DateTime.UtcNow.AddSeconds(3d);
            EnsureMenuSafe("idle");
        }

        private static bool EnsureMenuSafe(string source)
        {
            if (_creating) return false;
            try
            {
                _creating = true;
                bool present = EnsureMenu();
                // EnsureMenu also returns true in its deferred cases, so those clear the failure
                // state as well.
                if (present) _lastFailure = string.Empty;
                return present;
            }
            catch (Exception ex)
            {
                // InvokeMember wraps errors thrown by the COM member in TargetInvocationException;
                // unwrapping logs the real type and message.
                Exception original = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                string failure = _stage + ":" + original.GetType().Name + ":" + original.Message;
                // Example: the same stage and error recurring every three seconds is written once,
                // then again only after more than ten minutes.
                if (!string.Equals(failure, _lastFailure, StringComparison.Ordinal)
                    || DateTime.UtcNow - _lastFailureLoggedUtc > TimeSpan.FromMinutes(10d))
                {
                    _lastFailure = failure;
                    _lastFailureLoggedUtc = DateTime.UtcNow;
                    Core.LicenseService.WriteDiagnostic("classic_menu", source + "_failed", failure);
                }
                return false;
            }
            finally { _creating = false; }
        }

        private static bool EnsureMenu()
        {
            _stage = "acad";
            object acad = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            // No application object means no menu work at all; the caller gets false.
            if (acad == null) return false;
            _stage = "menu_groups";
            object groups;
            try
            {
                groups = Get(acad, "MenuGroups");
                if (groups == null || ToInt(Get(groups, "Count")) == 0) return false;
            }
            catch (Exception ex)
            {
                // Menu groups may be unavailable for a moment; the idle
                // handler retries once the workspace settles.
                Core.LicenseService.WriteDiagnostic("classic_menu", "deferred", ExceptionDetail(ex));
                // Returning true keeps this transient case out of the throttled failure log in
                // EnsureMenuSafe.
                return true;
            }
            _stage = "menu_group";
            // Only the first menu group (index 0) is searched and changed.
            object menuGroup = Call(groups, "Item", 0);
            _stage = "menus";
            object menus = Get(menuGroup, "Menus");
            if (menus == null) return false;

            _stage = "find_menu";
            object menu = FindMenu(menus);
            bool created = menu == null;
            if (created)
            {
                // A new menu gets the current name and full contents, so only existing menus go
                // through rename and repair.
                menu = Call(menus, "Add", MenuName);
                AddMenuContents(menu);
            }
            else
            {
                _stage = "rename_menu";
                try
                {
                    string currentName = Convert.ToString(Get(menu, "Name"), System.Globalization.CultureInfo.InvariantCulture);
                    // A menu found under the legacy name is renamed to the current one.
                    if (!string.Equals(currentName, MenuName, StringComparison.Ordinal)) Set(menu, "Name", MenuName);
                }
                catch (Exception ex)
                {
                    Core.LicenseService.WriteDiagnostic("classic_menu", "deferred", ExceptionDetail(ex));
                    return true;
                }
                _stage = "repair_items";
                // An existing menu is not rebuilt; known entries get the
                // current caption and command.
                try
                {
                    // A repair failure is logged but does not stop the menu bar check below.
                    RepairMenuMacros(menu);
                }
                catch (Exception ex)
                {
                    Core.LicenseService.WriteDiagnostic("classic_menu", "repair_item_failed", ExceptionDetail(ex));
                }
            }
            _stage = "menu_bar_state";
            bool visibleOnMenuBar;
            try { visibleOnMenuBar = ToBool(Get(menu, "OnMenuBar")); }
            catch (Exception ex)
            {
                Core.LicenseService.WriteDiagnostic("classic_menu", "deferred", ExceptionDetail(ex));
                return true;
            }
            if (!visibleOnMenuBar)
            {
                _stage = "insert_menu";
                try
                {
                    // Uses the name read back from the menu and an empty string as the position
                    // argument.
                    Call(menus, "InsertMenuInMenuBar", Convert.ToString(Get(menu, "Name"), System.Globalization.CultureInfo.InvariantCulture), string.Empty);
                }
                catch (Exception insertException)
                {
                    // Retry once after looking up the custom popup again.
                    try
                    {
                        object refreshedMenus = Get(menuGroup, "Menus");
                        object refreshedMenu = refreshedMenus == null ? null : FindMenu(refreshedMenus);
                        // Rethrowing the first insert error sends a still-missing menu into the
                        // catch below, which logs it and defers.
                        if (refreshedMenu == null) throw insertException;
                        Call(refreshedMenus, "InsertMenuInMenuBar", Convert.ToString(Get(refreshedMenu, "Name"), System.Globalization.CultureInfo.InvariantCulture), string.Empty);
                        menu = refreshedMenu;
                        Core.LicenseService.WriteDiagnostic("classic_menu", "restored_retry", ExceptionDetail(insertException));
                    }
                    catch (Exception retryException)
                    {
                        Core.LicenseService.WriteDiagnostic("classic_menu", "deferred", ExceptionDetail(retryException));
                        return true;
                    }
                }
            }
            // An existing menu that was already on the menu bar logs nothing here.
            if (created) Core.LicenseService.WriteDiagnostic("classic_menu", "created", MenuName);
            else if (!visibleOnMenuBar) Core.LicenseService.WriteDiagnostic("classic_menu", "restored", MenuName);
            return true;
        }

        private static object FindMenu(object menus)
        {
            // Items that throw are skipped so one bad entry does not stop the search; the first
            // match is returned, otherwise null.
            int count = ToInt(Get(menus, "Count"));
            for (int i = 0; i < count; i++)
            {
                try
                {
                    object item = Call(menus, "Item", i);
                    // The ampersand marks an access key and is not part of the name.
                    string name = Convert.ToString(TryGet(item, "NameNoMnemonic"), System.Globalization.CultureInfo.InvariantCulture);
                    // Falls back to Name with ampersands removed when NameNoMnemonic is
                    // unavailable or empty.
                    if (string.IsNullOrEmpty(name)) name = Convert.ToString(TryGet(item, "Name"), System.Globalization.CultureInfo.InvariantCulture)?.Replace("&", string.Empty);
                    // A matching name is not enough: the menu must also hold a print or tasks
                    // entry, so a foreign menu with the same caption is not taken over.
                    if ((string.Equals(name, MenuName, StringComparison.Ordinal)
                        || string.Equals(name, LegacyMenuName, StringComparison.Ordinal))
                        && HasOwnedPrintEntry(item)) return item;
                }
                catch { }
            }
            return null;
        }

        private static void AddMenuContents(object menu)
        {
            // Each AddItem and AddSeparator computes its position from the current Count, so
            // entries land in call order.
            AddItem(menu, "图纸工作台", "CHPRINT");
            AddItem(menu, "任务与结果", "CHTASKS");
            AddSeparator(menu);
            AddItem(menu, "问号/缺字修复", "CHFONTREPAIR");
            AddItem(menu, "出图字体设置", "CHFONTSTYLE");
            AddItem(menu, "打印预检", "CHPREFLIGHT");
            AddItem(menu, "图纸修复", "CHDRAWREPAIR");
            AddItem(menu, "图框诊断", "CHSCAN");
            AddItem(menu, "文件夹估价", "CHESTIMATE");
            AddSeparator(menu);
            AddItem(menu, "访问软件官网", "CHWEBSITE");
            AddItem(menu, "使用帮助", "CHABOUT");
        }

        private static bool HasOwnedPrintEntry(object menu)
        {
            int count = ToInt(Get(menu, "Count"));
            for (int index = 0; index < count; index++)
            {
                try
                {
                    object item = Call(menu, "Item", index);
                    // Trimming drops the trailing space BuildMacro adds, so a macro ending in
                    // "CHPRINT " still passes the EndsWith check below.
                    string macro = (Convert.ToString(TryGet(item, "Macro"), System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
                    string label = (Convert.ToString(TryGet(item, "Label"), System.Globalization.CultureInfo.InvariantCulture) ?? "").Replace("&", "");
                    // Accepts current or older captions paired with a print, batch-print or tasks
                    // macro, compared case-insensitively at the end of the macro.
                    if ((label == "当前图纸" || label == "多文档打印"
                        || label == "图纸工作台" || label == "任务与结果")
                        && (macro.EndsWith("CHPRINT", StringComparison.OrdinalIgnoreCase)
                            || macro.EndsWith("CHBATCHPRINT", StringComparison.OrdinalIgnoreCase)
                            || macro.EndsWith("CHTASKS", StringComparison.OrdinalIgnoreCase))) return true;
                }
                catch { }
            }
            return false;
        }

        private static void AddItem(object menu, string caption, string command)
        {
            int position = ToInt(Get(menu, "Count")) + 1;
            Call(menu, "AddMenuItem", position, caption, BuildMacro(command));
        }

        /// <summary>
        /// Cancels any active command twice, then runs the command followed by a space.
        /// </summary>
        private static string BuildMacro(string command)
        {
            return "\u0003\u0003" + command + " ";
        }

        /// <summary>
        /// Each item whose label maps to a known command, including old labels, gets the current
        /// caption and the BuildMacro macro; for example "高级文字样式" maps to CHFONTSTYLE and is
        /// relabeled "出图字体设置". Separators and unknown labels are left alone.
        /// </summary>
        private static void RepairMenuMacros(object menu)
        {
            // A menu without the website entry gets it appended at the end.
            bool hasWebsite = false;
            int count = ToInt(Get(menu, "Count"));
            for (int index = 0; index < count; index++)
            {
                try
                {
                    object item = Call(menu, "Item", index);
                    string label = (Convert.ToString(TryGet(item, "Label"), System.Globalization.CultureInfo.InvariantCulture) ?? "").Replace("&", "");
                    string command = CommandForLabel(label);
                    if (string.IsNullOrEmpty(command)) continue;
                    if (string.Equals(command, "CHWEBSITE", StringComparison.Ordinal)) hasWebsite = true;
                    string caption = CaptionForCommand(command);
                    if (!string.Equals(label, caption, StringComparison.Ordinal)) Set(item, "Label", caption);
                    RepairMenuMacro(item, command);
                }
                catch (Exception ex)
                {
                    // A failing item is logged and the loop moves on to the next one.
                    Core.LicenseService.WriteDiagnostic("classic_menu", "repair_item_failed", ExceptionDetail(ex));
                }
            }
            if (!hasWebsite)
            {
                try { AddItem(menu, "访问软件官网", "CHWEBSITE"); }
                catch (Exception ex) { Core.LicenseService.WriteDiagnostic("classic_menu", "deferred", ExceptionDetail(ex)); }
            }
        }

        private static string ExceptionDetail(Exception ex)
        {
            Exception original = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException : ex;
            // Same unwrapping as in EnsureMenuSafe, but without the stage prefix.
            return original.GetType().Name + ":" + original.Message;
        }

        /// <summary>
        /// Accepts both current and older captions; anything else yields null, which
        /// RepairMenuMacros skips.
        /// </summary>
        private static string CommandForLabel(string label)
        {
            switch (label)
            {
                case "当前图纸":
                case "图纸工作台":
                    return "CHPRINT";
                case "多文档打印":
                case "任务与结果":
                    return "CHTASKS";
                case "问号/缺字修复":
                    return "CHFONTREPAIR";
                case "高级文字样式":
                case "出图字体设置":
                    return "CHFONTSTYLE";
                case "打印预检":
                    return "CHPREFLIGHT";
                case "图纸修复":
                    return "CHDRAWREPAIR";
                case "图框诊断":
                    return "CHSCAN";
                case "文件夹估价":
                    return "CHESTIMATE";
                case "访问软件官网":
                    return "CHWEBSITE";
                case "关于春晖批打":
                case "使用帮助":
                    return "CHABOUT";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps each command back to its current caption; an unknown command is returned unchanged.
        /// </summary>
        private static string CaptionForCommand(string command)
        {
            switch (command)
            {
                case "CHPRINT": return "图纸工作台";
                case "CHTASKS": return "任务与结果";
                case "CHFONTREPAIR": return "问号/缺字修复";
                case "CHFONTSTYLE": return "出图字体设置";
                case "CHPREFLIGHT": return "打印预检";
                case "CHDRAWREPAIR": return "图纸修复";
                case "CHSCAN": return "图框诊断";
                case "CHESTIMATE": return "文件夹估价";
                case "CHWEBSITE": return "访问软件官网";
                case "CHABOUT": return "使用帮助";
                default: return command;
            }
        }

        private static void RepairMenuMacro(object item, string command)
        {
            string expected = BuildMacro(command);
            string current = Convert.ToString(TryGet(item, "Macro"), System.Globalization.CultureInfo.InvariantCulture);
            // Writes only when the macro differs, so an already correct item costs no COM write.
            if (!string.Equals(current, expected, StringComparison.Ordinal)) Set(item, "Macro", expected);
        }

        private static void AddSeparator(object menu)
        {
            int position = ToInt(Get(menu, "Count")) + 1;
            Call(menu, "AddSeparator", position);
        }

        // AutoCAD menu objects are late-bound COM objects.
        private static object Get(object target, string property)
        {
            // IgnoreCase lets member names match regardless of case; a failure inside the COM
            // member surfaces as TargetInvocationException.
            return target.GetType().InvokeMember(property, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, target, null, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static object TryGet(object target, string property)
        {
            // Any failure yields null, which Convert.ToString turns into an empty string for the
            // callers' name and label checks.
            try { return Get(target, property); }
            catch { return null; }
        }
        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().InvokeMember(method, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, target, args, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().InvokeMember(property, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty, null, target, new[] { value }, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null value converts to 0 and false; a non-numeric or non-boolean value throws.
        /// </summary>
        private static int ToInt(object value) { return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); }
        private static bool ToBool(object value) { return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture); }
    }
}
