/*
 * Collects every FrameworkElement below a given element in the WPF visual tree whose Tag equals a
 * string, depth-first with each parent listed before its descendants, excluding the starting
 * element.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AppWriter.Extensions
{
    public static class FrameworkElementExtensions
    {
        public static List<FrameworkElement> FindDescendantsByTag(this FrameworkElement element, string tag)
        {
            var elements = new List<FrameworkElement>();

            var count = VisualTreeHelper.GetChildrenCount(element);

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(element, i);
                    // Children that are not FrameworkElements are skipped along with their whole
                    // subtrees, so matches beneath them are never found.
                    if (typeof(FrameworkElement).IsAssignableFrom(child.GetType()))
                    {
                        // The cast needs Tag to be null or a string, and a null tag argument
                        // matches elements whose Tag is null.
                        if ((string)((FrameworkElement)child).Tag == tag)
                        {
                            elements.Add((FrameworkElement)child);
                        }

                        elements.AddRange(FindDescendantsByTag((FrameworkElement)child, tag));
                    }
                }
            }

            return elements;
        }
    }
}
