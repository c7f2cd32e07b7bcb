/*
 * Runs the example named by the first argument with the remaining arguments; exit code 0 on
 * success, 1 when the HTML validator finds the file not valid, 2 for a missing or unknown command.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// Runs one library's example: Examples.exe smartcards | welteria | pelretia | ehealthdll | htmlvalidator, then its arguments.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Skip on an empty array gives an empty array, so no arguments throws nothing here.
            var rest = args.Skip(1).ToArray();
            // With no arguments the switch sees null, matches no case and falls to the usage
            // message.
            switch (args.Length > 0 ? args[0] : null)
            {
                case "smartcards": SmartCardsExample.Run(rest); return 0;
                case "welteria": WelteriaClientExample.Run(rest); return 0;
                case "pelretia": PelreTiaCryptoControllerExample.Run(rest); return 0;
                case "ehealthdll": EhealthDllExample.Run(rest); return 0;
                case "htmlvalidator": return HtmlValidatorExample.Run(rest) ? 0 : 1;
            }
            Console.Error.WriteLine("usage: Examples.exe smartcards | welteria | pelretia | ehealthdll | htmlvalidator <arguments>");
            return 2;
        }
    }
}
