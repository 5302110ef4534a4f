/*
 * Extends WPF's visual ancestry tests so the other object may also be a FrameworkContentElement,
 * which is not a Visual. For such content, both methods climb logical Parent links to the first
 * non-content parent and test that host against the visual. An object equal to the visual counts
 * as related, and anything else returns false.
 */
using System.Windows;
using System.Windows.Media;

namespace AppWriter.Extensions
{
    public static class VisualExtensions
    {
        public static bool IsAncestorOf(this Visual ancestor, object element)
        {
            if (ancestor == element)
            {
                return true;
            }

            if (element is Visual)
            {
                // C# prefers the instance method Visual.IsAncestorOf over this extension, so this
                // calls WPF's built-in test instead of recursing.
                return ancestor.IsAncestorOf(element as Visual);
            }

            if (element is FrameworkContentElement)
            {
                var contentElement = element as FrameworkContentElement;
                // The climb stops at the first parent that isn't a FrameworkContentElement, which
                // may be null.
                while (contentElement.Parent is FrameworkContentElement)
                {
                    contentElement = (FrameworkContentElement) contentElement.Parent;
                }

                if (ancestor == contentElement.Parent)
                {
                    return true;
                }

                // A null or non-Visual host falls through to false.
                if (contentElement.Parent is Visual)
                {
                    return ancestor.IsAncestorOf(contentElement.Parent as Visual);
                }
            }

            return false;
        }

        public static bool IsDescendantOf(this Visual ancestor, object element)
        {
            if (ancestor == element)
            {
                return true;
            }

            if (element is Visual)
            {
                // This asks the same relation as IsAncestorOf, whether element lies below the
                // visual, but from the element's side.
                return (element as Visual).IsDescendantOf(ancestor);
            }

            if (element is FrameworkContentElement)
            {
                var contentElement = element as FrameworkContentElement;
                while (contentElement.Parent is FrameworkContentElement)
                {
                    contentElement = (FrameworkContentElement)contentElement.Parent;
                }

                if (ancestor == contentElement.Parent)
                {
                    return true;
                }

                if (contentElement.Parent is Visual)
                {
                    return (contentElement.Parent as Visual).IsDescendantOf(ancestor);
                }
            }

            return false;
        }
    }
}
