using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Mimerex.Global
{
    /// <summary>
    /// Text and HTML helpers.
    /// </summary>
    public static class StringLib
    {
        /// <summary>
        /// The text HTML-encoded, its line breaks as &lt;br /&gt; when asked.
        /// </summary>
        public static string HtmlEncode2(string text, bool newLinesToBr)
        {
            string encoded = HttpUtility.HtmlEncode(text ?? string.Empty);
            return newLinesToBr ? ReplaceNewLinesWithBr(encoded) : encoded;
        }

        public static string ConvertMSOListToHTML(string html)
        {
            throw new NotImplementedException("issue 9");
        }

        /// <summary>
        /// The content of the HTML's body element, or the whole HTML when it has none.
        /// </summary>
        public static string ExtractBody(string html)
        {
            Match body = Regex.Match(html ?? string.Empty, @"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return body.Success ? body.Groups[1].Value : html;
        }

        public static string StripHtml(string html)
        {
            throw new NotImplementedException("issue 6");
        }

        public static string ReplaceNewLinesWithBr(string text)
        {
            return text?.Replace("\r\n", "<br />").Replace("\n", "<br />");
        }

        public static string CreateHtmlLink(string url, string text)
        {
            return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + HttpUtility.HtmlEncode(text) + "</a>";
        }

        public static string Trunc(string text, int maxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }
    }
}
