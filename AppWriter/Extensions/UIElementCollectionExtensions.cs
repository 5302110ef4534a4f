/*
 * Copies a UIElementCollection into a new List in enumeration order, so later adds or removes on
 * the collection don't change the returned list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AppWriter.Extensions
{
    public static class UIElementCollectionExtensions
    {
        public static List<UIElement> ToList(this UIElementCollection collection)
        {
            var result = new List<UIElement>();
            foreach (UIElement item in collection)
            {
                result.Add(item);
            }

            return result;
        }
    }
}
