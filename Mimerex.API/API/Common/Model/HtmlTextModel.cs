namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// A text given as HTML, with its plain form when known.
    /// </summary>
    public class HtmlTextModel
    {
        public string Html { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Text stays null when only the HTML is known.
        /// </summary>
        public HtmlTextModel(string html)
            : this(html, null)
        {
        }

        public HtmlTextModel(string html, string text)
        {
            Html = html;
            Text = text;
        }
    }
}
