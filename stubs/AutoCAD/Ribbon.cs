// Stand-in for the CAD host's ribbon (Autodesk.Windows), written from the plug-in's callers. The stand-in host has
// no ribbon, so ComponentManager.Ribbon is null and the plug-in's ribbon code retries later and adds nothing; the
// types are here for the code that builds tabs, panels and buttons. It is not the host's code.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host's ribbon; null, since the stand-in host shows none.</summary>
        public static RibbonControl Ribbon => null;

        /// <summary>Raised when the ribbon creates an item; never raised here, as there is no ribbon.</summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized { add { } remove { } }
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public enum RibbonItemSize
    {
        Standard,
        Large,
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }

        // WPF values are kept in fields of type object, so that loading the class does not need WPF (Mono has none).
        private object image, largeImage;

        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        public ImageSource LargeImage { get => (ImageSource)largeImage; set => largeImage = value; }
    }

    public class RibbonButton : RibbonItem
    {
        private object orientation;

        public Orientation Orientation { get => (Orientation)(orientation ?? default(Orientation)); set => orientation = value; }
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }
}
