/*
 * Checks the CSS in an HTML string against a fixed list of allowed property names. IsValid
 * lowercases the markup, then checks the first style element inside the head and every style
 * attribute inside the body. Both checks pass each declaration block to IsValidStyle, and each
 * rejected block adds a line to the output and makes the result false.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenritro.HtmlValidator
{
    class CSSValidator
    {
        /// <summary>
        /// Captures the text between a style start tag, which may carry attributes, and its end
        /// tag; that text may not contain '&lt;'.
        /// </summary>
        private const string REGEX_EMBEDDED_CSS = "<style[^>]*>(?<embeddedCSS>[^<]+)</style>";
        /// <summary>
        /// Captures the declarations inside each rule's braces, so selectors are never checked.
        /// </summary>
        private const string REGEX_EMBEDDED_CSS_LIST = @"[^{]+{(?<def>[^}]+)}";
        /// <summary>
        /// A double-quoted, single-quoted or unquoted value all land in the same def group.
        /// </summary>
        private const string REGEX_INLINE_CSS = "style=(\"(?<def>[^\"]+)\"|'(?<def>[^']+)'|(?<def>[^\\s\"'>]+))";

        /// <summary>
        /// A property name must match an entry exactly after trimming and lowercasing, so any name
        /// not listed is rejected.
        /// </summary>
        private static readonly string[] ALLOWED_PROPERTIES = new string[]{ "display", "float", "background-color", "bottom", "box-sizing", "color", "height", "left", "max-height", "max-width", "overflow", "position", "right", "top", "vertical-align", "white-space", "width", "z-index", "border-collapse", "border-spacing", "border", "border-bottom", "border-color", "border-width", "border-bottom", "border-bottom-color", "border-bottom-style", "border-left", "border-left-color", "border-left-style", "border-right", "border-right-color", "border-right-style", "border-top", "border-top-color", "border-top-style", "font", "font-family", "font-size", "font-stretch", "font-style", "font-variant", "font-weight", "line-height", "list-style", "list-style-position", "list-style-type", "margin", "margin-bottom", "margin-left", "margin-right", "margin-top", "padding", "padding-bottom", "padding-left", "padding-right", "padding-top", "text-align", "text-indent", "text-justify", "text-decoration", "text-overflow", "fill", "stroke", "stroke-width" };

        /// <summary>
        /// The inline call comes before '&amp;&amp; isOK', so it still runs and reports when the
        /// embedded check has already failed.
        /// </summary>
        public static bool IsValid(string html, StringBuilder output)
        {
            bool isOK = true;

            if (output == null)
            {
                output = new StringBuilder();
            }

            // Lowercasing once lets the plain IndexOf searches find the head and body tags
            // whatever their case.
            html = html.ToLower();

            isOK = IsValidEmbedded(html, output);
            isOK = IsValidInline(html, output) && isOK;

            return isOK;
        }

        private static bool IsValidEmbedded(string html, StringBuilder output)
        {
            bool isOK = true;

            // The head tag may carry attributes.
            int hsIdx = html.IndexOf("<head");
            int heIdx = html.IndexOf("</head>");

            // If either head tag is missing, the head text is empty and the embedded check passes.
            string head = hsIdx >= 0 && heIdx > 0 ? html.Substring(hsIdx, heIdx - hsIdx) : string.Empty;

            Regex regexEmbedded = new Regex(REGEX_EMBEDDED_CSS, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Only the first style element is read; with no match the value is empty and nothing
            // is checked.
            string embededCSS = regexEmbedded.Match(head).Groups["embeddedCSS"].Value;

            if (!string.IsNullOrEmpty(embededCSS))
            {
                Regex stylesListRegEx = new Regex(REGEX_EMBEDDED_CSS_LIST, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var list = stylesListRegEx.Matches(embededCSS);

                foreach (Match m in list)
                {
                    if (!IsValidStyle(m.Groups["def"].Value))
                    {
                        // ix and len are positions within the captured style text, not within the
                        // whole document.
                        output.AppendLine(string.Format("Style property '{0}' not allowed. ix={1}, len={2}", m.Groups["def"].Value, m.Groups["def"].Index, m.Groups["def"].Length));
                        isOK = false;
                    }
                }
            }

            return isOK;
        }

        private static bool IsValidInline(string html, StringBuilder output)
        {
            bool isOK = true;

            // The body tag may carry attributes.
            int bsIdx = html.IndexOf("<body");
            int beIdx = html.IndexOf("</body>");

            // The text runs from the body start tag up to its end tag; if either tag is missing,
            // or the end tag comes first, no inline style is checked.
            string body = bsIdx >= 0 && beIdx > bsIdx ? html.Substring(bsIdx, beIdx - bsIdx) : string.Empty;

            Regex regex = new Regex(REGEX_INLINE_CSS, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var list = regex.Matches(body);

            foreach (Match m in list)
            {
                if (!IsValidStyle(m.Groups["def"].Value))
                {
                    output.AppendLine(string.Format("Style property '{0}' not allowed.", m.Groups["def"].Value));
                    isOK = false;
                }
            }

            return isOK;
        }

        /// <summary>
        /// Splits on ';', skips blank pieces, and takes the name before the first ':' in each
        /// piece; it returns false at the first unlisted name. For 'color:red; cursor:pointer',
        /// 'color' passes but 'cursor' fails, so the result is false. Values are never examined.
        /// </summary>
        private static bool IsValidStyle(string style)
        {
            string[] styleElements = style.ToLower().Split(';');
            string[] parts = null;

            foreach (string element in styleElements)
            {
                if (string.IsNullOrWhiteSpace(element))
                {
                    continue;
                }

                parts = element.Split(':');

                if (!ALLOWED_PROPERTIES.Contains(parts[0].Trim()))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
