using System;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Zenritro.HtmlValidator;

namespace TestProject1
{
    [TestClass]
    public class HtmlValidatorTests
    {
        const string Head = "<head><title>Report</title><style type=\"text/css\">p { color: red; }</style></head>";

        static string Page(string body, string head = Head)
        {
            return "<!DOCTYPE html><html>" + head + "<body>" + body + "</body></html>";
        }

        static string Validate(string html, bool expected)
        {
            var report = new StringBuilder();
            Assert.AreEqual(expected, HtmlValidatorInternal.Validate(html, report), report.ToString());
            return report.ToString();
        }

        [TestMethod]
        public void ValidPageHasEmptyReport()
        {
            string body = "<h1 class=\"title\">Lab result</h1><p style=\"font-weight: bold; text-align: left\">Patient <b>Jan</b><br/>ok</p>"
                + "<table border=\"1\"><tr><th>Test</th><td>5.4</td></tr></table><ul><li>one</li></ul>"
                + "<form action=\"x\"><input type=\"text\" name=\"a\" value=\"1\"/><select name=\"s\"><option value=\"1\">One</option><option>Two</option></select></form>";
            Assert.AreEqual(string.Empty, Validate(Page(body), true));
        }

        [TestMethod]
        public void ReportsMissingDoctypeScriptAndComment()
        {
            StringAssert.Contains(Validate(Page("<p>x</p>").Substring("<!DOCTYPE html>".Length), false), "Doctype definition <!doctype html> is mandatory!");
            StringAssert.Contains(Validate(Page("<p>x</p><script>alert(1)</script>"), false), "script");
            StringAssert.Contains(Validate(Page("<p onclick=\"alert(1)\">x</p>"), false), "onclick");
            StringAssert.Contains(Validate(Page("<p>x</p><!-- note -->"), false), "Comments not allowed");
        }

        [TestMethod]
        public void ReportsStylePropertiesOutsideAllowList()
        {
            StringAssert.Contains(Validate(Page("<p style=\"position: absolute; cursor: pointer\">x</p>"), false), "Style property 'position: absolute; cursor: pointer' not allowed");
            string head = "<head><title>t</title><style type=\"text/css\">p { cursor: pointer; }</style></head>";
            StringAssert.Contains(Validate(Page("<p>x</p>", head), false), "Style property ' cursor: pointer; ' not allowed");
            StringAssert.Contains(Validate(Page("<p>x</p>", head.Replace(" type=\"text/css\"", "")), false), "Style property ' cursor: pointer; ' not allowed");
            StringAssert.Contains(Validate(Page("<p style=\"cursor: pointer\">x</p>").Replace("<body>", "<body class=\"report\">"), false), "Style property 'cursor: pointer' not allowed");
        }

        [TestMethod]
        public void ReportsUnclosedTagFromParser()
        {
            StringAssert.Contains(Validate(Page("<div><p>x</p>"), false), "End tag </div> was not found");
        }

        [TestMethod]
        public void RejectsEmptyInputAndNullBuilder()
        {
            Assert.ThrowsException<ArgumentException>(() => HtmlValidatorInternal.Validate(string.Empty, new StringBuilder()));
            Assert.ThrowsException<ArgumentException>(() => HtmlValidatorInternal.Validate(Page("<p>x</p>"), null));
        }
    }
}
