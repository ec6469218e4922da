// Stand-in for ActiproSoftware's WPF docking controls, which no package registry serves. It holds
// only what SolvoVio's MainWindow uses: docking windows are WPF tab items in tab controls, a
// floated tool window is a plain WPF window, and the open, active and floating flags are kept as
// state. Drawing is left to WPF's own base controls.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Docking.Primitives;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/docking", "ActiproSoftware.Windows.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/shared", "ActiproSoftware.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/syntaxeditor", "ActiproSoftware.Windows.Controls.SyntaxEditor")]

namespace ActiproSoftware.Windows.Controls.Docking.Primitives
{
    /// <summary>A docking window: a tab of its container, or the content of a floating window.</summary>
    public abstract class DockingWindow : TabItem
    {
        private readonly DockSite dockSite;
        private Window floatingWindow;

        protected DockingWindow()
        {
        }

        protected DockingWindow(DockSite dockSite, string name, string title, ImageSource image, object content)
        {
            this.dockSite = dockSite;
            if (name != null) Name = name;
            Title = title;
            // A content element can have one parent only: it leaves the window that showed it.
            if (content is FrameworkElement element && element.Parent is ContentControl oldParent)
                oldParent.Content = null;
            Content = content;
        }

        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public bool CanClose { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        /// <summary>Whether this is the window that its dock site activated last.</summary>
        public bool IsActive { get { return dockSite != null && dockSite.ActiveWindow == this; } }
        public bool IsFloating { get { return floatingWindow != null; } }
        public SizeToContentModes SizeToContentModes { get; set; }

        /// <summary>
        /// Opens the window in its dock site's container of its kind, shows and selects it, and
        /// makes it the site's active window.
        /// </summary>
        public void Activate()
        {
            if (!IsFloating && Parent == null && dockSite != null)
                dockSite.FindContainer(this)?.Items.Add(this);
            if (Parent is ItemsControl container)
                container.Visibility = Visibility.Visible;
            IsOpen = true;
            IsSelected = true;
            if (dockSite != null)
                dockSite.ActiveWindow = this;
        }

        public void Close()
        {
            if (Parent is ItemsControl container)
                container.Items.Remove(this);
            if (floatingWindow != null)
            {
                Window window = floatingWindow;
                floatingWindow = null;
                window.Content = null;
                window.Close();
            }
            IsOpen = false;
            if (IsActive)
                dockSite.ActiveWindow = null;
        }

        /// <summary>Shows the content in a window of its own at the given screen point.</summary>
        public void Float(Point location)
        {
            if (Parent is ItemsControl container)
                container.Items.Remove(this);
            object content = Content;
            Content = null;
            floatingWindow = new Window
            {
                Title = Title,
                Left = location.X,
                Top = location.Y,
                Content = content,
                SizeToContent = SizeToContentModes.HasFlag(SizeToContentModes.Floating) ? SizeToContent.WidthAndHeight : SizeToContent.Manual,
                Owner = Application.Current?.MainWindow,
                ShowInTaskbar = false
            };
            floatingWindow.Closed += (s, e) => floatingWindow = null;
            // Keys pressed in the floating window reach the docking window's own KeyDown handlers.
            floatingWindow.KeyDown += (s, e) => RaiseEvent(new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = Keyboard.KeyDownEvent });
            floatingWindow.Show();
            IsOpen = true;
        }
    }

    /// <summary>A tab control of docking windows.</summary>
    public abstract class DockingWindowContainerBase : TabControl
    {
        public DockingWindow SelectedWindow
        {
            get { return SelectedItem as DockingWindow; }
            set { SelectedItem = value; }
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    /// <summary>Named by a using line of MainWindow; nothing of it is used.</summary>
    public class DockSiteLayoutSerializer
    {
    }
}

namespace ActiproSoftware.Windows.Controls.Docking
{
    [Flags]
    public enum SizeToContentModes
    {
        None = 0,
        Floating = 1
    }

    public class DockSite : ContentControl
    {
        internal DockingWindow ActiveWindow { get; set; }

        /// <summary>The first container under this site that holds windows of the given kind.</summary>
        internal ItemsControl FindContainer(DockingWindow window)
        {
            Type kind = window is DocumentWindow ? typeof(TabbedMdiContainer) : typeof(ToolWindowContainer);
            return Descendants(this).FirstOrDefault(kind.IsInstanceOfType) as ItemsControl;
        }

        private static System.Collections.Generic.IEnumerable<object> Descendants(object parent)
        {
            if (!(parent is DependencyObject node)) yield break;
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                yield return child;
                foreach (object grandChild in Descendants(child))
                    yield return grandChild;
            }
        }
    }

    /// <summary>Lays its children out side by side (Horizontal) or one above another (Vertical).</summary>
    public class SplitContainer : UniformGrid
    {
        private Orientation orientation;

        public SplitContainer()
        {
            Rows = 1;
        }

        public Orientation Orientation
        {
            get { return orientation; }
            set
            {
                orientation = value;
                Rows = value == Orientation.Horizontal ? 1 : 0;
                Columns = value == Orientation.Vertical ? 1 : 0;
            }
        }
    }

    public class Workspace : ContentControl
    {
    }

    public class TabbedMdiHost : ContentControl
    {
        /// <summary>The selected document window of the host's container.</summary>
        public DockingWindow PrimaryWindow
        {
            get { return (Content as TabbedMdiContainer)?.SelectedWindow; }
        }
    }

    public class TabbedMdiContainer : DockingWindowContainerBase
    {
    }

    public class ToolWindowContainer : DockingWindowContainerBase
    {
    }

    public class ToolWindow : DockingWindow
    {
        public ToolWindow()
        {
        }

        public ToolWindow(DockSite dockSite, string name, string title, ImageSource image, object content)
            : base(dockSite, name, title, image, content)
        {
        }

        public bool CanDock { get; set; } = true;
        public bool CanBecomeDocument { get; set; } = true;
        public bool HasOptionsButton { get; set; } = true;
        public bool CanStandardMdiMinimize { get; set; } = true;
        public bool CanStandardMdiMaximize { get; set; } = true;
    }

    public class DocumentWindow : DockingWindow
    {
        public DocumentWindow()
        {
        }

        public DocumentWindow(DockSite dockSite, string name, string title, ImageSource image, object content)
            : base(dockSite, name, title, image, content)
        {
        }
    }
}
