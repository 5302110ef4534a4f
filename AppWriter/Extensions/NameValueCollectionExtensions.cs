/*
 * Parses a query string into a NameValueCollection by splitting it on '&' and each pair at its
 * first '='.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace AppWriter.Extensions
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// Adds the name=value pairs of a query string (without its '?'), decoded when urlencoded is true.
        /// </summary>
        public static void FillFromString(this NameValueCollection collection, string query, bool urlencoded, Encoding encoding)
        {
            foreach (var pair in (query ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                // A pair without '=' is added under a null name with the whole pair as its value;
                // "a=b=c" gives name "a" and value "b=c".
                var name = index < 0 ? null : pair.Substring(0, index);
                var value = index < 0 ? pair : pair.Substring(index + 1);
                collection.Add(urlencoded && name != null ? HttpUtility.UrlDecode(name, encoding) : name, urlencoded ? HttpUtility.UrlDecode(value, encoding) : value);
            }
        }
    }
}
