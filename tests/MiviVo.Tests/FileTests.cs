/*
 * Exercises a shown MainForm through Kit's reflection helpers, which read private fields with F,
 * call private methods with Call and press buttons with Btn. The tests cover loading files in
 * three formats, reading USB reports, switching language, clearing the log and exporting. Each
 * test runs inside OnUi, so the app folders and the language start fresh every time. Answer must
 * come before any step that can raise a dialog, and Seen then lists the dialog texts in order.
 * Shown checks the chart series, the limit strip lines, the grid and the summary in one assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using OfficeOpenXml;
using Xunit;
using static MiviVo.Tests.Kit;
using static MiviVo.Tests.ScanTests;

namespace MiviVo.Tests
{
    // Files: opening the three formats, USB reports, Excel and report export; also the language
    // bar and the link log's Clear.
    public class FileTests
    {
        /// <summary>
        /// The same hex digits as the S/N row of UsbReport, read as a number; tests use it to key
        /// the form's prmOf, usbSessions and seen dictionaries.
        /// </summary>
        const ulong Id = 0xA1B2C3D4E5F6;

        /// <summary>
        /// Each call makes a new uniquely named folder, so files that share a name such as RPT.csv
        /// never overwrite one another.
        /// </summary>
        static string Tmp() { var d = Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Called with no lines, this writes an empty file, which is how the "File is empty" case
        /// is made.
        /// </summary>
        static string Write(string name, params string[] lines) { var p = Path.Combine(Tmp(), name); File.WriteAllLines(p, lines); return p; }

        /// <summary>The program's own CSV: limits 2…8 °C and 30…70 %, 9.0 out of range, one
        /// reading without humidity.</summary>
        static string Own()
        {
            // With limits 2…8 °C and 30…70 %, the session draws two temperature strip lines and
            // two humidity strip lines.
            var s = new Session { Mac = "AA:BB:CC:DD:EE:01", Name = "Cold room", Limits = Store.MakeLimits(2, 8, 30, 70) };
            // A humidity of -1 marks a missing reading, so the humidity series gets 2 points while
            // the temperature series gets 3; 9.0 is the only value above 8.
            double[] t = { 4.0, 9.0, 5.5 }; int[] h = { 50, -1, 52 };
            // 5 * i minutes gives the times 10:00, 10:05 and 10:10.
            for (int i = 0; i < 3; i++) s.Recs.Add(new Rec { Index = i, Time = new DateTime(2024, 3, 25, 10, 5 * i, 0), Temp = t[i], Hum = h[i] });
            var p = Path.Combine(Tmp(), "cold.csv");
            Store.Save(p, s);
            return p;
        }

        /// <summary>A logger's USB "DATA REPORT" with temperature limits 2…8 °C.</summary>
        static string UsbReport() => Write("RPT.csv", "DATA REPORT", "Device Model,MHT-60B", "S/N,A1B2C3D4E5F6",
            "Start Time,25/03/24 10:00", "Log Interval,5 min", "Low Temperature Limit,2", "High Temperature Limit,8",
            "Date,Time,Temperature(°C),Humidity(%RH)", "25/03/24,10:00,4.5,55", "25/03/24,10:05,4.8,56", "25/03/24,10:10,5.1,57");

        /// <summary>
        /// The private field data holds the session the form is showing now.
        /// </summary>
        static Session Data(MainForm f) => F<Session>(f, "data");
        /// <summary>
        /// The text of the first navigation button, used to check which language the window is
        /// built in.
        /// </summary>
        static string Tab0(MainForm f) => F<List<Button>>(F<NavTabs>(f, "tabs"), "btns")[0].Text;

        /// <summary>Temperature and humidity points, temperature and humidity limit lines, grid
        /// rows, and the summary's record count.</summary>
        static void Shown(MainForm f, int t, int h, int lim, int hlim)
        {
            var c = F<Chart>(f, "chart");
            // The temperature count is expected twice, once as series points and once as grid
            // rows, because each reading is one grid row.
            Assert.Equal(new[] { t, h, lim, hlim, t }, new[] { c.Series["T"].Points.Count, c.Series["H"].Points.Count,
                c.ChartAreas[0].AxisY.StripLines.Count, c.ChartAreas[0].AxisY2.StripLines.Count, F<DataGridView>(f, "grid").RowCount });
            Assert.StartsWith("Records: " + t, F<Label>(f, "lblSummary").Text);
        }

        [Fact]
        public void OpenFileChartsEachFormat() => OnUi(() =>
        {
            var f = Main();
            // With no queued answers, every message box gets its first button; Seen is asserted
            // empty at the end, so none of these four loads may raise a dialog.
            Answer();
            Call(f, "LoadFile", Own());
            Shown(f, 3, 2, 2, 2);
            Assert.Contains("Out of range: 1", F<Label>(f, "lblSummary").Text);
            // After a successful load the form switches to its tDev panel.
            Assert.Same(F<Panel>(f, "tDev"), F<NavTabs>(f, "tabs").SelectedTab);

            Call(f, "LoadFile", UsbReport());
            // The report has temperature limit rows but no humidity limit rows, so it draws two
            // temperature lines and no humidity lines.
            Shown(f, 3, 3, 2, 0);
            Assert.Equal(new[] { 4.5, 4.8, 5.1 }, Data(f).Recs.Select(r => r.Temp));
            // 25/03/24 is read day first because 25 cannot be a month; the third row is 10:10.
            Assert.Equal(new DateTime(2024, 3, 25, 10, 10, 0), Data(f).Recs[2].Time);

            Call(f, "LoadFile", Write("export.txt", "Time;Temp;Hum", "2024-03-25 10:00;4.5;55", "2024-03-25 10:05;5.0;"));
            // Semicolon-separated text with an empty humidity cell: 2 temperatures, 1 humidity,
            // and no limits, so no strip lines.
            Shown(f, 2, 1, 0, 0);
            Assert.Equal(new[] { 55, -1 }, Data(f).Recs.Select(r => r.Hum));

            // °F readings: the 2…8 °C limits are 35.6…46.4 °F, and MKT is worked out in kelvin.
            Call(f, "LoadFile", Write("warm.csv", "# MM Data Logger", "# unit=°F", "# limits=2;8;;", "Index,DateTime,Shamsi,Temperature,Humidity",
                "0,2024-03-25 10:00:00,,41.0,", "1,2024-03-25 10:05:00,,50.0,", "2,2024-03-25 10:10:00,,44.6,"));
            // The strip lines are listed high limit first.
            Assert.Equal(new[] { 46.4, 35.6 }, F<Chart>(f, "chart").ChartAreas[0].AxisY.StripLines.Select(l => l.IntervalOffset));
            // 50.0 °F is above 46.4 °F, so it is the one out-of-range reading.
            Assert.EndsWith("MKT 45.7°F   |   Out of range: 1", F<Label>(f, "lblSummary").Text);
            // Store.Report is called directly with an empty info list; &#176; is the HTML entity
            // for the degree sign, and cells above the limit get class 'over'.
            var html = Store.Report(Data(f), Data(f).Limits, new List<KeyValuePair<string, string>>());
            Assert.All(new[] { "45.7&#176;F", "<td class='over'>50.0</td>", "<td>44.6</td>" }, x => Assert.Contains(x, html));
            Assert.Empty(Seen);
        });

        [Fact]
        public void BadFilesSayWhyAndKeepTheData() => OnUi(() =>
        {
            var f = Main();
            Call(f, "LoadFile", Own());
            var d = Data(f);
            // Answer comes after the good load, so Seen holds only the two error texts.
            Answer();
            Call(f, "LoadFile", Write("empty.csv"));
            Call(f, "LoadFile", Write("words.csv", "Name;Value", "fridge;cold", "freezer;colder"));
            Assert.Equal(new[] { "File is empty", "No temperature column found" }, Seen);
            // A failed load keeps the same session object, and the chart and grid still show its
            // counts.
            Assert.Same(d, Data(f));
            Shown(f, 3, 2, 2, 2);
        });

        [Fact]
        public void UsbReportListsTheLoggerAndOpensItsSession() => OnUi(() =>
        {
            // An empty list of simulated loggers, so only the USB report supplies a device.
            Sim();
            var f = Main();
            Answer();
            var files = new List<FileInfo> { new FileInfo(UsbReport()) };
            Call(f, "ArchiveUsb", files);
            // Archiving the same file twice still leaves one copy in usb-reports, as the assertion
            // further down on the single RPT_ file checks.
            Call(f, "ArchiveUsb", files);
            Call(f, "ReadUsbReports", files);
            var row = Row(f, "A1:B2:C3:D4:E5:F6");
            Assert.NotNull(row);
            // Column 3 shows the last reading, 5.1, and column 6 marks the row as coming from USB.
            Assert.Equal("5.1°C", row.SubItems[3].Text);
            Assert.Equal("🔌 USB", row.SubItems[6].Text);
            var p = F<Dictionary<ulong, DevParams>>(f, "prmOf")[Id];
            // The report's limits are kept in F10 units on prmOf[Id]; converted back they give 2.0
            // and 8.0.
            Assert.Equal(new[] { 2.0, 8.0 }, new[] { Proto.F10ToC(p.LoF10.Value), Proto.F10ToC(p.HiF10.Value) });
            Assert.Equal(Id, F<AdvInfo>(f, "cur").Addr);
            // The report's logger becomes the current device, and its stored USB session is the
            // one on screen.
            Assert.Same(F<Dictionary<ulong, Session>>(f, "usbSessions")[Id], Data(f));
            Shown(f, 3, 3, 2, 0);
            Assert.StartsWith("RPT_", Path.GetFileName(Directory.GetFiles(Path.Combine(Docs, "usb-reports")).Single()));
            Assert.Empty(Seen);

            // Reading an empty list clears the Usb flag on the seen entry, and the row's USB mark
            // goes away.
            Call(f, "ReadUsbReports", new List<FileInfo>());
            Assert.False(F<Dictionary<ulong, AdvInfo>>(f, "seen")[Id].Usb);
            Assert.NotEqual("🔌 USB", row.SubItems[6].Text);
        });

        [Fact]
        public void LanguageButtonRebuildsTheWindowAndIsKept() => OnUi(() =>
        {
            var f = Main();
            Btn(f, "عربي").PerformClick();
            // Choosing Arabic flips the whole window to right-to-left and writes lang=ar to
            // settings.ini in Conf.
            Assert.Equal(RightToLeft.Yes, f.RightToLeft);
            Assert.Equal(I18n.Ar["1  Nearby devices"], Tab0(f));
            Assert.Contains("lang=ar", File.ReadAllLines(Path.Combine(Conf, "settings.ini")));
            L.Cur = Lang.En;
            // L.Cur is forced back to English first, so the new window can only come up in Arabic
            // by reading the saved setting.
            using (var g = new MainForm(false))
            {
                Assert.Equal(Lang.Ar, L.Cur);
                Assert.Equal(RightToLeft.Yes, g.RightToLeft);
                Assert.Equal(I18n.Ar["1  Nearby devices"], Tab0(g));
            }
            Btn(f, "اردو").PerformClick();
            Assert.Equal(I18n.Ur["1  Nearby devices"], Tab0(f));
            Assert.Contains("lang=ur", File.ReadAllLines(Path.Combine(Conf, "settings.ini")));
            // Reset so that later code in the same run starts in English; OnUi also resets the
            // language at the start of each test.
            L.Cur = Lang.En;
        });

        [Fact]
        public void PersianCannotBeChosen() => OnUi(() =>
        {
            Directory.CreateDirectory(Conf);
            // The setting is written before the form is built, so construction reads lang=fa.
            File.WriteAllText(Path.Combine(Conf, "settings.ini"), "lang=fa\n");
            var f = Main();
            // An unsupported saved language falls back to English with left-to-right layout.
            Assert.Equal(Lang.En, L.Cur);
            Assert.Equal(RightToLeft.No, f.RightToLeft);
            Assert.Equal("1  Nearby devices", Tab0(f));
            Assert.DoesNotContain(Tree(f).OfType<Button>(), b => b.Text == "فارسی");
        });

        [Fact]
        public void ClearEmptiesTheLinkLog() => OnUi(() =>
        {
            var f = Main();
            Call(f, "AddLog", "hello log");
            Assert.Contains("hello log", F<TextBox>(f, "txtLog").Text);
            // PerformClick raises Click only for a button that can be selected, so the log tab is
            // brought up before the Clear button is pressed.
            F<NavTabs>(f, "tabs").SelectedIndex = 3;
            Btn(F<Panel>(f, "tLog"), "Clear").PerformClick();
            // Clear empties both the logSb buffer and the visible text box.
            Assert.Equal(0, F<System.Text.StringBuilder>(f, "logSb").Length);
            Assert.Equal("", F<TextBox>(f, "txtLog").Text);
        });

        [Fact]
        public void ExcelHoldsTheInfoEveryReadingAndAChart() => OnUi(() =>
        {
            var f = Main();
            Call(f, "LoadFile", Own());
            var s = Data(f);
            var info = (List<KeyValuePair<string, string>>)Call(f, "ReportInfo", s, s.Limits);
            // The info list formats temperature limits with one decimal and a unit, here "2.0 …
            // 8.0 °C".
            Assert.Contains(new KeyValuePair<string, string>("Temp limits", "2.0 … 8.0 °C"), info);
            var x = Path.Combine(Tmp(), "out.xlsx");
            Export.Xlsx(x, s, s.Limits, info);
            using (var pk = new ExcelPackage(new FileInfo(x)))
            {
                var sum = pk.Workbook.Worksheets["Summary"];
                // The Summary sheet holds one info pair per row, key in column 1 and value in
                // column 2, in list order.
                Assert.Equal(info.Select(kv => kv.Key + "=" + kv.Value),
                    Enumerable.Range(1, info.Count).Select(r => sum.Cells[r, 1].Text + "=" + sum.Cells[r, 2].Text));
                var ws = pk.Workbook.Worksheets["Chart"];
                // One header row plus three readings ends at row 4.
                Assert.Equal(4, ws.Dimension.End.Row);
                Assert.Equal(new[] { 4.0, 9.0, 5.5 }, Enumerable.Range(2, 3).Select(r => Convert.ToDouble(ws.Cells[r, 3].Value)));
                // The missing humidity (-1) is written as an empty cell, not as -1.
                Assert.Equal(new object[] { 50.0, null, 52.0 }, Enumerable.Range(2, 3).Select(r => ws.Cells[r, 4].Value == null ? null : (object)Convert.ToDouble(ws.Cells[r, 4].Value)));
                // The single drawing on the Chart sheet is the chart.
                Assert.Equal(1, ws.Drawings.Count);
            }
        });

        [Fact]
        public void ExportsWithoutDataSayNothingToExport() => OnUi(() =>
        {
            Sim();
            var f = Main();
            // Any plain dialog, such as a Save dialog, is cancelled; message boxes still take
            // their first button.
            Answer((Action<Form>)(d => d.DialogResult = DialogResult.Cancel));   // a Save dialog, if any
            Call(f, "ExportCsv");
            Call(f, "ExportReport");
            // With no data loaded, both exports stop with a message box, in call order.
            Assert.Equal(new[] { "Nothing to export", "Nothing to report" }, Seen);
        });

        [Fact]
        public void ReportIsWrittenAsPdfOrElseHtml() => OnUi(() =>
        {
            var f = Main();
            Call(f, "LoadFile", Own());
            Answer();
            // The report goes into Docs/reports; Export.PdfAvailable decides between PDF and HTML,
            // so each branch checks one format.
            Call(f, "ExportReport");
            var dir = Path.Combine(Docs, "reports");
            if (Export.PdfAvailable)
            {
                var pdf = Directory.GetFiles(dir).Single();
                Assert.EndsWith(".pdf", pdf);
                // A PDF file starts with the four ASCII bytes %PDF.
                Assert.Equal("%PDF", new string(File.ReadAllBytes(pdf).Take(4).Select(b => (char)b).ToArray()));
            }
            else
            {
                var html = File.ReadAllText(Directory.GetFiles(dir, "*.html").Single());
                Assert.Contains("DATA REPORT", html);
                // 9.0 is above the 8 °C limit, so its cell carries class 'over', while 5.5 is
                // plain.
                Assert.Contains("<td class='over'>9.0</td>", html);
                Assert.Contains("<td>5.5</td>", html);
            }
            Assert.Empty(Seen);
        });
    }
}
