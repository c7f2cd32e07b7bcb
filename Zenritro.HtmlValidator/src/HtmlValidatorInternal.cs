/*
 * Validates an HTML string in stages and writes each problem as a line to the caller's
 * StringBuilder. It requires a leading HTML5 doctype, parses the rest with HtmlAgilityPack, saves
 * the result as XML, and moves every element into the XHTML namespace. It then validates that XML
 * against schemas embedded in the assembly, rejects comments, and finally has CSSValidator check
 * the styles. FixOptionTag and FixParsingError work as a pair: option tags are renamed before
 * parsing and renamed back in the parse error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Zenritro.HtmlValidator
{
    public sealed class HtmlValidatorInternal
    {
        private const string DOCTYPE_DEF = "<!doctype html>";

        /// <summary>
        /// Returns true only if no stage reported a problem. Bad arguments throw, but any other
        /// exception inside the main block is reported as 'Content is not HTML.'
        /// </summary>
        public static bool Validate(string htmlString, StringBuilder sb)
        {
            if (string.IsNullOrEmpty(htmlString))
            {
                throw new ArgumentException("Input html string is null or empty!");
            }

            if (sb == null)
            {
                throw new ArgumentException("StringBuilder is not created! (sb == null)");
            }

            bool isOK = true;

            htmlString = htmlString.Trim();

            // A missing doctype is recorded but does not stop validation; the whole string is then
            // parsed as it is.
            if (!htmlString.ToLower().StartsWith(DOCTYPE_DEF))
            {
                isOK = false;
                sb.AppendLine("Doctype definition <!doctype html> is mandatory!");
            }
            else
            {
                // Dump doctype definition as it is no xml tag. It is not mandatory to
                // internal html validation since it is applied before this check.
                htmlString= htmlString.Substring(DOCTYPE_DEF.Length).TrimStart();
            }
            
            try
            {
                // Parse html input
                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.OptionAutoCloseOnEnd = true;
                doc.LoadHtml(FixOptionTag(htmlString));

                foreach (HtmlAgilityPack.HtmlParseError err in doc.ParseErrors)
                {
                    isOK = false;
                    // Getting only parse error reasons for output
                    sb.AppendLine(FixParsingError(err.Reason));
                }

                // Setting this after the parse makes Save write XML that XDocument can load.
                doc.OptionOutputAsXml = true;

                var stream = new MemoryStream();
                doc.Save(stream);
                // Save leaves the stream at its end, so it is rewound before it is read.
                stream.Position = 0;

                var xNs = (XNamespace)"http://www.w3.org/1999/xhtml";
                var nsEmpty = (XNamespace)"";

                XDocument xDoc = XDocument.Load(stream);

                // Elements are moved into the namespace the schemas target. Attributes are rebuilt
                // in no namespace because an XAttribute's name cannot be changed.
                foreach (XElement xE in xDoc.Root.DescendantsAndSelf())
                {
                    // Element - xmlns (all elements belong to xhtml namespace)
                    xE.Name = xNs.GetName(xE.Name.LocalName);

                    // The attributes are copied to a list first, so removing them does not disturb
                    // the loop that re-adds them.
                    var attributes = xE.Attributes().ToList();
                    xE.Attributes().Remove();

                    foreach (var att in attributes)
                    {
                        // Attributes must belong to empty namespace
                        xE.Add(new XAttribute(nsEmpty.GetName(att.Name.LocalName), att.Value));
                    }
                }

                XmlSchemaSet sc = new XmlSchemaSet();

                // This schema is read without a handler, while the other three use one that
                // throws; those exceptions, like any schema-loading failure, end in the outer
                // catch.
                using (XmlReader xr = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenritro.HtmlValidator.xml.xsd")))
                {
                    sc.Add(XmlSchema.Read(xr, null));
                }

                sc.Add(XmlSchema.Read(Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenritro.HtmlValidator.svg.xsd"), (sender, args) => { throw new System.Configuration.ConfigurationException("Bad html validation schema"); }));
                sc.Add(XmlSchema.Read(Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenritro.HtmlValidator.math.xsd"), (sender, args) => { throw new System.Configuration.ConfigurationException("Bad html validation schema"); }));
                sc.Add(XmlSchema.Read(Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenritro.HtmlValidator.xhtml5_noscript.xsd"), (sender, args) => { throw new System.Configuration.ConfigurationException("Bad html validation schema"); }));
                
                // Compiling resolves the references between the four schemas before the set is
                // used.
                sc.Compile();

                var xmlRs = new XmlReaderSettings();
                xmlRs.Schemas.Add(sc);
                xmlRs.ValidationType = ValidationType.Schema;
                xmlRs.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings;

                // No validation event handler is set, so the first schema error throws
                // XmlSchemaValidationException and stops reading; at most one schema error is
                // reported.
                XmlReader xmlR = XmlReader.Create(xDoc.CreateReader(), xmlRs);

                try
                {
                    while (xmlR.Read())
                    {
                        // Each comment node adds its own line, so three comments give three
                        // messages.
                        if (xmlR.NodeType == XmlNodeType.Comment)
                        {
                            isOK = false;
                            sb.AppendLine("Comments not allowed");
                        }
                    }
                }
                catch (XmlSchemaValidationException ex)
                {
                    isOK = false;
                    sb.AppendLine(ex.Message);
                }

                //internal CSS check, included by html
                isOK = CSSValidator.IsValid(htmlString, sb) && isOK;
            }
            catch (Exception)
            {
                isOK = false;
                sb.AppendLine("Content is not HTML.");
            }   
            return isOK;
        }
        
        /// <summary>
        /// The replacement is plain, case-sensitive text substitution on the tag prefixes.
        /// </summary>
        protected static string FixOptionTag(string html2Fix)
        {
            // Replacing option tag with some dummy xml tag, as there are no restrictions for 'select' element
            // and 'option' is a common tag in HTML ('select' element can contain 'options')
            return html2Fix.Replace("<option", "<xxoption").Replace("</option", "</xxoption");
        }

        /// <summary>
        /// Restores the original tag names inside a parse error reason; a reason without xxoption
        /// is returned unchanged.
        /// </summary>
        protected static string FixParsingError(string error2Fix)
        {
            string fixedResult = error2Fix;

            if (fixedResult.Contains("xxoption"))
            {
                fixedResult = fixedResult.Replace("<xxoption", "<option").Replace("</xxoption", "</option");
            }

            return fixedResult;
        }
    }
}
