/*
 * Runs one of two host-side calls from the command line. One is face detection through
 * JFaceDetect, which prints its result and its crop bounds. The other is one access-control
 * command through JAccessConnector, which prints its success flag and its result XML.
 */
using System;
using System.IO;
using Dalladex.AccessConnector;
using Dalladex.FaceDetect;

namespace Dalladex.Examples
{
    /// <summary>
    /// Does the visitor-management host's part:
    /// HostExample.exe &lt;acsType&gt; &lt;command&gt; &lt;settings.xml&gt; &lt;recordvalues.xml&gt;
    /// HostExample.exe face &lt;source&gt; &lt;dest&gt; &lt;ratio&gt; &lt;size&gt; &lt;accuracy&gt;
    /// </summary>
    public static class HostExample
    {
        public static int Main(string[] args)
        {
            if (args.Length == 6 && args[0] == "face")
            {
                var faceDetect = new JFaceDetect();
                // int.Parse throws FormatException on a non-numeric argument instead of printing
                // the usage text.
                Console.WriteLine(faceDetect.DetectFace(args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5])));
                int left = 0, top = 0, width = 0, height = 0;
                faceDetect.GetCropBounds(ref left, ref top, ref width, ref height);
                Console.WriteLine("left {0} top {1} width {2} height {3}", left, top, width, height);
                return 0;
            }

            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: HostExample.exe <acsType> <command> <settings.xml> <recordvalues.xml>");
                Console.Error.WriteLine("       HostExample.exe face <source> <dest> <ratio> <size> <accuracy>");
                // Exit code 2 is given only for a wrong argument count; both modes otherwise
                // return 0, even when ExecuteCommand gives false.
                return 2;
            }

            string resultXml = string.Empty;
            // The two XML files are passed as their text, not as paths. resultXml starts empty,
            // and ExecuteCommand may replace it through ref.
            bool result = new JAccessConnector().ExecuteCommand(int.Parse(args[0]), int.Parse(args[1]),
                File.ReadAllText(args[2]), File.ReadAllText(args[3]), ref resultXml);
            Console.WriteLine(result);
            Console.WriteLine(resultXml);
            return 0;
        }
    }
}
