// Stand-in for the Odyssey ribbon controls (not on NuGet): a plain tab bar of titled button
// groups, with only the members that WinLibrarian's Window1 uses.
using System.Windows.Controls;
using System.Windows.Markup;

namespace Odyssey.Controls
{
    /// <summary>
    /// Holds the RibbonTabItems as tabs.
    /// </summary>
    public class RibbonBar : TabControl
    {
    }

    /// <summary>
    /// One tab: its Title is the header, its RibbonGroups stand side by side.
    /// </summary>
    [ContentProperty("Groups")]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel _Panel = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = _Panel;
        }

        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public UIElementCollection Groups
        {
            get { return _Panel.Children; }
        }
    }

    /// <summary>
    /// A titled box of controls, side by side.
    /// </summary>
    [ContentProperty("Items")]
    public class RibbonGroup : GroupBox
    {
        private readonly StackPanel _Panel = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonGroup()
        {
            Content = _Panel;
        }

        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public UIElementCollection Items
        {
            get { return _Panel.Children; }
        }
    }

    /// <summary>
    /// A button that takes no keyboard focus, so the list or tree keeps it.
    /// </summary>
    public class RibbonButton : Button
    {
        public RibbonButton()
        {
            Focusable = false;
            Margin = new System.Windows.Thickness(2);
        }
    }
}

namespace Odyssey.Controls.Classes
{
    public enum SkinId { Vista }

    /// <summary>
    /// Only remembers the chosen skin: the stand-in has one look.
    /// </summary>
    public static class SkinManager
    {
        public static SkinId SkinId { get; set; }
    }
}
