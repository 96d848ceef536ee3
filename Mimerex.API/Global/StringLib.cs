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

        /// <summary>
        /// The HTML with each run of MS Office list paragraphs (class MsoListParagraph..., the bullet in an "if !supportLists"
        /// block) as an HTML list: ol when the bullets are numbers or letters, else ul.
        /// </summary>
        public static string ConvertMSOListToHTML(string html)
        {
            // A null html stays null. A run is consecutive MsoListParagraph paragraphs with only
            // whitespace between them, and each run becomes one list.
            return html == null ? null : Regex.Replace(html, @"(?:<p\b[^>]*class=[""']?MsoListParagraph[^>]*>.*?</p>\s*)+", run =>
            {
                bool ordered = false;
                // Each paragraph's inner HTML becomes one li, and its supportLists block (the
                // Office bullet) is removed.
                string items = Regex.Replace(run.Value, @"<p\b[^>]*>(.*?)</p>\s*", p => "<li>" + Regex.Replace(p.Groups[1].Value,
                    @"<!(?:--)?\[if !supportLists\](?:--)?>(.*?)<!(?:--)?\[endif\](?:--)?>", bullet =>
                    {
                        // A bullet such as "1." or "a)" counts as ordered. One such bullet makes
                        // the whole run an ol.
                        ordered |= Regex.IsMatch(StripHtml(bullet.Groups[1].Value), @"^\w+[.)]");
                        return string.Empty;
                    }, RegexOptions.Singleline) + "</li>", RegexOptions.Singleline);
                return (ordered ? "<ol>" : "<ul>") + items + (ordered ? "</ol>" : "</ul>");
            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// The content of the HTML's body element, or the whole HTML when it has none.
        /// </summary>
        public static string ExtractBody(string html)
        {
            // The match is greedy, so with several body end tags the content runs to the last one.
            Match body = Regex.Match(html ?? string.Empty, @"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Without a body element the input comes back unchanged, so null stays null.
            return body.Success ? body.Groups[1].Value : html;
        }

        /// <summary>
        /// The text of the HTML: without head, style and script, line breaks for br and the ends of blocks, entities decoded.
        /// </summary>
        public static string StripHtml(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, @"<(head|style|script)\b.*?</\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // br, hr and block ends become CRLF before the other tags are removed, so the text of
            // adjacent blocks stays apart.
            text = Regex.Replace(text, @"<(br|hr)\b[^>]*>|</(p|div|tr|table|h[1-6]|li)\s*>", "\r\n", RegexOptions.IgnoreCase);
            return HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
        }

        public static string ReplaceNewLinesWithBr(string text)
        {
            // CRLF is replaced first. Otherwise its "\n" would become br and leave a stray "\r"
            // before it.
            return text?.Replace("\r\n", "<br />").Replace("\n", "<br />");
        }

        public static string CreateHtmlLink(string url, string text)
        {
            return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + HttpUtility.HtmlEncode(text) + "</a>";
        }

        public static string Trunc(string text, int maxLength)
        {
            // Cuts by UTF-16 char count. A negative maxLength with non-null text makes Substring
            // throw.
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }
    }
}
