/*
 * Searches a WPF visual tree for the first descendant of a given type.
 */
using System.Windows;
using System.Windows.Media;

using NLog;

namespace FenviNor.Views
{
    class ExpanderHeaderUtils
    {
        public static class VisTreeHelper
        {
            /// <summary>
            /// Depth-first search over the parent's children in index order: each child is tested
            /// before its own subtree, and the whole subtree of an earlier child is searched before
            /// a later sibling. The parent itself is never tested; a null parent or no match
            /// returns null.
            /// </summary>
            public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
            {
                if (parent == null)
                {
                    return null;
                }

                T foundChild = null;

                var childrenCount = VisualTreeHelper.GetChildrenCount(parent);

                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);

                    if (!(child is T childType))
                    {
                        foundChild = FindChild<T>(child);
                        if (foundChild == null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        foundChild = childType;
                    }
                    break;
                }

                return foundChild;

            }
        }
    }
}
