using System;
using System.IO;
using Dalladex.AccessConnector;

namespace Dalladex.Examples
{
    /// <summary>
    /// Does the visitor-management host's part:
    /// HostExample.exe &lt;acsType&gt; &lt;command&gt; &lt;settings.xml&gt; &lt;recordvalues.xml&gt;
    /// </summary>
    public static class HostExample
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: HostExample.exe <acsType> <command> <settings.xml> <recordvalues.xml>");
                return 2;
            }

            string resultXml = string.Empty;
            bool result = new JAccessConnector().ExecuteCommand(int.Parse(args[0]), int.Parse(args[1]),
                File.ReadAllText(args[2]), File.ReadAllText(args[3]), ref resultXml);
            Console.WriteLine(result);
            Console.WriteLine(resultXml);
            return 0;
        }
    }
}
