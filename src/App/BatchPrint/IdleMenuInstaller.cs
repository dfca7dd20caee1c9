/*
 * Puts the plug-in's pull-down menu on the AutoCAD menu bar through late-bound reflection calls on
 * the COM application object, retrying from the Idle event until an attempt finishes. Start
 * subscribes to Idle and tries at once, OnIdle allows one try every 3 seconds, and ForceRun tries
 * immediately. Every try goes through Attempt, which blocks overlapping runs and logs exceptions
 * with repeats suppressed, and then through TryInstallMenu, which finds or creates the menu,
 * repairs it and inserts it into the menu bar. A false result asks for another try and a true
 * result stops listening, while the shared _stage field names the step that failed.
 */
using System;
using System.Reflection;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// Adds the plug-in's pull-down menu to the AutoCAD menu bar from the Idle event.
    /// When the menu already exists its item labels and macros are repaired instead.
    /// </summary>
    internal static class IdleMenuInstaller
    {
        /// <summary>
        /// Keeps Start and Stop from attaching or detaching the Idle handler twice.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Set while an attempt runs, so a nested or overlapping call to Attempt returns false
        /// instead of running the install a second time.
        /// </summary>
        private static bool _processing;
        /// <summary>
        /// Earliest UTC time at which the Idle handler may try again; MinValue lets the next Idle
        /// event try at once.
        /// </summary>
        private static DateTime _nextCommandAttemptUtc = DateTime.MinValue;

        // De-dup repeated identical failures so the log does not get one entry per attempt.
        private static string _lastState = string.Empty;
        /// <summary>
        /// Time at which the current _lastState was logged, so the same failure can be logged again
        /// after 10 minutes.
        /// </summary>
        private static DateTime _lastStateUtc = DateTime.MinValue;

        // The step that was running when an attempt failed.
        private static string _stage = LazyStrings.LookupString1228();

        /// <summary>Begins listening on the Idle event and makes a first attempt.</summary>
        public static void Start()
        {
            if (!_subscribed)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _subscribed = true;
            }

            // An immediate attempt is made here, so the menu can appear without waiting for the
            // first Idle event; the Idle handler covers the case where the application object is
            // not ready yet. A true result ends the Idle attempts as it does there.
            if (Attempt(LazyStrings.LookupString1226())) Stop();
        }

        /// <summary>Stops listening on the Idle event.</summary>
        public static void Stop()
        {
            if (!_subscribed) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _subscribed = false;
        }

        /// <summary>Makes an attempt right away, ignoring the Idle throttle.</summary>
        public static bool ForceRun()
        {
            // Clearing the throttle also lets the next Idle event try at once; a true result here
            // leaves the Idle handler subscribed.
            _nextCommandAttemptUtc = DateTime.MinValue;
            return Attempt(LazyStrings.LookupString1227());
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Example: an attempt at 12.0 s sets the next allowed time to 15.0 s, so Idle events
            // in between return here.
            if (DateTime.UtcNow < _nextCommandAttemptUtc) return;

            // The next time is set before the attempt, so a slow or failing attempt still waits 3
            // seconds before the next one.
            _nextCommandAttemptUtc = DateTime.UtcNow.AddSeconds(3);
            // True means the menu is in place or retrying won't cure the failure: no more attempts.
            if (Attempt(LazyStrings.LookupString1228())) Stop();
        }

        private static bool Attempt(string eventRef)
        {
            // The caller gets false, meaning "try later", rather than waiting for the running
            // attempt.
            if (_processing) return false;
            try
            {
                _processing = true;
                bool handled = TryInstallMenu();
                // Success clears the remembered failure, so a later recurrence of that failure is
                // logged again.
                if (handled) _lastState = string.Empty;
                return handled;
            }
            catch (Exception ex)
            {
                // A TargetInvocationException wrapper hides the real cause - unwrap it so
                // the log shows the actual reason.
                Exception inner = (ex is TargetInvocationException && ex.InnerException != null)
                    ? ex.InnerException
                    : ex;

                // The signature joins stage, exception type name and message with the
                // LookupString963 separator; two failures count as the same only when all three
                // match.
                string signature = _stage + LazyStrings.LookupString963()
                    + inner.GetType().Name + LazyStrings.LookupString963() + inner.Message;

                // Log each distinct failure once, repeating it at most every 10 minutes.
                if (!string.Equals(signature, _lastState, StringComparison.Ordinal)
                    || DateTime.UtcNow - _lastStateUtc > TimeSpan.FromMinutes(10))
                {
                    _lastState = signature;
                    _lastStateUtc = DateTime.UtcNow;
                    LicenseService.WriteLog(LazyStrings.GetString86(), eventRef + LazyStrings.LookupString1229(), signature);
                }

                // Exceptions from unguarded steps end up here and return false, so the Idle
                // handler keeps retrying.
                return false;
            }
            finally
            {
                // Cleared in finally so that an exception cannot block every later attempt.
                _processing = false;
            }
        }

        /// <summary>
        /// Returns false while AutoCAD is not ready (no application object, no menu groups, no menu
        /// collection) so the caller retries. Returns true once the menu is in place, or when a
        /// guarded step fails and has been logged, which ends further tries. Each step first
        /// records its name in _stage for Attempt's failure log.
        /// </summary>
        private static bool TryInstallMenu()
        {
            _stage = LazyStrings.LookupString1230();
            object app = Application.AcadApplication;
            if (app == null) return false;

            _stage = LazyStrings.LookupString1231();
            object menuGroups;
            try
            {
                menuGroups = GetProperty(app, LazyStrings.LookupString1232());
                // ConvertToInt gives 0 for a null count, so a missing or empty group list is
                // treated as not ready yet.
                if (menuGroups == null || ConvertToInt(GetProperty(menuGroups, LazyStrings.LookupString1233())) == 0)
                    return false;
            }
            catch (Exception ex)
            {
                LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString193(), DescribeException(ex));
                // The failure is logged and reported as handled, so no further Idle attempts are
                // made.
                return true;
            }

            _stage = LazyStrings.LookupString1234();
            // Only the first menu group is used. This call and the next one are outside any try,
            // so their failures reach Attempt and lead to a retry.
            object menuGroup = InvokeMember(menuGroups, LazyStrings.LookupString1235(), 0);

            _stage = LazyStrings.LookupString1236();
            object menus = GetProperty(menuGroup, LazyStrings.LookupString1237());
            if (menus == null) return false;

            _stage = LazyStrings.LookupString1238();
            object menu = FindMenu(menus);
            // Records whether the menu was built in this attempt; it selects the log entry at the
            // end.
            bool created = menu == null;
            if (created)
            {
                menu = InvokeMember(menus, LazyStrings.LookupString1239(), LazyStrings.LoadString628());
                // A new menu gets the full item list, while an existing one is repaired instead,
                // so items are not added twice.
                PopulateMenu(menu);
            }
            else
            {
                _stage = LazyStrings.LookupString1240();
                try
                {
                    string name = Convert.ToString(GetProperty(menu, LazyStrings.LookupString1241()), System.Globalization.CultureInfo.InvariantCulture);
                    // The name is written only when it differs, which leaves a correctly named
                    // menu untouched.
                    if (!string.Equals(name, LazyStrings.LoadString628(), StringComparison.Ordinal))
                        SetProperty(menu, LazyStrings.LookupString1241(), LazyStrings.LoadString628());
                }
                catch (Exception ex)
                {
                    LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString193(), DescribeException(ex));
                    return true;
                }

                _stage = LazyStrings.LookupString1242();
                try
                {
                    // A repair failure is only logged; the attempt still goes on to check the menu
                    // bar.
                    RepairMenu(menu);
                }
                catch (Exception ex)
                {
                    LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.LookupString1243(), DescribeException(ex));
                }
            }

            _stage = LazyStrings.LookupString1244();
            bool onMenuBar;
            try
            {
                // ConvertToBool turns a null result into false, which leads to inserting the menu.
                onMenuBar = ConvertToBool(GetProperty(menu, LazyStrings.LookupString1245()));
            }
            catch (Exception ex)
            {
                LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString193(), DescribeException(ex));
                return true;
            }

            if (!onMenuBar)
            {
                _stage = LazyStrings.LookupString1246();
                try
                {
                    string name = Convert.ToString(GetProperty(menu, LazyStrings.LookupString1241()), System.Globalization.CultureInfo.InvariantCulture);
                    // The insert call passes the name as read back from the menu, followed by an
                    // empty string.
                    InvokeMember(menus, LazyStrings.LookupString1247(), name, string.Empty);
                }
                catch (Exception first)
                {
                    // Retry once with a freshly read menu collection.
                    try
                    {
                        // The collection and menu are looked up again in case the earlier
                        // references no longer work. If the menu cannot be found again, the first
                        // exception is rethrown and then logged by the catch below.
                        object retryMenus = GetProperty(menuGroup, LazyStrings.LookupString1237());
                        object retryMenu = retryMenus == null ? null : FindMenu(retryMenus);
                        if (retryMenu == null) throw first;

                        string name = Convert.ToString(GetProperty(retryMenu, LazyStrings.LookupString1241()), System.Globalization.CultureInfo.InvariantCulture);
                        InvokeMember(retryMenus, LazyStrings.LookupString1247(), name, string.Empty);
                        // Even after a successful retry, the first failure is logged under
                        // LookupString1248 so that it stays visible.
                        LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.LookupString1248(), DescribeException(first));
                    }
                    catch (Exception second)
                    {
                        LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString193(), DescribeException(second));
                        return true;
                    }
                }
            }

            // A menu that already existed and was already on the bar gets no log entry.
            if (created)
                LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.LookupString1249(), LazyStrings.LoadString628());
            else if (!onMenuBar)
                LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.LookupString1250(), LazyStrings.LoadString628());
            return true;
        }

        // Returns the plug-in's own menu from the collection, or null when none exists.
        private static object FindMenu(object menus)
        {
            // Items are read by zero-based index from 0 to Count - 1, with Count read once before
            // the loop.
            int count = ConvertToInt(GetProperty(menus, LazyStrings.LookupString1233()));
            for (int i = 0; i < count; i++)
            {
                try
                {
                    object menu = InvokeMember(menus, LazyStrings.LookupString1235(), i);
                    // The name comes from the LookupString1251 property. When that is empty, the
                    // LookupString1241 property is used with LookupString1252 removed.
                    string name = Convert.ToString(TryGetProperty(menu, LazyStrings.LookupString1251()), System.Globalization.CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(name))
                        name = Convert.ToString(TryGetProperty(menu, LazyStrings.LookupString1241()), System.Globalization.CultureInfo.InvariantCulture)?.Replace(LazyStrings.LookupString1252(), string.Empty);

                    // A matching name is not enough on its own: the menu must also hold one of the
                    // plug-in's items. A same-named menu without them is passed over, which leads
                    // TryInstallMenu to create a new one.
                    if ((string.Equals(name, LazyStrings.LoadString628(), StringComparison.Ordinal)
                            || string.Equals(name, LazyStrings.GetString110(), StringComparison.Ordinal))
                        && HasOwnItems(menu))
                        return menu;
                }
                catch
                {
                    // An unreadable menu is skipped.
                }
            }
            return null;
        }

        private static void PopulateMenu(object menu)
        {
            // Items are appended in call order, so this order is the order on the menu. Each
            // label/command pair must match CanonicalLabel, which RepairMenu uses to bring
            // existing menus in line with this list.
            AddMenuItem(menu, LazyStrings.LookupString1253(), LazyStrings.LookupString1254());
            AddMenuItem(menu, LazyStrings.LookupString1255(), LazyStrings.LookupString1256());
            AddSeparator(menu);
            AddMenuItem(menu, LazyStrings.LookupString1257(), LazyStrings.LookupString1258());
            AddMenuItem(menu, LazyStrings.LookupString1259(), LazyStrings.LookupString1260());
            AddMenuItem(menu, LazyStrings.GetString37(), LazyStrings.LookupString1261());
            AddMenuItem(menu, LazyStrings.GetString96(), LazyStrings.LookupString1262());
            AddMenuItem(menu, LazyStrings.GetString41(), LazyStrings.LookupString1263());
            AddMenuItem(menu, LazyStrings.GetString19(), LazyStrings.LookupString1264());
            AddSeparator(menu);
            AddMenuItem(menu, LazyStrings.LookupString1265(), LazyStrings.LookupString1266());
            AddMenuItem(menu, LazyStrings.LoadString603(), LazyStrings.LookupString1267());
        }

        // True when the menu holds one of the plug-in's own items.
        private static bool HasOwnItems(object menu)
        {
            // Count is read again on every pass of the loop.
            for (int i = 0; i < ConvertToInt(GetProperty(menu, LazyStrings.LookupString1233())); i++)
            {
                try
                {
                    object item = InvokeMember(menu, LazyStrings.LookupString1235(), i);
                    string macro = (Convert.ToString(TryGetProperty(item, LazyStrings.LookupString1268()), System.Globalization.CultureInfo.InvariantCulture)
                        ?? LazyStrings.GetString42()).Trim();
                    string label = (Convert.ToString(TryGetProperty(item, LazyStrings.LookupString1269()), System.Globalization.CultureInfo.InvariantCulture)
                        ?? LazyStrings.GetString42()).Replace(LazyStrings.LookupString1252(), LazyStrings.GetString42());

                    bool knownLabel = label == LazyStrings.GetString93()
                        || label == LazyStrings.LookupString1270()
                        || label == LazyStrings.LookupString1253()
                        || label == LazyStrings.LookupString1255();
                    // Macros are matched by their ending and without regard to case, so any text
                    // that BuildMacro puts before the command does not affect the match.
                    bool knownMacro = macro.EndsWith(LazyStrings.LookupString1254(), StringComparison.OrdinalIgnoreCase)
                        || macro.EndsWith(LazyStrings.LookupString1271(), StringComparison.OrdinalIgnoreCase)
                        || macro.EndsWith(LazyStrings.LookupString1256(), StringComparison.OrdinalIgnoreCase);
                    // An item counts only when both its label and its macro are recognized.
                    if (knownLabel && knownMacro) return true;
                }
                catch
                {
                    // An unreadable item is skipped.
                }
            }
            return false;
        }

        private static void AddMenuItem(object menu, string label, string command)
        {
            // One past the current count is passed as the index; for example, with 3 items the
            // index is 4.
            int index = ConvertToInt(GetProperty(menu, LazyStrings.LookupString1233())) + 1;
            InvokeMember(menu, LazyStrings.LookupString1272(), index, label, BuildMacro(command));
        }

        private static string BuildMacro(string command)
        {
            // The macro is LookupString1273, then the command, then GetString78; EnsureMacro
            // compares against this same text.
            return LazyStrings.LookupString1273() + command + LazyStrings.GetString78();
        }

        // Brings labels and macros of an existing menu up to date and adds the last item when missing.
        private static void RepairMenu(object menu)
        {
            bool hasLastItem = false;
            // Count is read once before the loop, so an item appended afterwards is not visited.
            int count = ConvertToInt(GetProperty(menu, LazyStrings.LookupString1233()));
            for (int i = 0; i < count; i++)
            {
                try
                {
                    object item = InvokeMember(menu, LazyStrings.LookupString1235(), i);
                    string label = (Convert.ToString(TryGetProperty(item, LazyStrings.LookupString1269()), System.Globalization.CultureInfo.InvariantCulture)
                        ?? LazyStrings.GetString42()).Replace(LazyStrings.LookupString1252(), LazyStrings.GetString42());
                    string command = CommandForLabel(label);
                    // Items whose label maps to no command are not the plug-in's and are left
                    // alone.
                    if (string.IsNullOrEmpty(command)) continue;

                    if (string.Equals(command, LazyStrings.LookupString1266(), StringComparison.Ordinal)) hasLastItem = true;

                    // Example: a label equal to LookupString1274 maps to command LookupString1260,
                    // whose canonical label is LookupString1259, so the label is rewritten.
                    string canonical = CanonicalLabel(command);
                    if (!string.Equals(label, canonical, StringComparison.Ordinal))
                        SetProperty(item, LazyStrings.LookupString1269(), canonical);
                    EnsureMacro(item, command);
                }
                catch (Exception ex)
                {
                    // A failing item is logged and the loop moves on to the next item.
                    LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.LookupString1243(), DescribeException(ex));
                }
            }

            // The LookupString1265 item is appended only when no existing item maps to its
            // command.
            if (!hasLastItem)
            {
                try
                {
                    AddMenuItem(menu, LazyStrings.LookupString1265(), LazyStrings.LookupString1266());
                }
                catch (Exception ex)
                {
                    LicenseService.WriteLog(LazyStrings.GetString86(), LazyStrings.GetString193(), DescribeException(ex));
                }
            }
        }

        private static string DescribeException(Exception ex)
        {
            // Unwraps one level of TargetInvocationException, the same way Attempt does.
            Exception inner = (ex is TargetInvocationException && ex.InnerException != null)
                ? ex.InnerException
                : ex;
            return inner.GetType().Name + LazyStrings.LookupString963() + inner.Message;
        }

        // Maps a current or older item label to its command; null when the label is not ours.
        private static string CommandForLabel(string label)
        {
            // An older label and a current label lead to the same command. This table must stay in
            // step with CanonicalLabel and PopulateMenu.
            if (label == LazyStrings.GetString93() || label == LazyStrings.LookupString1253())
                return LazyStrings.LookupString1254();
            if (label == LazyStrings.LookupString1270() || label == LazyStrings.LookupString1255())
                return LazyStrings.LookupString1256();
            if (label == LazyStrings.LookupString1257())
                return LazyStrings.LookupString1258();
            if (label == LazyStrings.LookupString1274() || label == LazyStrings.LookupString1259())
                return LazyStrings.LookupString1260();
            if (label == LazyStrings.GetString37())
                return LazyStrings.LookupString1261();
            if (label == LazyStrings.GetString96())
                return LazyStrings.LookupString1262();
            if (label == LazyStrings.GetString41())
                return LazyStrings.LookupString1263();
            if (label == LazyStrings.GetString19())
                return LazyStrings.LookupString1264();
            if (label == LazyStrings.LookupString1265())
                return LazyStrings.LookupString1266();
            if (label == LazyStrings.LookupString1275() || label == LazyStrings.LoadString603())
                return LazyStrings.LookupString1267();
            return null;
        }

        // Maps a command to the label its menu item should carry.
        private static string CanonicalLabel(string command)
        {
            if (command == LazyStrings.LookupString1254()) return LazyStrings.LookupString1253();
            if (command == LazyStrings.LookupString1256()) return LazyStrings.LookupString1255();
            if (command == LazyStrings.LookupString1258()) return LazyStrings.LookupString1257();
            if (command == LazyStrings.LookupString1260()) return LazyStrings.LookupString1259();
            if (command == LazyStrings.LookupString1261()) return LazyStrings.GetString37();
            if (command == LazyStrings.LookupString1262()) return LazyStrings.GetString96();
            if (command == LazyStrings.LookupString1263()) return LazyStrings.GetString41();
            if (command == LazyStrings.LookupString1264()) return LazyStrings.GetString19();
            if (command == LazyStrings.LookupString1266()) return LazyStrings.LookupString1265();
            if (command == LazyStrings.LookupString1267()) return LazyStrings.LoadString603();
            // An unknown command is returned unchanged; RepairMenu passes only commands that come
            // from CommandForLabel.
            return command;
        }

        private static void EnsureMacro(object item, string command)
        {
            string expected = BuildMacro(command);
            string current = Convert.ToString(TryGetProperty(item, LazyStrings.LookupString1268()), System.Globalization.CultureInfo.InvariantCulture);
            // Writing only when the macro differs leaves up-to-date items untouched on repeated
            // repairs.
            if (!string.Equals(current, expected, StringComparison.Ordinal))
                SetProperty(item, LazyStrings.LookupString1268(), expected);
        }

        private static void AddSeparator(object menu)
        {
            int index = ConvertToInt(GetProperty(menu, LazyStrings.LookupString1233())) + 1;
            // Uses the same one-past-count index as AddMenuItem, so the separator lands after the
            // items added so far.
            InvokeMember(menu, LazyStrings.LookupString1276(), index);
        }

        private static object GetProperty(object target, string name)
        {
            // Reads a property late-bound on the COM object, with member names matched without
            // regard to case. Exceptions thrown by the member arrive wrapped in
            // TargetInvocationException, which DescribeException unwraps.
            return target.GetType().InvokeMember(
                name,
                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                null, target, null, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static object TryGetProperty(object target, string name)
        {
            try
            {
                return GetProperty(target, name);
            }
            catch
            {
                // Any failure gives null, and Convert.ToString turns that null into an empty
                // string for the callers.
                return null;
            }
        }

        private static object InvokeMember(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(
                name,
                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                null, target, args, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(
                name,
                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty,
                null, target, new[] { value }, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int ConvertToInt(object value)
        {
            // Convert.ToInt32 returns 0 for null, so a missing Count behaves like an empty
            // collection.
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool ConvertToBool(object value)
        {
            // Convert.ToBoolean returns false for null.
            return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
