using System;
using System.IO;
using System.Text;
using Zenritro.HtmlValidator;

namespace Examples
{
    /// <summary>
    /// Validates an HTML file and prints the result and the report.
    /// Argument: HTML file.
    /// </summary>
    static class HtmlValidatorExample
    {
        public static bool Run(string[] args)
        {
            var report = new StringBuilder();
            bool valid = HtmlValidatorInternal.Validate(File.ReadAllText(args[0]), report);
            Console.WriteLine(valid ? "valid" : "not valid");
            Console.Write(report);
            return valid;
        }
    }
}
