/*
 * Regex-based conversion of HTML into plain text. StripHTML takes EStripType flags: Tags removes
 * head, script and style elements whole, turns td, br, tr, div and p into tab or line breaks, then
 * drops all remaining tags. Text decodes entities. HtmlToPlainText flattens line breaks to spaces,
 * applies both flags and collapses runs of spaces. RemoveInvalidXmlChars separately filters
 * characters outside the XML 1.0 range.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WELRODOR.Utils
{
    /// <summary>turns HTML into plain text</summary>
    [ComVisible(true)]
    public static class HtmlStringTools
    {
        /// <summary>what StripHTML removes: the tags, the HTML of the text (entities), or both</summary>
        [Flags]
        public enum EStripType
        {
            None = 0,
            Tags = 1,
            Text = 2,
            /// <summary>
            /// Combining the two bits runs both stages, tag removal before decoding.
            /// </summary>
            TagsAndText = Tags | Text
        }

        public static string StripHTML(string source, EStripType stripType)
        {
            // Null, empty or None come back unchanged, so null never reaches the regex calls.
            if (string.IsNullOrEmpty(source) || stripType == EStripType.None)
            {
                return source;
            }
            string result = source;
            if ((stripType & EStripType.Tags) != 0)
            {
                // Whole elements go before the generic tag strip, otherwise their script and style
                // text would remain as visible text.
                result = RemoveScriptTagElements(RemoveStyleTagElements(RemoveHeadTagElement(result)));
                result = ReplacePTagElements(ReplaceTrDivTagElements(ReplaceBrTagElements(ReplaceTdTagElements(result))));
                result = RemoveAllTagElements(result);
            }
            if ((stripType & EStripType.Text) != 0)
            {
                // Decoding comes after tag removal, so "&lt;b&gt;" survives as the literal text
                // "<b>" instead of being stripped as a tag.
                result = HtmlDecode(result);
            }
            return result;
        }

        public static string HtmlToPlainText(string source)
        {
            // Newlines turn into spaces first, and only runs of spaces are collapsed. "a\n\nb"
            // becomes "a b", but the \r and \t inserted for br, p or td remain.
            return source == null ? null : FixRepeatingSpaces(StripHTML(source.Replace("\r", " ").Replace("\n", " "), EStripType.TagsAndText)).Trim();
        }

        public static string FixRepeatingSpaces(string source) => Regex.Replace(source, "( )+", " ");

        public static string RemoveHeadTagElement(string source) => RemoveElement(source, "head");

        public static string RemoveScriptTagElements(string source) => RemoveElement(source, "script");

        public static string RemoveStyleTagElements(string source) => RemoveElement(source, "style");

        private static string RemoveElement(string source, string tag)
        {
            // The lazy ".*?" with Singleline spans lines but stops at the first matching closing
            // tag. Spaces are allowed after "<" and around "/".
            return Regex.Replace(source, "<( )*" + tag + "([^>])*>.*?<( )*(/)( )*" + tag + "( )*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public static string ReplaceTdTagElements(string source) => Regex.Replace(source, @"<( )*td([^>])*>", "\t", RegexOptions.IgnoreCase);

        /// <summary>
        /// This matches "&lt;br&gt;", "&lt;br/&gt;" and "&lt;br /&gt;" in any case.
        /// </summary>
        public static string ReplaceBrTagElements(string source) => Regex.Replace(source, @"<( )*br( )*(/)?( )*>", "\r", RegexOptions.IgnoreCase);

        public static string ReplaceTrDivTagElements(string source) => Regex.Replace(source, @"<( )*(tr|div)([^>])*>", "\r\r", RegexOptions.IgnoreCase);

        public static string ReplacePTagElements(string source) => Regex.Replace(source, @"<( )*p([^>])*>", "\r\r", RegexOptions.IgnoreCase);

        /// <summary>
        /// Any text from "&lt;" to the next "&gt;" is removed, tag or not.
        /// </summary>
        public static string RemoveAllTagElements(string source) => Regex.Replace(source, @"<[^>]*>", string.Empty);

        public static string HtmlDecode(string source) => WebUtility.HtmlDecode(source);

        /// <summary>removes the characters XML 1.0 doesn't allow</summary>
        public static string RemoveInvalidXmlChars(string text)
        {
            if (text == null)
            {
                return null;
            }
            // Tab, line feed, carriage return and the allowed ranges are kept. Surrogate code
            // units are kept too, so characters above U+FFFF are not stripped.
            return new string(text.Where(c => c == 0x9 || c == 0xA || c == 0xD || (c >= 0x20 && c <= 0xD7FF) || char.IsSurrogate(c) || (c >= 0xE000 && c <= 0xFFFD)).ToArray());
        }
    }
}
