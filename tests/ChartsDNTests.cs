/*
 * Checks CreateChartsClass in two ways: some tests send a chart XML request, draw it into a fresh
 * temp directory, and inspect the PNG files or the error text returned; others build ChartInfo and
 * PARow objects directly and call the private GetSeriesFromDataSet by reflection to check the
 * elements it produces. Sample requests are read from the repository's example folder with their
 * output directory rewritten. Pixel tests find the first series and the threshold line by colour.
 * Each drawing test writes to its own directory, so tests share no output files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using ChartsDN;
using Xunit;

public class ChartsDNTests
{
    /// <summary>
    /// The GUID in the name gives each call an empty directory of its own; the directories are not
    /// deleted afterwards.
    /// </summary>
    static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "chartsdn_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The output directory is redirected only when the sample contains the output element exactly
    /// as written here; otherwise the sample keeps its own directory.
    /// </summary>
    static string Sample(string name, string outDir)
    {
        string xml = File.ReadAllText(Path.Combine(Repo.Root, "001_ChartsDN", "example", "samples", name + ".xml"));
        return xml.Replace("<outputDirectory>/tmp/chartsdn</outputDirectory>", "<outputDirectory>" + outDir + "</outputDirectory>");
    }

    /// <summary>
    /// errMsg starts empty because the call takes it by ref; on failure the tests below expect it
    /// to begin with the step that failed.
    /// </summary>
    static bool Draw(string xml, out string errMsg)
    {
        errMsg = "";
        return new CreateChartsClass().CreateGraphicForReportFromXML(xml, ref errMsg);
    }

    // One chart request of the given type with one data set of (time, value) rows; returns the PNG drawn.
    static Bitmap Chart(int chartType, int unit, int forcePercent, double threshold, params double[] values)
    {
        string dir = NewDir();
        // Each value becomes one row: a type-3 field holding a time one hour (3600) after the
        // previous row's, then a type-2 field holding the value, so values 10,10,10 get times
        // 1700000000, 1700003600 and 1700007200.
        string rows = string.Concat(values.Select((v, i) => $"<r><f ft=\"3\" v=\"{1700000000 + 3600 * i}\"/><f ft=\"2\" v=\"{v}\"/></r>"));
        // Column 0 is marked as the date column (hint 1) and column 1 as a displayed number, so
        // the values form the series; a single 600 by 400 file, c.png, is requested.
        string xml = $@"<chartReq><chartInfo><chartType>{chartType}</chartType><bForcePercent>{forcePercent}</bForcePercent>
<files><file><width>600</width><height>400</height><filename>c.png</filename></file></files><dateTimeCol>0</dateTimeCol>
<columnInfos><columnInfo><display>true</display><displayHint>1</displayHint></columnInfo><columnInfo><display>true</display><displayHint>0</displayHint></columnInfo></columnInfos>
<outputDirectory>{dir}</outputDirectory><yAxisUnit>{unit}</yAxisUnit><reportTitle>t</reportTitle><thresholdLine>{threshold}</thresholdLine></chartInfo>
<dataset><title>s</title><instanceID>1</instanceID><rows>{rows}</rows></dataset></chartReq>";
        string err;
        Assert.True(Draw(xml, out err), err);
        // The bitmap is returned undisposed, and callers wrap it in using.
        return new Bitmap(Path.Combine(dir, "c.png"));
    }

    // Topmost row holding a pixel of the first series (blue) or of the threshold line (red), above the legend.
    static int TopRow(Bitmap b, Func<Color, bool> match)
    {
        // The last 40 rows are skipped so the legend's colour swatches are not counted; a return
        // of -1 means no pixel matched.
        for (int y = 0; y < b.Height - 40; y++)
            for (int x = 0; x < b.Width; x++)
                if (match(b.GetPixel(x, y))) return y;
        return -1;
    }

    /// <summary>
    /// Red requires red to exceed green by more than 80, which rules out greys and pale tints that
    /// pass the other bounds.
    /// </summary>
    static bool Blue(Color c) { return c.B > 150 && c.R < 90 && c.G < 90; }
    static bool Red(Color c) { return c.R > 200 && c.G < 140 && c.B < 140 && c.R - c.G > 80; }

    /// <summary>
    /// Calls the private method with title "s", the rows, the chart info, and bounds 0.0 and
    /// double.MaxValue; if the method is renamed or its parameters change, GetMethod returns null
    /// and Invoke throws.
    /// </summary>
    static dotnetCHARTING.WinForms.Series Series(ChartInfo ci, params PARow[] rows)
    {
        MethodInfo m = typeof(CreateChartsClass).GetMethod("GetSeriesFromDataSet", BindingFlags.NonPublic | BindingFlags.Instance);
        return (dotnetCHARTING.WinForms.Series)m.Invoke(new CreateChartsClass(), new object[] { "s", rows, ci, 0.0, double.MaxValue });
    }

    /// <summary>
    /// Arguments alternate type code and value, so Row(1, "disk", 3, 7) gives a type-1 field "disk"
    /// and a type-3 field "7"; values are stored as text, and an odd trailing argument is dropped.
    /// </summary>
    static PARow Row(params object[] typeAndValue)
    {
        PARow r = new PARow();
        r.Fields = Enumerable.Range(0, typeAndValue.Length / 2).Select(i => new PAField { dataType = (int)typeAndValue[2 * i], val = typeAndValue[2 * i + 1].ToString() }).ToArray();
        return r;
    }

    /// <summary>
    /// displayAndHint alternates bDisplay and displayHint for each column; dateTimeCol -1 means
    /// there is no date column.
    /// </summary>
    static ChartInfo Info(int chartType, int unit, int dateTimeCol, params object[] displayAndHint)
    {
        ChartInfo ci = new ChartInfo { chartType = chartType, yAxisUnit = unit, dateTimeCol = dateTimeCol };
        ci.ColumnInfos = Enumerable.Range(0, displayAndHint.Length / 2).Select(i => new ColumnInfo { bDisplay = (bool)displayAndHint[2 * i], displayHint = (int)displayAndHint[2 * i + 1] }).ToArray();
        return ci;
    }

    [Theory]
    [InlineData("line")]
    [InlineData("bar")]
    [InlineData("pie")]
    [InlineData("pie_multi")]
    [InlineData("simpleline")]
    [InlineData("uptime")]
    public void SampleRequestWritesItsChartFiles(string sample)
    {
        string dir = NewDir();
        // A request that fails after the placeholders leaves them; the real chart then replaces them.
        string err;
        // Replacing both tags keeps the XML well formed but leaves out the column information, so
        // drawing fails after the placeholder is written.
        Assert.False(Draw(Sample(sample, dir).Replace("columnInfos>", "unknownInfos>"), out err));
        byte[] placeholder = File.ReadAllBytes(Path.Combine(dir, sample + ".png"));

        Assert.True(Draw(Sample(sample, dir), out err), err);
        // Each sample writes a full-size file and a _small file at half the size.
        foreach (var f in new[] { Tuple.Create(sample + ".png", 600, 400), Tuple.Create(sample + "_small.png", 300, 200) })
        {
            using (Bitmap b = new Bitmap(Path.Combine(dir, f.Item1)))
            {
                Assert.Equal(f.Item2, b.Width);
                Assert.Equal(f.Item3, b.Height);
            }
        }
        // Different bytes show that the successful draw overwrote the placeholder.
        Assert.NotEqual(placeholder, File.ReadAllBytes(Path.Combine(dir, sample + ".png")));
    }

    [Fact]
    public void RoundTripPingTestAnswersInputAndNumber()
    {
        string output = "";
        // The output is the input text, a space, then the number.
        Assert.True(new CreateChartsClass().RoundTripPingTest("ping", 42, ref output));
        Assert.Equal("ping 42", output);
    }

    [Theory]
    [InlineData(true, 0, true, 0, 7.0)]     // first displayed number after the text column
    [InlineData(false, 0, true, 0, 2.5)]    // a hidden column is passed over
    [InlineData(true, 1, true, 0, 2.5)]     // so is a date column
    [InlineData(false, 0, false, 0, 3.0)]   // and the next displayed one is taken
    public void DataComesFromTheFirstDisplayedNumberColumn(bool show1, int hint1, bool show2, int hint2, double expected)
    {
        // Column 0 is displayed text, columns 1 and 2 vary with the test data, and column 3 is a
        // displayed number; the row holds 7, 2.5 and 3 in columns 1 to 3.
        ChartInfo ci = Info(0, 15, -1, true, 0, show1, hint1, show2, hint2, true, 0);
        var s = Series(ci, Row(1, "disk", 3, 7, 2, "2.5", 3, 3));
        Assert.Equal(expected, s.Elements[0].YValue);
    }

    [Theory]
    [InlineData(4, 3, 3.0)]          // bytes shown in GB
    [InlineData(3, 3, 3072.0)]       // in MB
    [InlineData(2, 3, 3145728.0)]    // in K
    [InlineData(12, 3, 3.0 / 1024)]  // in TB
    [InlineData(4, 0, 3221225472.0)] // not a bytes column: as it is
    public void BytesColumnIsDividedIntoTheAxisUnit(int unit, int hint, double expected)
    {
        // 3221225472 is 3 × 1024³, and each unit step divides by 1024; comparing to 9 decimal
        // places covers the TB fraction.
        var s = Series(Info(1, unit, -1, true, 0, true, hint), Row(1, "C:", 3, 3221225472L));
        Assert.Equal(expected, s.Elements[0].YValue, 9);
    }

    [Theory]
    [InlineData(5, 0, 5.0, true)]     // uptime: zero is drawn as "Down" with a marker
    [InlineData(5, 100, 100.0, false)]
    [InlineData(1, 0, 0.0, false)]    // other charts keep their zero
    public void UptimeZeroBecomesTheDownMarker(int chartType, int value, double expected, bool marker)
    {
        // Column 0 is the date column and column 1 the value; the unit is 6 in every case, so only
        // chartType changes the result.
        var s = Series(Info(chartType, 6, 0, true, 1, true, 0), Row(3, 1700000000, 3, value));
        Assert.Equal(expected, s.Elements[0].YValue);
        Assert.Equal(marker, s.Elements[0].ForceMarker);
        if (marker) Assert.Equal(dotnetCHARTING.WinForms.ElementMarkerType.DownTriangle, s.Elements[0].Marker.Type);
    }

    [Fact]
    public void DateColumnGivesTheTimeOtherwiseColumnZeroNamesTheElement()
    {
        var timed = Series(Info(0, 15, 1, true, 0, true, 1), Row(3, 12, 3, 1700000000)).Elements[0];
        // The time is read as seconds since the Unix epoch and compared in UTC; the value 12 comes
        // from column 0, the displayed number column.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), timed.XDateTime.ToUniversalTime());
        Assert.Equal(12.0, timed.YValue);
        Assert.Null(timed.Name);

        // With no date column, the text in column 0 becomes the element's name and the time keeps
        // its default.
        var named = Series(Info(0, 15, -1, true, 0, true, 0), Row(1, "web01", 3, 12)).Elements[0];
        Assert.Equal("web01", named.Name);
        Assert.Equal(default(DateTime), named.XDateTime);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void PercentUnitWithForcePercentDrawsTheFullPercentAxis(int chartType)
    {
        // 10 % on a 0..100 axis sits far lower than on the axis fitted to the data and threshold (0..21).
        using (Bitmap forced = Chart(chartType, 6, 1, 20, 10, 10, 10))
        using (Bitmap fitted = Chart(chartType, 6, 0, 20, 10, 10, 10))
        {
            // A lower line means a larger row number; the failure message shows both rows.
            Assert.True(TopRow(forced, Blue) > TopRow(fitted, Blue) + 80, $"{TopRow(forced, Blue)} vs {TopRow(fitted, Blue)}");
        }
    }

    [Fact]
    public void NegativeValuesStayOnTheFittedAxis()
    {
        // Values of -10 with a threshold of -5: the axis reaches down to -10, the threshold midway.
        using (Bitmap b = Chart(0, 9, 0, -5, -10, -10, -10))
        {
            // The series should be drawn more than 80 rows below the threshold line.
            Assert.True(TopRow(b, Blue) - TopRow(b, Red) > 80, $"{TopRow(b, Blue)} vs {TopRow(b, Red)}");
        }
    }

    /// <summary>
    /// The requests fail at successive stages: a non-numeric field type fails dataset parsing, a
    /// missing chartInfo fails chart info parsing, and truncated XML fails loading.
    /// </summary>
    [Theory]
    [InlineData("<chartReq><chartInfo><chartType>0</chartType></chartInfo><dataset><rows><r><f ft=\"x\" v=\"1\"/></r></rows></dataset></chartReq>", "Step:deserialize datasets")]
    [InlineData("<chartReq><dataset><rows/></dataset></chartReq>", "Step:deserialize chartinfo")]
    [InlineData("<chartReq><chartInfo>", "Step:loadXML")]
    public void MalformedRequestReturnsFalseWithItsStep(string xml, string step)
    {
        string err;
        Assert.False(Draw(xml, out err));
        // The step name is followed by a comma and then the rest of the error text.
        Assert.StartsWith(step + ",", err);
    }
}
