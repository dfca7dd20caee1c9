// Stand-in for the CAD host's application API (Autodesk.AutoCAD.ApplicationServices and .Core), written from the
// plug-in's callers: the open documents, the Idle event (raised by the stand-in host's message loop), system
// variables, alerts written to standard output and modeless WinForms windows. It is not the host's code.
using System;
using System.IO;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The drawing window: the stand-in host has none, so focusing it does nothing.</summary>
        public static Windows.Window MainWindow { get; } = new Windows.Window();

        /// <summary>Raised by the host whenever its message loop has nothing else to do.</summary>
        public static event EventHandler Idle;

        /// <summary>Called by the stand-in host's message loop when it is idle.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) => SystemVariables.Get(name);

        public static void SetSystemVariable(string name, object value) => SystemVariables.Set(name, value);

        /// <summary>The stand-in host has no dialogs of its own: the alert is written to standard output.</summary>
        public static void ShowAlertDialog(string message) => Console.Out.WriteLine(message);

        /// <summary>Nothing is drawn, so there is no screen to bring up to date.</summary>
        public static void UpdateScreen() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as <see cref="Core.Application"/>, plus the members that need the UI.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Windows.Window MainWindow => Core.Application.MainWindow;

        public static event EventHandler Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

        /// <summary>Shows the form without blocking; it lives in the host's message loop.</summary>
        public static void ShowModelessDialog(Form form) => form.Show();

        /// <summary>The late-bound application object (menus, preferences) that the plug-in reaches by reflection.</summary>
        public static object AcadApplication { get; } = new Interop.AcadApplication();
    }

    /// <summary>The host's system variables: a fixed table of names, some of them read-only or worked out on each read.</summary>
    internal static class SystemVariables
    {
        // The settable ones: current value and the allowed range.
        private static readonly System.Collections.Generic.Dictionary<string, (short Value, short Min, short Max)> Settable =
            new System.Collections.Generic.Dictionary<string, (short, short, short)>(StringComparer.OrdinalIgnoreCase)
            {
                ["FILEDIA"] = (1, 0, 1),
                ["CMDDIA"] = (1, 0, 1),
                ["BACKGROUNDPLOT"] = (2, 0, 3),
            };

        /// <summary>The profile's roaming folder: Plotters (devices), Plotters/Plot Styles and Support live under it.</summary>
        internal static string RoamingRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadHostStandIn") + Path.DirectorySeparatorChar;

        /// <summary>Where the plotter configurations (*.pc3) are: each one is a plot device.</summary>
        internal static string PlotterFolder => Path.Combine(RoamingRoot, "Plotters");

        /// <summary>Where the plot style tables (*.ctb, *.stb) are.</summary>
        internal static string PlotStyleFolder => Path.Combine(PlotterFolder, "Plot Styles");

        public static object Get(string name)
        {
            switch ((name ?? "").ToUpperInvariant())
            {
                case "ROAMABLEROOTPREFIX": return RoamingRoot;
                case "ACADPREFIX": return Path.Combine(RoamingRoot, "Support") + Path.DirectorySeparatorChar;
                case "DBMOD": return (short)(Core.Application.DocumentManager.MdiActiveDocument?.IsModified == true ? 1 : 0);
            }
            if (name != null && Settable.TryGetValue(name, out var setting)) return setting.Value;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable: " + name);
        }

        public static void Set(string name, object value)
        {
            if (name == null || !Settable.ContainsKey(name))
            {
                Get(name);
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "System variable is read-only: " + name);
            }
            var setting = Settable[name];
            short number = Convert.ToInt16(value);
            if (number < setting.Min || number > setting.Max)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name + " takes " + setting.Min + " to " + setting.Max);
            Settable[name] = (number, setting.Min, setting.Max);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public sealed class Window
    {
        public void Focus() { }
    }
}
