using System;
using System.IO;
using eHealth.DLL;

namespace Examples
{
    /// <summary>
    /// The COM wrapper as a COM caller uses it: sends a request file with a class name and an XPath
    /// and prints what comes back (the reply, or the failure's message).
    /// Arguments: request file, class name, XPath (may be empty).
    /// </summary>
    static class EhealthDllExample
    {
        public static void Run(string[] args)
        {
            eHealthDLL.ICallEhealthService service = new eHealthDLL.IICallEhealthService();
            Console.WriteLine(service.CallEhealthService(File.ReadAllText(args[0]), args[1], args.Length > 2 ? args[2] : string.Empty));
        }
    }
}
