/*
 * Lists in the list box lb the text of every Control under the mouse pointer, including controls
 * inside open context menus and submenus. Those menus live in popups outside the page's visual
 * tree, so class handlers registered once in the static constructor record each opened or closed
 * menu popup in a static list. The handlers also attach or detach OnMouseMove on that popup's
 * child, so moving inside a menu refreshes the list too. Each refresh hit-tests the open popups
 * newest first, then the root visual, and drops duplicates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace SilverlightRadContextMenuCustomTheme
{
    public partial class MainPage : UserControl
    {
        static MainPage()
        {
            // The final true makes these handlers run even when the menu has already marked the
            // event handled.
            EventManager.RegisterClassHandler(typeof(MainPage), RadContextMenu.OpenedEvent, new RoutedEventHandler(ContextMenuOpened), true);
            EventManager.RegisterClassHandler(typeof(MainPage), RadContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenuClosed), true);
            EventManager.RegisterClassHandler(typeof(MainPage), RadMenuItem.SubmenuOpenedEvent, new RadRoutedEventHandler(SubmenuOpened), true);
            EventManager.RegisterClassHandler(typeof(MainPage), RadMenuItem.SubmenuClosedEvent, new RadRoutedEventHandler(SubmenuClosed), true);
        }

        public MainPage()
        {
            InitializeComponent();
            // This covers only the page's own tree; popup content gets the same handler from the
            // submenu and context menu handlers.
            this.MouseMove += OnMouseMove;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // A new collection is built on every move and assigned wholesale, replacing the
            // previous list rather than editing it.
            var list = new ObservableCollection<string>();
            var mousePosition = e.GetPosition(null);
            foreach (var item in GetElementsInScreenCoordinates<Control>(mousePosition))
            {
                list.Add(item.ToString());
            }

            this.lb.ItemsSource = list;
        }

        /// <summary>
        /// Looks up the part named PART_Popup in the namescope of the control's first visual child,
        /// normally its template root. It returns null for a null control, a control with no
        /// children, or a first child that is not a FrameworkElement.
        /// </summary>
        private Popup GetPopup(Control control)
        {
            if (control != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(control);
                if (childrenCount > 0)
                {
                    var child = VisualTreeHelper.GetChild(control, 0) as FrameworkElement;
                    if (child != null)
                    {
                        return child.FindName("PART_Popup") as Popup;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The list is static, so it is shared by every MainPage instance. Popups are appended in
        /// opening order, so the last entry is the most recently opened one.
        /// </summary>
        static IList<Popup> OpenedPopups = new List<Popup>();

        private static void SubmenuOpened(object sender, RadRoutedEventArgs e)
        {
            var mainPage = sender as MainPage;
            if (mainPage != null)
            {
                // OriginalSource is the control whose submenu opened; its template's popup holds
                // the submenu.
                var popup = mainPage.GetPopup(e.OriginalSource as Control);
                if (popup != null)
                {
                    OpenedPopups.Add(popup);
                    if (popup.Child != null)
                    {
                        popup.Child.MouseMove += mainPage.OnMouseMove;
                    }
                }
            }
        }

        private static void SubmenuClosed(object sender, RadRoutedEventArgs e)
        {
            var mainPage = sender as MainPage;
            if (mainPage != null)
            {
                var popup = mainPage.GetPopup(e.OriginalSource as Control);
                if (popup != null)
                {
                    // Remove drops only the first matching entry and does nothing if the popup was
                    // never added.
                    OpenedPopups.Remove(popup);
                    if (popup.Child != null)
                    {
                        popup.Child.MouseMove -= mainPage.OnMouseMove;
                    }
                }
            }
        }

        private static void ContextMenuClosed(object sender, RoutedEventArgs e)
        {
            var contextMenu = (e as RadRoutedEventArgs).Source as RadContextMenu;
            var mainPage = sender as MainPage;
            if (mainPage != null && contextMenu != null)
            {
                // A context menu's popup is its Parent, not a templated part, so GetPopup is not
                // used here.
                var popup = contextMenu.Parent as Popup;
                if (popup != null)
                {
                    OpenedPopups.Remove(popup);
                    if (popup.Child != null)
                    {
                        popup.Child.MouseMove -= mainPage.OnMouseMove;
                    }
                }
            }
        }

        private static void ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            var contextMenu = (e as RadRoutedEventArgs).Source as RadContextMenu;
            var mainPage = sender as MainPage;
            if (mainPage != null && contextMenu != null)
            {
                var popup = contextMenu.Parent as Popup;
                if (popup != null)
                {
                    OpenedPopups.Add(popup);
                    if (popup.Child != null)
                    {
                        popup.Child.MouseMove += mainPage.OnMouseMove;
                    }
                }
            }
        }

        private static IEnumerable<T> GetElementsInScreenCoordinates<T>(Point mousePosition) where T : UIElement
        {
            // Elements in open popups come before those in the main tree, and Distinct drops an
            // element reached through both.
            return GetElementsInScreenCoordinatesFromOpenedPopups<T>(mousePosition)
                                .Concat(Application.Current.RootVisual.GetElementsInHostCoordinates<T>(mousePosition))
                                .Distinct();
        }

        private static IEnumerable<T> GetElementsInScreenCoordinatesFromOpenedPopups<T>(Point mousePosition) where T : UIElement
        {
            // Reverse puts the newest, topmost popup first; a popup with a null Child yields
            // nothing.
            return OpenedPopups.Reverse<Popup>().SelectMany(p => p.Child.GetElementsInHostCoordinates<T>(mousePosition));
        }
    }
}
