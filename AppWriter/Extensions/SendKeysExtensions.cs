/*
 * Wraps each SendKeys special character in braces, so "a+b" becomes "a{+}b" and "{" becomes "{{}".
 */
using System.Text.RegularExpressions;

namespace AppWriter.Extensions
{
    public static class SendKeysExtensions
    {
        public static string Escape(string s)
        {
            // From doc - SendKeys class:
            //     {+}  {^}  {%}  {~}  {(}  {)}  {{}  {}}
            return Regex.Replace(s, @"[+^%~(){}]", "{$0}");
        }
    }
}
