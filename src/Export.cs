// RendaLix Logger — Excel workbook and PDF report export
// Export.cs
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;

namespace MiviVo
{
    /// <summary>
    /// Writes a session as an .xlsx workbook (EPPlus 4.5, LGPL) with a native line chart, or as a
    /// PDF printed from Store.Report by a headless Edge or Chromium. Column widths are fixed: no
    /// AutoFit, which measures text with System.Drawing fonts, unreliable under Mono.
    /// </summary>
    internal static class Export
    {
        static readonly Color Red = Color.FromArgb(200, 22, 30), Ink = Color.FromArgb(28, 28, 30), Blue = Color.FromArgb(40, 92, 200);

        //=========================================================================
        // Excel: sheet "Summary" = info pairs; sheet "Chart" = readings, limits and the chart
        //=========================================================================
        public static void Xlsx(string path, Session s, DevParams p, List<KeyValuePair<string, string>> info)
        {
            var recs = s.Recs;
            // Limits are stored as tenths of °F; they are shown in the session's unit so they
            // share the temperature axis with the readings (°C unless the session is in °F).
            bool fahr = s.Unit.Contains("F");
            double? hi = p != null && p.HiF10 != null ? (double?)p.InUnit(p.HiF10.Value, fahr) : null;
            double? lo = p != null && p.LoF10 != null ? (double?)p.InUnit(p.LoF10.Value, fahr) : null;
            bool hum = recs.Any(r => r.Hum >= 0);
            // ExcelPackage would open and extend an existing file, so it is removed first.
            if (File.Exists(path)) File.Delete(path);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var ws = package.Workbook.Worksheets.Add(L.T("خلاصه", "Summary"));
                ws.View.RightToLeft = L.Rtl;
                int row = 1;
                foreach (var kv in info) { ws.Cells[row, 1].Value = kv.Key; ws.Cells[row++, 2].Value = kv.Value; }
                ws.Cells[row, 1].Value = L.T("تاریخِ تهیه", "Generated"); ws.Cells[row, 2].Value = Proto.Fmt(DateTime.Now);
                ws.Cells[1, 1, row, 1].Style.Font.Bold = true;
                ws.Column(1).Width = 24; ws.Column(2).Width = 44;

                var d = package.Workbook.Worksheets.Add(L.T("نمودار", "Chart"));
                d.View.RightToLeft = L.Rtl;
                // Columns: #, Time, Temp, Humidity, then one column per limit that is set; the
                // limit columns repeat the same value on every row so they chart as flat lines.
                var hdr = new List<string> { "#", L.T("زمان", "Time"), L.T("دما", "Temp") + " (" + s.Unit + ")", L.T("رطوبت", "Humidity") + " %" };
                int cHi = hi != null ? hdr.Count + 1 : 0; if (hi != null) hdr.Add(L.T("حدِ بالا", "High limit"));
                int cLo = lo != null ? hdr.Count + 1 : 0; if (lo != null) hdr.Add(L.T("حدِ پایین", "Low limit"));
                for (int c = 0; c < hdr.Count; c++) d.Cells[1, c + 1].Value = hdr[c];
                d.Cells[1, 1, 1, hdr.Count].Style.Font.Bold = true;
                for (int i = 0; i < recs.Count; i++)
                {
                    var r = recs[i]; int y = i + 2;
                    d.Cells[y, 1].Value = r.Index + 1; d.Cells[y, 2].Value = r.Time; d.Cells[y, 3].Value = r.Temp;
                    // Missing humidity (-1) leaves the cell empty, which the chart shows as a gap.
                    if (r.Hum >= 0) d.Cells[y, 4].Value = r.Hum;
                    if (cHi > 0) d.Cells[y, cHi].Value = hi.Value;
                    if (cLo > 0) d.Cells[y, cLo].Value = lo.Value;
                    // DevParams.Temp, as in the HTML report: strictly beyond a limit is out of range.
                    if (p != null && p.Temp(r.Temp, fahr).Outside) d.Cells[y, 3].Style.Font.Color.SetColor(Red);
                }
                d.Column(1).Width = 7; d.Column(2).Width = 18; for (int c = 3; c <= hdr.Count; c++) d.Column(c).Width = 12;
                d.View.FreezePanes(2, 1);

                int n = recs.Count + 1;
                if (recs.Count > 0)
                {
                    d.Cells[2, 2, n, 2].Style.Numberformat.Format = "yyyy-mm-dd hh:mm";
                    d.Cells[2, 3, n, hdr.Count].Style.Numberformat.Format = "0.0";
                    d.Cells[2, 4, n, 4].Style.Numberformat.Format = "0";
                    var ch = (ExcelLineChart)d.Drawings.AddChart("readings", eChartType.Line);
                    ch.Title.Text = s.Name.Length > 0 ? s.Name : L.T("دما", "Temp");
                    ch.SetPosition(1, 0, hdr.Count + 1, 0); ch.SetSize(900, 420);
                    ch.Legend.Position = eLegendPosition.Bottom;
                    // Missing humidity is bridged, as in the report's chart (not drawn as 0 %).
                    ch.DisplayBlanksAs = eDisplayBlanksAs.Span;
                    ch.YAxis.Title.Text = hdr[2];
                    var x = d.Cells[2, 2, n, 2];
                    Action<ExcelChart, int, Color, double> addSeries = (c, col, k, w) =>
                    {
                        var e = (ExcelLineChartSerie)c.Series.Add(d.Cells[2, col, n, col], x);
                        e.Header = hdr[col - 1]; e.Marker = eMarkerStyle.None; e.LineColor = k; e.LineWidth = w;
                    };
                    addSeries(ch, 3, Ink, 1.75);
                    if (cHi > 0) addSeries(ch, cHi, Red, 1.25);
                    if (cLo > 0) addSeries(ch, cLo, Red, 1.25);
                    // Humidity gets its own 0–100 % axis on the right, like the report's chart.
                    if (hum)
                    {
                        var hc = ch.PlotArea.ChartTypes.Add(eChartType.Line);
                        hc.UseSecondaryAxis = true; hc.YAxis.MinValue = 0; hc.YAxis.MaxValue = 100;
                        addSeries(hc, 4, Blue, 1.25);
                    }
                    // Times are categories, not a date axis: Excel's automatic date axis would
                    // stack all readings of one day on a single point.
                    const string ChartNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";
                    foreach (System.Xml.XmlElement a in ch.ChartXml.GetElementsByTagName("auto", ChartNs)) a.SetAttribute("val", "0");
                    // EPPlus 4 writes a series' spPr (line colour) before its tx (name); the schema,
                    // and so Excel, wants idx, order, tx, spPr, ...
                    foreach (System.Xml.XmlElement e in ch.ChartXml.GetElementsByTagName("ser", ChartNs)) { var t = e["tx", ChartNs]; if (t != null) e.InsertAfter(t, e["order", ChartNs]); }
                }
                package.Save();
            }
        }

        //=========================================================================
        // PDF: Store.Report printed by a headless Chromium-based browser
        //=========================================================================
        /// <summary>
        /// Edge in either Program Files folder first, as OpenPdf looks for it, then any file
        /// named chromium in a PATH folder; null when none exists.
        /// </summary>
        static string Browser()
        {
            foreach (var f in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                var dir = Environment.GetFolderPath(f);
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, @"Microsoft\Edge\Application\msedge.exe"))) return Path.Combine(dir, @"Microsoft\Edge\Application\msedge.exe");
            }
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // A PATH entry with characters illegal in a path makes Path.Combine throw; skip it.
                try { var c = Path.Combine(dir.Trim('"'), "chromium"); if (dir.Length > 0 && File.Exists(c)) return c; } catch { }
            }
            return null;
        }
        public static bool PdfAvailable { get { return Browser() != null; } }

        public static void Pdf(string path, Session s, DevParams p, List<KeyValuePair<string, string>> info)
        {
            var exe = Browser();
            if (exe == null) throw new FileNotFoundException(L.T("مرورگرِ Edge یا Chromium پیدا نشد", "Neither Edge nor Chromium was found"));
            path = Path.GetFullPath(path);
            string tmp = Path.Combine(Path.GetTempPath(), "rendalix_" + Guid.NewGuid().ToString("N")), html = tmp + ".html";
            File.WriteAllText(html, Store.Report(s, p, info), new UTF8Encoding(true));
            // A stale file would hide a failed print from the check below.
            if (File.Exists(path)) File.Delete(path);
            // A fresh profile folder keeps the headless run apart from a browser the user already
            // has open (which would otherwise take over the command line), and the switches after
            // --no-first-run keep it off the network. Unknown switches are ignored by older
            // versions, so both spellings of "no header/footer" are passed.
            var a = "--headless --disable-gpu --no-sandbox --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                + " --no-pdf-header-footer --print-to-pdf-no-header --user-data-dir=\"" + tmp + "\" --print-to-pdf=\"" + path + "\" \"" + new Uri(html).AbsoluteUri + "\"";
            var log = new StringBuilder();
            try
            {
                using (var pr = Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    DataReceivedEventHandler h = (o, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                    pr.OutputDataReceived += h; pr.ErrorDataReceived += h; pr.BeginOutputReadLine(); pr.BeginErrorReadLine();
                    if (!pr.WaitForExit(60000)) { try { pr.Kill(); } catch { } throw new TimeoutException(L.T("ساختِ PDF بیش از ۶۰ ثانیه طول کشید", "PDF printing took longer than 60 s")); }
                }
            }
            finally
            {
                try { File.Delete(html); } catch { }
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                string t; lock (log) t = log.ToString().Trim();
                throw new IOException(L.T("فایلِ PDF ساخته نشد", "No PDF was written") + (t.Length > 0 ? ": " + t.Substring(Math.Max(0, t.Length - 400)) : ""));
            }
        }
    }
}
