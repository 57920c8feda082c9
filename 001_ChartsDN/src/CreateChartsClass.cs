/*
 * Turns an XML chart request into PNG images drawn with the dotnetCHARTING WinForms library.
 * CreateGraphicForReportFromXML parses the request, deserializes every dataset element into a
 * PADataSet and the chartReq/chartInfo node into a ChartInfo. It then writes busy images, and
 * later the real chart, to the same file names. Each dataset, or each pie row, becomes one series
 * through GetSeriesFromDataSet, which also widens the highest and lowest plotted values through
 * ref parameters for SetYAxis. The chart type code picks the axis and styling branch, and any
 * failure is returned as false with a step-tagged message in errMsg.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using ReqRespDNClient;
using System.Windows.Forms;

namespace ChartsDN
{
    /// <summary>
    /// Keeps no per-request state; each call builds its own chart objects and reads only the
    /// constant tables below.
    /// </summary>
    public class CreateChartsClass
    {

        /// <summary>
        /// Values match ChartInfo.chartType codes. GetSeriesFromDataSet has no case for
        /// gtHORIZONTALBAR, so that type gets line series, and the chart setup uses its default
        /// branch.
        /// </summary>
        public enum eGraphType
        {
            gtLINE = 0,
            gtBAR = 1,
            gtPIE = 2,
            gtHORIZONTALBAR = 3,
            gtSIMPLE_LINE = 4,
            gtUPTIME = 5,
        };

        /// <summary>
        /// Values match ChartInfo.yAxisUnit and also serve as indexes into unitStrings.
        /// </summary>
        enum eUnits
        {
            uUNKNOWN = 0,
            uBYTES = 1,
            uK = 2,
            uMB = 3,
            uGB = 4,

            uSmartU = 5,        
            uPercentage = 6,
            uMS = 7,
            /// <summary>
            /// Takes the implicit value 8, one past uMS.
            /// </summary>
            uUNSPECIFIED,
            uTempInC = 9,
            uLux = 10,
            uBytesPerSec = 11,
            uTB = 12,
            uPB = 13,
            uEB = 14,
            uNUMBER = 15,
            uBOOLEAN = 16,
            uKiloBitsPerSec = 17,
            uMegaBitsPerSec = 18,
            uGigaBitsPerSec = 19,
            uTerraBitsPerSec = 20
        }

        /// <summary>
        /// Type codes carried in each PAField's ft attribute.
        /// </summary>
        enum eSQLDataType
        {
            sdtUNKNOWN = 0,
            sdtTEXT = 1,
            sdtDOUBLE = 2,
            sdtINT64 = 3,
            sdtBLOB = 4,
            sdtNULL = 5
        }

        /// <summary>
        /// Values of ColumnInfo.displayHint. cdtDATETIME keeps a column from being chosen as the
        /// plotted value, and cdtBYTES turns on scaling by yAxisUnit.
        /// </summary>
        enum eColumnDisplayType
        {
            cdtUNKNOWN = -1,
            cdtDEFAULT = 0,
            cdtDATETIME = 1,
            cdtPERCENT = 2,
            cdtBYTES = 3,
            cdtFILETIME = 4,
            cdtID = 5
        }

        /// <summary>
        /// Height given to zero-valued uptime samples and position of the Down tick label, so a
        /// down sample still shows as a short bar.
        /// </summary>
        private const double cUptimeDown = 5.0;

        /// <summary>
        /// Assigned to the Application property of every chart before drawing.
        /// </summary>
        private static string LicenseID = "YOUR_DOTNETCHARTING_LICENSE_KEY";
        /// <summary>
        /// Suffix for each eUnits value, indexed by yAxisUnit. For unit 3 the y tick template
        /// becomes "%Value MB", while units 5, 8, 15 and 16 add no suffix.
        /// </summary>
        string[] unitStrings = { "???", "Bytes", "K", "MB", "GB", "", "%", "ms", "", "C", "Lux", "bps", "TB", "PB", "EB", "", "", "Kbps", "Mpbs", "Gbps", "Tbps" };

        public CreateChartsClass()
        {

        }

        /// <summary>
        /// Joins the two inputs with a space, so ("abc", 5) gives "abc 5", and always returns true.
        /// </summary>
        public bool RoundTripPingTest(string input, int iInput, ref string output)
        {
            output = String.Format("{0} {1}", input, iInput);
            return true;
        }

        /// <summary>
        /// Writes a busy bar chart under every requested file name before the real chart is built,
        /// so those paths hold a viewable image while work goes on. Any exception is swallowed, so
        /// the caller still attempts the real chart.
        /// </summary>
        void CreatePlaceHolderCharts(ChartInfo ci)
        {
            try
            {
                dotnetCHARTING.WinForms.Chart chart1 = new dotnetCHARTING.WinForms.Chart();
                chart1.Application = LicenseID;
                chart1.FileManager.FileQuality = 100;
                chart1.FileManager.ImageFormat = dotnetCHARTING.WinForms.ImageFormat.Png;
                chart1.FileManager.CleanupPeriod = TimeSpan.Zero;

                chart1.TempDirectory = ci.outputDirectory; 
                chart1.TitleBox.Position = dotnetCHARTING.WinForms.TitleBoxPosition.Top;
                chart1.Type = dotnetCHARTING.WinForms.ChartType.HorizontalBar;

                // Fallback text used if the process lookup throws; pid then stays 0.
                string name = "{monitoring service}";
                long pid = 0;
                try
                {
                    name = Process.GetCurrentProcess().ProcessName;
                    pid = Process.GetCurrentProcess().Id;
                }
                catch (Exception)
                {
                    // ignore
                }

                chart1.Title = String.Format("Generating chart...\r\nPlease refresh in a few moments.\r\n\r\nIf you continue to see this chart, make sure you are NOT using the Raw Data setting for Summarization in Filters and Parameters\r\n(Info: {0}.exe, pid={1})", name, pid);
                dotnetCHARTING.WinForms.SeriesCollection sc = new dotnetCHARTING.WinForms.SeriesCollection();

                // The fixed seed gives the same two bar heights, each 0 to 49, on every call.
                Random rnd = new Random(1);
                dotnetCHARTING.WinForms.Series s = new dotnetCHARTING.WinForms.Series();
                s.Name = "Busy...";
                for (int p = 0; p < 2; p++)
                {
                    dotnetCHARTING.WinForms.Element e = new dotnetCHARTING.WinForms.Element();                    
                    e.YValue = rnd.Next(50);
                    s.Elements.Add(e);
                }
                sc.Add(s);

                chart1.Margin = "40";
                chart1.TitleBox.Padding = 20;
                chart1.LegendBox.Visible = false;
                chart1.ChartAreaSpacing = 20;
                chart1.ChartArea.Padding = 40;
                chart1.SeriesCollection.Add(sc);

                // Each file gets its own size, capped at 600 by 400 even when the real chart saved
                // later is larger.
                foreach (ChartFileInfo info in ci.Files)
                {
                    chart1.FileManager.FileName = info.fileName;
                    chart1.Width = info.width;
                    if (chart1.Width > 600)
                    {
                        chart1.Width = 600;
                    }
                    chart1.Height = info.height;
                    if (chart1.Height > 400)
                    {
                        chart1.Height = 400;
                    }
                    chart1.FileManager.SaveImage(chart1.GetChartBitmap(), true); 
                }
            }
            catch (Exception)
            {
                // Ignore.
            }
        }

        /// <summary>
        /// Sets the y range from the plotted extremes and the threshold. Example: highest 80,
        /// lowest 10, threshold 90 gives highest 90, and lowest is pulled down to 0. The span is
        /// then 90, so the top becomes 94.5 and the minimum -1.8.
        /// </summary>
        void SetYAxis(ref dotnetCHARTING.WinForms.Chart chart1, ChartInfo ci, double highestVal, double lowestVal)
        {
            // Including the threshold keeps the marker in view. With threshold 0 this already
            // forces lowestVal to at most 0. With no elements, lowestVal drops from
            // double.MaxValue to the threshold.
            highestVal = Math.Max(highestVal, ci.thresholdLine);
            lowestVal = Math.Min(lowestVal, ci.thresholdLine);

            // Anchors the axis at zero unless the data or threshold go negative.
            if (lowestVal > 0)
            {
                lowestVal = 0;
            }

            // The top gets 5% of the span as padding and the bottom 2%.
            double extra = Math.Abs(highestVal - lowestVal);

            chart1.YAxis.ScaleRange.ValueHigh = highestVal + extra / 20.0;
            chart1.YAxis.ScaleRange.ValueLow = 0;
            chart1.YAxis.Maximum = chart1.YAxis.ScaleRange.ValueHigh;
            chart1.YAxis.Minimum = lowestVal - extra / 50.0;
            chart1.YAxis.ZeroTick = null;
        }

        /// <summary>
        /// Fixed percent scale from 0 to 100 with one unit of slack on each side and ticks every
        /// 20, regardless of the data.
        /// </summary>
        void SetPercentChartAxis(ref dotnetCHARTING.WinForms.Chart chart1)
        {
            chart1.YAxis.ScaleRange.ValueHigh = 101;
            chart1.YAxis.ScaleRange.ValueLow = 0;
            chart1.YAxis.Maximum = chart1.YAxis.ScaleRange.ValueHigh;
            chart1.YAxis.Minimum = -1; 
            chart1.YAxis.Interval = 20;
            chart1.YAxis.ZeroTick = null;
        }


        /// <summary>
        /// Returns true once every image is saved. On any exception it returns false and sets
        /// errMsg; files saved before the failure, at least the busy images, stay in place.
        /// </summary>
        public bool CreateGraphicForReportFromXML(string reportXML, ref string errMsg)
        {
            // Updated before each phase so the catch message names where the failure happened,
            // e.g. "Step:deserialize chartinfo, Msg:...".
            string step = "loadXML";
            try
            {             
            ArrayList dataSetsArray = new ArrayList(); 
            ChartInfo ci = new ChartInfo();

            XmlDocument myXmlDocument = new XmlDocument();
            // With no resolver, external resources referenced by the XML are not fetched while
            // loading.
            myXmlDocument.XmlResolver = null;
            myXmlDocument.LoadXml(reportXML);
            reportXML = ""; // Free memory.

            // There are three fixed 100 ms pauses, plus two per dataset and one per file, so 3
            // datasets and 2 files add 1.1 seconds in all.
            Thread.Sleep(TimeSpan.FromMilliseconds(100));

            int totalRows = 0;

            // Grab our datasets.
            step = "deserialize datasets";
            XmlNodeList datasets = myXmlDocument.GetElementsByTagName("dataset");
            for (int x = 0; x < datasets.Count; x++)
            {
                XmlNodeReader reader = new XmlNodeReader(datasets[x]);
                XmlSerializer ser = new XmlSerializer(typeof(PADataSet));
                PADataSet myDataSet = (PADataSet)ser.Deserialize(reader);
                totalRows += myDataSet.Rows.Length;

                dataSetsArray.Add(myDataSet);
                reader.Close();

                Thread.Sleep(TimeSpan.FromMilliseconds(100)); // be kind to other processes
            }
            datasets = null;

            step = "deserialize chartinfo";
            // The XPath starts at the document, so the root must be chartReq with a chartInfo
            // child; the result replaces the empty ChartInfo created earlier.
            XmlNode chartNode = myXmlDocument.SelectSingleNode("chartReq/chartInfo");
            XmlNodeReader infoReader = new XmlNodeReader(chartNode);
            XmlSerializer infoSerializer = new XmlSerializer(typeof(ChartInfo));                
            ci = (ChartInfo)infoSerializer.Deserialize(infoReader);
            infoReader.Close(); 

            chartNode = null;
            myXmlDocument = null; // Free memoery
          
            Thread.Sleep(TimeSpan.FromMilliseconds(100));

            // Busy images go out before the real chart, and the save loop at the end writes the
            // same file names again.
            this.CreatePlaceHolderCharts(ci);

            step = "chart obj";
            dotnetCHARTING.WinForms.Chart chart1 = new dotnetCHARTING.WinForms.Chart();
            chart1.Application = LicenseID;
            chart1.FileManager.FileQuality = 100;
            chart1.FileManager.ImageFormat = dotnetCHARTING.WinForms.ImageFormat.Png;
            chart1.FileManager.CleanupPeriod = TimeSpan.Zero;
            chart1.TempDirectory = ci.outputDirectory; 
            chart1.Title = ci.reportTitle;
            chart1.ShadingEffectMode = dotnetCHARTING.WinForms.ShadingEffectMode.Three;
            chart1.TitleBox.Position = dotnetCHARTING.WinForms.TitleBoxPosition.Top;
            chart1.YAxis.SmartScaleBreak = true; 

            // A zero threshold means none, so no marker is added; the marker has no label and no
            // legend entry.
            if (0 != ci.thresholdLine)
            {
                step = "axis marker";
                dotnetCHARTING.WinForms.AxisMarker am = new dotnetCHARTING.WinForms.AxisMarker();
                am.LegendEntry.Name = "";
                am.Label.Text = "";
                am.Line.Color = Color.Red;
                am.Line.Width = 1;
                am.Value = ci.thresholdLine;
                am.LegendEntry.Visible = false;

                chart1.YAxis.Markers.Add(am);                
            }

            dotnetCHARTING.WinForms.LegendBox extraLegend = null;
                       
            chart1.PaletteName = dotnetCHARTING.WinForms.Palette.Four;
            // Colors of palette Four are replaced in blocks: indices 0 to 7 when it has at least 8
            // entries, and 8 to 15 when it has at least 17. The edited array is then assigned
            // back.
            Color[] palette = chart1.Palette;

            if (8 <= palette.GetLength(0))
            {
                palette[0] = Color.MediumBlue;
                palette[1] = Color.Red;
                palette[2] = Color.Green;
                palette[3] = Color.DarkMagenta;
                palette[4] = Color.DarkOrange;
                palette[5] = Color.Fuchsia;
                palette[6] = Color.Chartreuse;
                palette[7] = Color.SteelBlue;
            }
            if (17 <= palette.GetLength(0))
            {
                palette[8] = Color.SeaGreen;
                palette[9] = Color.Goldenrod;
                palette[10] = Color.Maroon;
                palette[11] = Color.Crimson;
                palette[12] = Color.Aquamarine;
                palette[13] = Color.Tomato;
                palette[14] = Color.OliveDrab;
                palette[15] = Color.SaddleBrown;
            }
            
            chart1.Palette = palette; 

            step = "series collection";
            dotnetCHARTING.WinForms.SeriesCollection sc = new dotnetCHARTING.WinForms.SeriesCollection();
            
            // These starting values let the first element set both extremes; with no elements they
            // reach SetYAxis unchanged.
            double highestValue = 0;
            double lowestValue = double.MaxValue;

            foreach (PADataSet dataSet in dataSetsArray)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100)); 
                string seriesName = dataSet.dataSetTitle;

                // Pie charts get one series per row. With one dataset, every row becomes a series
                // named by its first field. With several datasets, only each dataset's first row
                // is used, named by the dataset title.
                if ((int)eGraphType.gtPIE == ci.chartType)
                {                    
                    foreach(PARow r in dataSet.Rows)
                    {
                        PARow[] rpArr = new PARow[1];
                        rpArr[0] = r;
                        string name = seriesName;
                        if (dataSetsArray.Count == 1)
                        {
                            // Requires each row to have at least one field.
                            name = rpArr[0].Fields[0].val;
                        }

                        dotnetCHARTING.WinForms.Series s = this.GetSeriesFromDataSet(name, rpArr, ci, ref highestValue, ref lowestValue);
                        sc.Add(s);

                        if (dataSetsArray.Count > 1)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Every type other than pie turns one dataset into one series named by its
                    // title.
                    dotnetCHARTING.WinForms.Series s = this.GetSeriesFromDataSet(seriesName, dataSet.Rows, ci, ref highestValue, ref lowestValue);
                    sc.Add(s);
                }
            }

            step = "chart type";

            // Codes not listed here, including gtHORIZONTALBAR and out-of-range values, take the
            // first branch.
            switch (ci.chartType)
            {
            case (int)eGraphType.gtLINE:
            case (int)eGraphType.gtHORIZONTALBAR:
            default:
                chart1.Use3D = false;
                chart1.Type = dotnetCHARTING.WinForms.ChartType.Combo;
                chart1.DefaultSeries.DefaultElement.Marker.Type = dotnetCHARTING.WinForms.ElementMarkerType.None;               
                // A yAxisUnit outside 0 to 20 makes this lookup throw, which ends in the outer
                // catch.
                chart1.YAxis.DefaultTick.Label.Text = "%Value " + unitStrings[ci.yAxisUnit];
                // The percentage unit with bForcePercent set pins the axis to 0 to 100; otherwise
                // the range follows the data and the threshold.
                if ((int)eUnits.uPercentage == ci.yAxisUnit && 0 != ci.bForcePercent)
                {
                    SetPercentChartAxis(ref chart1);
                }
                else
                {
                    this.SetYAxis(ref chart1, ci, highestValue, lowestValue);
                }
                break;
            // Compact style: one firebrick line, no x labels, the percent axis always, a square
            // dark title bar and zero side margins. This type also skips the truncation and legend
            // layout applied further down.
            case (int)eGraphType.gtSIMPLE_LINE:
                chart1.Use3D = false;
                chart1.Type = dotnetCHARTING.WinForms.ChartType.Combo;
                chart1.Background.Color = ColorTranslator.FromHtml("#EEF7FE");
                chart1.DefaultSeries.DefaultElement.Marker.Type = dotnetCHARTING.WinForms.ElementMarkerType.None;
                chart1.DefaultSeries.Line.Color = Color.Firebrick;
                chart1.DefaultSeries.Line.Width = 2;
                chart1.ChartArea.Background.Color = Color.White;
                chart1.Palette[0] = Color.Firebrick;
                chart1.XAxis.DefaultTick.Label.Text = "";
                chart1.YAxis.SmartScaleBreak = false;

                SetPercentChartAxis(ref chart1);

                chart1.TitleBox.Label.Font = new Font("Arial", 7.0f, FontStyle.Bold);
                chart1.TitleBox.Background.Color = ColorTranslator.FromHtml("#113E99");
                chart1.TitleBox.Label.Color = Color.White;
                chart1.TitleBox.CornerBottomLeft = dotnetCHARTING.WinForms.BoxCorner.Square;
                chart1.TitleBox.CornerBottomRight = dotnetCHARTING.WinForms.BoxCorner.Square;
                chart1.TitleBox.CornerTopLeft = dotnetCHARTING.WinForms.BoxCorner.Square;
                chart1.TitleBox.CornerTopRight = dotnetCHARTING.WinForms.BoxCorner.Square;  
                chart1.LegendBox.Position = dotnetCHARTING.WinForms.LegendBoxPosition.BottomMiddle;
                chart1.MarginBottom = 5;
                chart1.MarginTop = 0;
                chart1.MarginLeft = 0;
                chart1.MarginRight = 0;
                break;
            case (int)eGraphType.gtBAR:
                chart1.Type = dotnetCHARTING.WinForms.ChartType.Combo;
                chart1.DefaultSeries.DefaultElement.ShowValue = false; 
                chart1.YAxis.DefaultTick.Label.Text = "%Value " + unitStrings[ci.yAxisUnit];
                if ((int)eUnits.uPercentage == ci.yAxisUnit && 0 != ci.bForcePercent)
                {
                    SetPercentChartAxis(ref chart1);
                }
                else
                {
                    this.SetYAxis(ref chart1, ci, highestValue, lowestValue);
                }

                break;
            // Uptime bars: 100 reads Up, 5 (from zero samples) reads Down, and 0 reads Not
            // Checked. ClearValues drops the normal tick labels, so only these three extra ticks
            // are labelled.
            case (int)eGraphType.gtUPTIME:
                chart1.Type = dotnetCHARTING.WinForms.ChartType.Combo;
                chart1.DefaultSeries.DefaultElement.ShowValue = false;
                this.SetPercentChartAxis(ref chart1);

                chart1.YAxis.ClearValues = true;               
                chart1.YAxis.ExtraTicks.Add(dotnetCHARTING.WinForms.AxisTickCollection.FromValues(new double[] { 0.0, cUptimeDown, 100.0 }));

                chart1.YAxis.AddLabelOverride("100", "Up");
                chart1.YAxis.AddLabelOverride(String.Format("{0}", cUptimeDown), "Down");
                chart1.YAxis.AddLabelOverride("0", "Not Checked");
                break;
            // 3D pies, slightly transparent, with values shown and labels outside the slices.
            case (int)eGraphType.gtPIE:
                chart1.Use3D = true;
                chart1.Type = dotnetCHARTING.WinForms.ChartType.Pies;
                chart1.DefaultSeries.DefaultElement.Transparency = 20;
                chart1.DefaultSeries.DefaultElement.ShowValue = true;
                chart1.PieLabelMode = dotnetCHARTING.WinForms.PieLabelMode.Outside;
                break;
            }

            // Built only when extraLegend exists and has a non-empty title; each item becomes a
            // name-only entry under the title header.
            if (ci.extraLegend != null && ci.extraLegend.title != null && ci.extraLegend.title.Length > 0)
            {
                extraLegend = new dotnetCHARTING.WinForms.LegendBox();
                extraLegend.HeaderEntry.Visible = true;
                extraLegend.HeaderEntry.Name = ci.extraLegend.title;
                extraLegend.HeaderEntry.HeaderMode = dotnetCHARTING.WinForms.LegendEntryHeaderMode.Top;
                extraLegend.Template = "%Name";
                extraLegend.Orientation = dotnetCHARTING.WinForms.Orientation.Left;
                foreach (string item in ci.extraLegend.Items)
                {
                    extraLegend.ExtraEntries.Add(new dotnetCHARTING.WinForms.LegendEntry(item, ""));
                }

                chart1.ExtraLegendBoxes.Add(extraLegend);
            }


            Thread.Sleep(TimeSpan.FromMilliseconds(100));
            // Bar and uptime charts drop the x-axis labels when no dataset has more than one row,
            // which also holds when there are no datasets.
            if ((int)eGraphType.gtUPTIME == ci.chartType ||
                (int)eGraphType.gtBAR == ci.chartType)
            {
                bool singleRowsOnly = true;
                foreach (PADataSet dataSet in dataSetsArray)
                {
                    if (dataSet.Rows.Length > 1)
                    {
                        singleRowsOnly = false;
                        break;
                    }
                }
                if (singleRowsOnly)
                {
                    chart1.XAxis.DefaultTick.Label.Text = "";
                }
            }

            step = "simple line";
            // Reusable code for the chart boundaries.
            if ((int)eGraphType.gtSIMPLE_LINE != ci.chartType)
            {
                // Layout for every type except the simple line: legend names cut to 50 characters,
                // a full-width title, the legend centered below, and x labels cut from the start
                // to 30 characters.
                chart1.LegendBox.DefaultEntry.LabelStyle.Truncation.Mode = dotnetCHARTING.WinForms.TruncationMode.Name;
                chart1.LegendBox.DefaultEntry.LabelStyle.Truncation.Length = 50;
                chart1.TitleBox.Position = dotnetCHARTING.WinForms.TitleBoxPosition.FullWidthTop;
                chart1.LegendBox.Position = dotnetCHARTING.WinForms.LegendBoxPosition.BottomMiddle;
                chart1.ChartArea.XAxis.DefaultTick.Label.Truncation.Mode = dotnetCHARTING.WinForms.TruncationMode.Start;
                chart1.ChartArea.XAxis.DefaultTick.Label.Truncation.Length = 30;
            }
            

            step = "add series";
            chart1.SeriesCollection.Add(sc);
            sc.Clear();

            // Real images are saved at the requested sizes with no cap, under the same file names
            // the busy images used.
            foreach (ChartFileInfo info in ci.Files)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
                step = "save images: " + info.fileName;
                chart1.FileManager.FileName = info.fileName;
                chart1.Width = info.width;
                chart1.Height = info.height;
                chart1.FileManager.SaveImage(chart1.GetChartBitmap(), true); 
            }

            step = "clear chart";
            chart1 = null;
            }
            catch (Exception e)
            {
                // The message carries the step name plus the exception's message, source and stack
                // trace; errMsg is set only on this path.
                StringBuilder msg = new StringBuilder();
                msg.AppendFormat("Step:{0}, Msg:{1}, Source:{2}, Stack:{3}", step, e.Message, e.Source, e.StackTrace);
                errMsg = msg.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one series from the rows. It picks a single plotted field index, dataCol, from
        /// the first row and uses it for every row. highestVal and lowestVal are widened in place,
        /// so the caller gathers extremes across all series.
        /// </summary>
        dotnetCHARTING.WinForms.Series GetSeriesFromDataSet(string seriesName, PARow[] rows, ChartInfo ci, ref double highestVal, ref double lowestVal)
        {
            dotnetCHARTING.WinForms.Series s = new dotnetCHARTING.WinForms.Series();
            s.Name = seriesName;
            s.EmptyElement.Mode = dotnetCHARTING.WinForms.EmptyElementMode.None;
            // Bar for gtBAR and gtUPTIME, pie for gtPIE, line for everything else.
            switch(ci.chartType)
            {
            case (int)eGraphType.gtLINE:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Line;
                break;
            case (int)eGraphType.gtBAR:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Bar;
                break;
            case (int)eGraphType.gtPIE:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Pie;
                break;
            case (int)eGraphType.gtSIMPLE_LINE:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Line;
                break;
            case (int)eGraphType.gtUPTIME:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Bar;
                break;
            default:
                s.Type = dotnetCHARTING.WinForms.SeriesType.Line;
                break;
            }

            s.LegendEntry.Value = "";

            int dataCol = 0;  

            // Fields and column infos advance together, so ColumnInfos[i] describes Fields[i]. A
            // displayed double or int64 field not hinted as date-time becomes dataCol. Example:
            // fields text, int64 with cdtDATETIME, double with cdtDEFAULT give dataCol 2. If no
            // field qualifies, dataCol stays 0.
            if (0 < rows.GetLength(0))
            {
                PARow row = rows[0];
                int colInfosLen = ci.ColumnInfos.GetLength(0);
                int colInfo = 0;
                for (int fieldI = 0; fieldI < row.Fields.GetLength(0); ++fieldI, ++colInfo)
                {
                    PAField f = row.Fields[fieldI];
                    if ((int)eSQLDataType.sdtDOUBLE == f.dataType ||
                        (int)eSQLDataType.sdtINT64 == f.dataType)
                    {
                        if (colInfo < colInfosLen && ci.ColumnInfos[colInfo].bDisplay == true)
                        {
                            switch(ci.ColumnInfos[colInfo].displayHint)
                            {
                            case (int)eColumnDisplayType.cdtDATETIME:
                                 break;
                            case (int)eColumnDisplayType.cdtDEFAULT:
                            case (int)eColumnDisplayType.cdtPERCENT:
                            case (int)eColumnDisplayType.cdtBYTES:
                            default:
                                 dataCol = fieldI;
                                 break;
                            }
                        }
                    }
                    // The loop stops at the first qualifying field past index 0. A qualifying
                    // field 0 does not stop it, so a later qualifying field can replace it.
                    if (0 != dataCol)
                    {
                        break;
                    }
                }
            }

            foreach (PARow row in rows)
            {
                // Every row must have a field at dataCol, because all rows are assumed to have the
                // first row's layout.
                PAField field = row.Fields[dataCol]; 
                dotnetCHARTING.WinForms.Element e = new dotnetCHARTING.WinForms.Element();
                double value = 0;
                // A parse failure plots as 0 and is logged through Request.RecordErrMsg instead of
                // aborting the chart; non-numeric types also give 0.
                try
                {
                    switch (field.dataType)
                    {
                        case (int)eSQLDataType.sdtDOUBLE:
                            // The invariant culture makes a decimal point parse the same on any
                            // machine locale.
                            value = Double.Parse(field.val, CultureInfo.InvariantCulture);
                            break;
                        case (int)eSQLDataType.sdtINT64:
                            value = Convert.ToInt64(field.val);
                            break;
                        default:
                            value = 0;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    value = 0;
                    StringBuilder msg = new StringBuilder();
                    msg.AppendFormat("Value parse exception.  Val={0}, Type={1}, Stack={2}", field.val, field.dataType, ex.StackTrace);
                    Request.RecordErrMsg("PAChart", msg.ToString());
                }

                // ColumnInfos must have an entry at dataCol, or the index error reaches the
                // caller's catch. Byte-hinted values are divided by the power of 1024 for
                // yAxisUnit, so 3145728 with uMB becomes 3; other units leave the value as it is.
                if ((int)eColumnDisplayType.cdtBYTES == ci.ColumnInfos[dataCol].displayHint)
                {
                    switch(ci.yAxisUnit)
                    {
                        case (int)eUnits.uEB:
                            value /= 1152921504606846976.0;
                            break;
                        case (int)eUnits.uPB:
                            value /= 1125899906842624.0;
                            break;
                        case (int)eUnits.uTB:
                            value /= 1099511627776.0;
                            break;
                        case (int)eUnits.uGB:
                            value /= 1073741824.0;
                            break;
                        case (int)eUnits.uMB:
                            value /= 1048576.0; 
                            break;
                        case (int)eUnits.uK:
                            value /= 1024; 
                            break;
                        default:
                            break;
                    }
                }            

                // A zero uptime sample is raised to cUptimeDown and gets a red down-triangle
                // marker, so down periods stay visible.
                if ((int)eGraphType.gtUPTIME == ci.chartType && 0 == value)
                {
                    value = CreateChartsClass.cUptimeDown;
                    e.ForceMarker = true;
                    e.Marker = new dotnetCHARTING.WinForms.ElementMarker(dotnetCHARTING.WinForms.ElementMarkerType.DownTriangle, 8, Color.Red);     
                }

                e.YValue = value;

                // The extremes use the adjusted value, after byte scaling and the uptime
                // substitution.
                highestVal = Math.Max(highestVal, e.YValue);
                lowestVal = Math.Min(lowestVal, e.YValue);

                // With a date-time column, that field is read as whole Unix seconds in UTC and
                // shown in local time. Otherwise the element is named from field 0: text as it is,
                // a number by its plotted value, and other types left unnamed.
                if (-1 != ci.dateTimeCol)
                {
                    PAField dateTime = row.Fields[ci.dateTimeCol];
                    e.XDateTime = this.DateTimeFromtimet64UTC(Convert.ToInt64(dateTime.val)).ToLocalTime(); 
                }
                else
                {
                    PAField tempField = row.Fields[0]; 
                    switch (tempField.dataType)
                    {
                        case (int)eSQLDataType.sdtUNKNOWN:
                        case (int)eSQLDataType.sdtBLOB:
                        case (int)eSQLDataType.sdtNULL:
                        default:
                            break;
                        case (int)eSQLDataType.sdtTEXT:
                            e.Name = tempField.val;
                            break;
                        case (int)eSQLDataType.sdtDOUBLE:
                        case (int)eSQLDataType.sdtINT64:
                            // Uses the plotted value rather than the field text, so byte scaling
                            // or the uptime value 5 shows in the name.
                            e.Name = e.YValue.ToString();
                            break;
                    }
                }
                s.Elements.Add(e);
            }

            return s;
        }

        /// <summary>
        /// Adds the seconds to the Unix epoch in UTC; 86400 gives one day after the epoch, and
        /// negative inputs fall before it.
        /// </summary>
        DateTime DateTimeFromtimet64UTC(long time64t)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(time64t);
        } 
    }
}
