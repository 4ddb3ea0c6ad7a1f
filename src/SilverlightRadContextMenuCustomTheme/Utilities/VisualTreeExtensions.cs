/*
 * Wraps Silverlight hit testing: it returns elements of type T under a host-coordinate point
 * within a subtree, or nothing for a null subtree.
 */
namespace SilverlightRadContextMenuCustomTheme
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;

    internal static class VisualTreeExtensions
    {
        internal static IEnumerable<T> GetElementsInHostCoordinates<T>(this UIElement subtree, Point position) where T : UIElement
        {
            if (subtree == null)
            {
                return Enumerable.Empty<T>();
            }

            // OfType skips hit elements of other types.
            return VisualTreeHelper.FindElementsInHostCoordinates(position, subtree).OfType<T>();
        }
    }
}
