/*
 * Reads the chart request XML file named on the command line and hands its text to
 * CreateChartsClass.CreateGraphicForReportFromXML. On success it lists each filename under
 * chartReq/chartInfo/files/file with its size in outputDirectory. It then always runs
 * RoundTripPingTest and returns 0 on success, 1 when chart creation failed, or 2 without an
 * argument.
 */
using System;
using System.IO;
using System.Xml;
using ChartsDN;

namespace ChartsDN.Example
{
    // Draws the charts of one chart request file: ChartsDN.Example.exe <request.xml>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ChartsDN.Example.exe <request.xml>");
                return 2;
            }

            string reportXML = File.ReadAllText(args[0]);
            CreateChartsClass charter = new CreateChartsClass();
            string errMsg = "";
            bool ok = charter.CreateGraphicForReportFromXML(reportXML, ref errMsg);
            if (!ok)
            {
                Console.WriteLine("CreateGraphicForReportFromXML failed: {0}", errMsg);
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reportXML);
                // Without an outputDirectory node dir is "", so Path.Combine leaves each filename
                // as given, relative to the working directory.
                string dir = doc.SelectSingleNode("chartReq/chartInfo/outputDirectory")?.InnerText ?? "";
                foreach (XmlNode name in doc.SelectNodes("chartReq/chartInfo/files/file/filename"))
                {
                    string path = Path.Combine(dir, name.InnerText);
                    Console.WriteLine("wrote {0} ({1} bytes)", path, new FileInfo(path).Length);
                }
            }

            string answer = "";
            charter.RoundTripPingTest("ping", 42, ref answer);
            Console.WriteLine("RoundTripPingTest: {0}", answer);
            // The ping answer is only printed; the exit code depends on chart creation alone.
            return ok ? 0 : 1;
        }
    }
}
