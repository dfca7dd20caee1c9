// Stand-in for the CAD host's late-bound application object (menus and preferences), which the plug-in reaches
// through reflection: menu groups with popup menus and their items, and the profile's file paths. Written from
// the plug-in's callers; it is not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Interop
{
    internal sealed class AcadApplication
    {
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public AcadPreferences Preferences { get; } = new AcadPreferences();
    }

    internal sealed class AcadMenuGroups
    {
        private readonly List<AcadMenuGroup> groups = new List<AcadMenuGroup> { new AcadMenuGroup() };

        public int Count => groups.Count;
        public AcadMenuGroup Item(object index) => groups[Convert.ToInt32(index)];
    }

    internal sealed class AcadMenuGroup
    {
        public AcadPopupMenus Menus { get; } = new AcadPopupMenus();
    }

    /// <summary>The group's popup menus; those put on the menu bar show OnMenuBar true.</summary>
    internal sealed class AcadPopupMenus
    {
        private readonly List<AcadPopupMenu> menus = new List<AcadPopupMenu>();

        public int Count => menus.Count;
        public AcadPopupMenu Item(object index) => menus[Convert.ToInt32(index)];

        public AcadPopupMenu Add(string menuName)
        {
            var menu = new AcadPopupMenu { Name = menuName };
            menus.Add(menu);
            return menu;
        }

        public void InsertMenuInMenuBar(string menuName, object index)
        {
            AcadPopupMenu menu = menus.FirstOrDefault(m => m.Name == menuName)
                ?? throw new ArgumentException("No popup menu of that name: " + menuName);
            menu.OnMenuBar = true;
        }
    }

    internal sealed class AcadPopupMenu
    {
        private readonly List<AcadPopupMenuItem> items = new List<AcadPopupMenuItem>();

        public string Name { get; set; }

        /// <summary>The name without the ampersand that marks the access key.</summary>
        public string NameNoMnemonic => (Name ?? "").Replace("&", "");

        public bool OnMenuBar { get; internal set; }
        public int Count => items.Count;
        public AcadPopupMenuItem Item(object index) => items[Convert.ToInt32(index)];

        /// <summary>Inserts at the index; an index past the end appends.</summary>
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro) =>
            Insert(index, new AcadPopupMenuItem { Label = label, Macro = macro });

        public AcadPopupMenuItem AddSeparator(object index) => Insert(index, new AcadPopupMenuItem { Label = "", Macro = "" });

        private AcadPopupMenuItem Insert(object index, AcadPopupMenuItem item)
        {
            items.Insert(Math.Max(0, Math.Min(Convert.ToInt32(index), items.Count)), item);
            return item;
        }
    }

    internal sealed class AcadPopupMenuItem
    {
        public string Label { get; set; }
        public string Macro { get; set; }
    }

    internal sealed class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    /// <summary>The profile's folders, all under the roaming root (the ROAMABLEROOTPREFIX system variable).</summary>
    internal sealed class AcadPreferencesFiles
    {
        public string PrinterConfigPath => SystemVariables.PlotterFolder;
        public string PrinterDescPath => Path.Combine(SystemVariables.PlotterFolder, "PMP Files");
        public string PrinterStyleSheetPath => SystemVariables.PlotStyleFolder;
        public string SupportPath => (string)SystemVariables.Get("ACADPREFIX");
    }
}
