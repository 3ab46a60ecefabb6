/*
 * Drives the device and data side of the main form: a strip of buttons for active loggers, a
 * showcase panel with live readings, a chart and summary of the loaded session, file opening,
 * spreadsheet and report export, and a scan of removable drives for report files. UpdateShowcase
 * calls RefreshStrip first, so every showcase refresh also refreshes the strip. LoadFile replaces
 * the shared data session and then calls ShowData, which rebuilds the series, limit lines and
 * summary. Exports go through ReportData, which builds a session from the current device's live
 * buffer when no records are loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace MiviVo
{
    internal partial class MainForm
    {
        /// <summary>
        /// Rebuilds the button strip only when the shown loggers, their order, the selection or
        /// L.Code change; button texts are updated in place on every call, so frequent calls don't
        /// recreate controls.
        /// </summary>
        void RefreshStrip()
        {
            if (devStrip == null) return;
            // A logger is shown if it is on USB, has an entry in links, or had data within 90
            // seconds; unknown serials (index -1) map to 999 so they sort after listed ones,
            // keeping their relative order because OrderBy is stable.
            var devs = seen.Values.Where(x => x.IsLogger &&
                (x.Usb || links.ContainsKey(x.Addr) || (x.HasData && (DateTime.Now - x.Seen).TotalSeconds < 90)))
                .OrderBy(x => { int k = connOrder.IndexOf(SerialOf(x)); return k < 0 ? 999 : k; }).ToList();
            // Signature of the strip: hex addresses in display order, the selected address (empty
            // when none), then L.Code; for example devices 1A and 2B with 2B selected give
            // "1A,2B|2B|" plus the code.
            string key = string.Join(",", devs.Select(x => x.Addr.ToString("X"))) + "|" + (cur == null ? "" : cur.Addr.ToString("X")) + "|" + L.Code;
            // A Tag that is not a string, as on the first call, forces a rebuild.
            if (!(devStrip.Tag is string) || (string)devStrip.Tag != key)
            {
                devStrip.SuspendLayout();
                devStrip.Controls.Clear();
                devStrip.Controls.Add(new Label { Text = L.T("دستگاه‌های فعال:", "Active devices:"), AutoSize = true, Margin = new Padding(0, 18, 10, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI Semibold", 10f) });
                foreach (var d in devs)
                {
                    // The click handler captures d; selection is tested by reference identity with
                    // cur, not by address.
                    bool sel = d == cur;
                    var b = new Button
                    {
                        Tag = d, AutoSize = false, Size = new Size(250, 54),
                        FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 6), Cursor = Cursors.Hand,
                        BackColor = sel ? Theme.Red : Color.White,
                        ForeColor = sel ? Color.White : Theme.Ink,
                        Font = new Font("Segoe UI Semibold", 9.5f),
                        UseMnemonic = false
                    };
                    b.FlatAppearance.BorderSize = 2;
                    b.FlatAppearance.BorderColor = sel ? Theme.Red : Theme.Green;
                    b.FlatAppearance.MouseOverBackColor = sel ? Theme.RedDark : Theme.RedSoft;
                    // Clicking the already selected device does nothing.
                    b.Click += (s2, e2) => { if (d != cur) SelectDevice(d, true); };
                    devStrip.Controls.Add(b);
                }
                // The trailing button opens the tScan tab; its text becomes a connect hint when no
                // logger qualifies.
                var add = new Button
                {
                    Text = devs.Count == 0 ? L.T("هیچ دستگاهی وصل نیست — 🔗 اتصال در تبِ ۱", "No device connected — 🔗 connect in tab 1") : L.T("+ افزودنِ دستگاه", "+ Add device"),
                    AutoSize = true, MinimumSize = new Size(0, 54),
                    FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 6), Cursor = Cursors.Hand,
                    ForeColor = Theme.Muted, BackColor = Theme.Soft, UseMnemonic = false
                };
                add.FlatAppearance.BorderColor = Theme.Line;
                add.Click += (s2, e2) => { tabs.SelectedTab = tScan; };
                devStrip.Controls.Add(add);
                // The key is stored only after the rebuild, so the next call with the same state
                // skips it.
                devStrip.Tag = key;
                devStrip.ResumeLayout();
            }
            // Runs on every call; controls whose Tag is not an AdvInfo, the label and the trailing
            // button, are skipped.
            foreach (Control c in devStrip.Controls)
            {
                var x = c.Tag as AdvInfo;
                if (x == null) continue;
                string sn = SerialOf(x);
                // First line: display name and the last four serial characters, or the whole
                // serial if shorter, through Math.Max. Second line: temperature with its unit,
                // humidity only when Hum is not negative, then a USB marker for UsbOnly devices or
                // the status text; without data, the USB marker or a dash.
                string t = "● " + DisplayName(x) + "  ·  …" + sn.Substring(Math.Max(0, sn.Length - 4)) + Environment.NewLine
                            + (x.HasData ? Proto.N(x.Temp) + (x.Fahr ? "°F" : "°C") + (x.Hum >= 0 ? "     " + x.Hum + "%" : "") + "     " + (UsbOnly(x) ? "🔌 USB" : Proto.StatusText(x.Status))
                                         : x.Usb ? "🔌 USB" : "—");
                // Assigning only on change avoids repainting every button each call.
                if (c.Text != t) c.Text = t;
            }
        }

        // ---- live showcase : the selected logger ----
        void UpdateShowcase()
        {
            RefreshStrip();
            if (dview == null) return;
            // Shown device: the connected current device, else the row selected in lvScan, else
            // the strongest-Rssi logger seen within 60 seconds; x can still end up null.
            AdvInfo x = null;
            if (link != null && cur != null) x = cur;
            else if (lvScan != null && lvScan.SelectedItems.Count > 0) x = lvScan.SelectedItems[0].Tag as AdvInfo;
            if (x == null || !x.IsLogger)
                x = seen.Values.Where(v => v.IsLogger && (DateTime.Now - v.Seen).TotalSeconds < 60).OrderByDescending(v => v.Rssi).FirstOrDefault();
            // A null result from AlarmNow counts as no alarm.
            dview.Show(x, AlarmNow(x) ?? false);

            // Model code 0x93, and no device at all, are shown as MHT-60B; other codes go through
            // Proto.ModelName.
            string model = x == null || x.Model == 0x93 ? "MHT-60B" : Proto.ModelName(x.Model);
            dviewInfo.Set(new[] { new[] { L.T("برند", "Brand"), "RendaLix" }, new[] { L.T("مدل", "Model"), model } });

            devRows.Items.Clear();
            // Rows with a serial in connOrder come first by its position; others follow at 100000
            // plus their foundOrder index, so an address missing from foundOrder gets 99999 and
            // sorts before found ones.
            Func<AdvInfo, int> rank = v => { int k = connOrder.IndexOf(SerialOf(v)); return k < 0 ? 100000 + foundOrder.IndexOf(v.Addr) : k; };
            // No is the count before the add, so rows are numbered from 1; Live means data within
            // 45 seconds, Fresh means linked or seen within 60.
            foreach (var v in seen.Values.Where(v => v.IsLogger).OrderBy(rank))
                devRows.Items.Add(new DeviceRows.Item { Addr = v.Addr, Name = DisplayName(v) + " · " + (v.Model == 0x93 ? "MHT-60B" : Proto.ModelName(v.Model)), Serial = SerialOf(v), No = devRows.Items.Count + 1, Connected = links.ContainsKey(v.Addr), Usb = v.Usb, Live = v.HasData && (DateTime.Now - v.Seen).TotalSeconds < 45, Fresh = links.ContainsKey(v.Addr) || (DateTime.Now - v.Seen).TotalSeconds < 60, Selected = x != null && x.Addr == v.Addr });
            devRows.Invalidate();
        }

        /// <summary>
        /// Fills the device tab's side panel for cur: the three big readings and the information
        /// rows, the last ones from prm when the parameters are known. With no device it clears.
        /// </summary>
        void RefreshDevInfo()
        {
            if (lvInfo == null) return;
            lvInfo.BeginUpdate();
            lvInfo.Items.Clear();
            bool has = cur != null && cur.HasData;
            Big(lblTemp, has ? Proto.N(cur.Temp) + (cur.Fahr ? "°F" : "°C") : "—", cur == null || has ? L.T("دما", "Temp") : L.T("در انتظارِ سیگنال…", "Waiting for signal…"));
            Big(lblHum, has && cur.Hum >= 0 ? cur.Hum + "%" : "—", L.T("رطوبت", "Humidity"));
            Big(lblBatt, has && cur.Batt >= 0 ? cur.Batt + "%" : "—", L.T("باتری", "Battery"));
            if (cur != null)
            {
                Func<short?, string> c = v => v.HasValue ? Proto.N(Proto.F10ToC(v.Value)) : "—";
                AddInfo(L.T("نام", "Name"), !string.IsNullOrEmpty(curName) ? curName : Alias(cur) ?? cur.Name);
                AddInfo(L.T("مدل", "Model"), Proto.ModelName(cur.Model));
                AddInfo(L.T("سریال", "Serial No."), SerialOf(cur));
                AddInfo("MAC", cur.Mac);
                AddInfo(L.T("اتصال", "Link"), links.ContainsKey(cur.Addr) ? L.T("● متصل (بلوتوث)", "● Connected (Bluetooth)")
                    : cur.Usb ? L.T("🔌 اتصالِ USB", "🔌 USB connected") : L.T("○ قطع", "○ Disconnected"));
                if (cur.HasData)
                {
                    AddInfo(L.T("وضعیت", "Status"), Proto.StatusText(cur.Status));
                    AddInfo(L.T("آلارم", "Alarm"), Proto.AlarmText(cur.Flags));
                    AddInfo(L.T("تعدادِ آلارم", "Alarm count"), cur.AlarmCount.ToString(IC));
                }
                AddInfo(L.T("فریمور", "Firmware"), cur.Fw);
                AddInfo(L.T("شروعِ ضبط", "Recording start"), cur.StartTs > 0 ? Proto.Fmt(Proto.FromUnix(cur.StartTs)) : "—");
                if (prm != null)
                {
                    AddInfo(L.T("فاصلهٔ ضبط", "Interval"), prm.Interval + L.T(" دقیقه", " min"));
                    AddInfo(L.T("تأخیرِ شروع", "Start delay"), prm.Delay + L.T(" دقیقه", " min"));
                    AddInfo(L.T("ظرفیت", "Capacity"), prm.MaxCount.ToString("N0", IC) + L.T(" رکورد / ", " records / ") + prm.Days + L.T(" روز", " days"));
                    AddInfo(L.T("حدِ دما", "Temp limits"), prm.LoF10 == null && prm.HiF10 == null ? L.T("ندارد", "None") : c(prm.LoF10) + " … " + c(prm.HiF10) + " °C");
                    AddInfo(L.T("حدِ رطوبت", "Hum limits"), prm.LoHum == null && prm.HiHum == null ? L.T("ندارد", "None")
                        : (prm.LoHum.HasValue ? prm.LoHum.ToString() : "—") + " … " + (prm.HiHum.HasValue ? prm.HiHum.ToString() : "—") + " %");
                }
            }
            lvInfo.EndUpdate();
        }

        /// <summary>
        /// Whether the showcase's alarm LED is lit: null without a device or a reading, true for
        /// reported alarm bits or a reading outside the limits known for the device.
        /// </summary>
        bool? AlarmNow(AdvInfo x)
        {
            if (x == null || !x.HasData) return null;
            DevParams p;
            return x.AlarmBits != 0 || prmOf.TryGetValue(x.Addr, out p) && p.Temp(x.Temp, x.Fahr).Outside;
        }

        void AddInfo(string k, string v) { lvInfo.Items.Add(new ListViewItem(new[] { k, v ?? "" })); }

        // ---- chart ----
        void ShowData()
        {
            if (chart == null) return;
            var recs = data.Recs;
            var st = chart.Series["T"];
            var sh = chart.Series["H"];
            st.Points.Clear(); sh.Points.Clear();
            var ca = chart.ChartAreas[0];
            // Limit lines are cleared up front so old limits never remain when Lim is null or
            // there are no records.
            ca.AxisY.StripLines.Clear(); ca.AxisY2.StripLines.Clear();
            ca.AxisY.Title = L.T("دما", "Temp") + " " + data.Unit;
            bool fahr = data.Unit.Contains("F");

            if (recs.Count > 0)
            {
                st.Points.DataBindXY(recs.Select(r => r.Time).ToArray(), recs.Select(r => r.Temp).ToArray());
                var withH = recs.Where(r => r.Hum >= 0).ToList();
                // Humidity is plotted only for records with Hum >= 0, and the secondary axis is
                // enabled only when such records exist.
                if (withH.Count > 0) sh.Points.DataBindXY(withH.Select(r => r.Time).ToArray(), withH.Select(r => (double)r.Hum).ToArray());
                ca.AxisY2.Enabled = withH.Count > 0 ? AxisEnabled.True : AxisEnabled.False;

                var p = Lim;
                if (p != null)
                {
                    // Temperature limits are drawn and labelled in data.Unit, as the readings are;
                    // humidity limits are drawn only when humidity points exist.
                    if (p.HiF10.HasValue) ca.AxisY.StripLines.Add(Limit(p.InUnit(p.HiF10.Value, fahr), Theme.Red, data.Unit));
                    if (p.LoF10.HasValue) ca.AxisY.StripLines.Add(Limit(p.InUnit(p.LoF10.Value, fahr), Theme.Red, data.Unit));
                    if (withH.Count > 0 && p.HiHum.HasValue) ca.AxisY2.StripLines.Add(Limit(p.HiHum.Value, Theme.Purple, "%"));
                    if (withH.Count > 0 && p.LoHum.HasValue) ca.AxisY2.StripLines.Add(Limit(p.LoHum.Value, Theme.Purple, "%"));
                }
            }
            ShowLive();
            // Zoom reset and rescaling happen after ShowLive so the axes fit the new points.
            ca.AxisX.ScaleView.ZoomReset(0);
            ca.RecalculateAxesScale();

            // Setting RowCount to 0 first makes the grid drop its rows even when the new count
            // equals the old one.
            grid.RowCount = 0;
            grid.RowCount = recs.Count;

            // With no records the hint and LiveSummary replace the statistics, since Min, Max and
            // Average throw on an empty sequence.
            if (recs.Count == 0) { lblSummary.Text = L.T("داده‌ای نیست. به دستگاه وصل شوید یا فایلی باز کنید.", "No data. Connect to a device or open a file."); LiveSummary(); return; }

            var hums = recs.Where(r => r.Hum >= 0).ToList();
            var s = new StringBuilder();
            s.Append(L.T("رکورد: ", "Records: ")).Append(recs.Count.ToString("N0", IC));
            // The period uses the first and last record times, so it assumes records are in time
            // order.
            s.Append("   |   ").Append(Proto.Fmt(recs[0].Time)).Append(" → ").Append(Proto.Fmt(recs[recs.Count - 1].Time));
            s.Append("   |   ").Append(L.T("دما ", "Temp ")).Append(Proto.N(recs.Min(r => r.Temp))).Append(" … ").Append(Proto.N(recs.Max(r => r.Temp))).Append(L.T("  میانگین ", "  avg ")).Append(Proto.N(recs.Average(r => r.Temp))).Append(data.Unit);
            if (hums.Count > 0) s.Append("   |   ").Append(L.T("رطوبت ", "Hum ")).Append(hums.Min(r => r.Hum)).Append("…").Append(hums.Max(r => r.Hum)).Append('%');
            s.Append("   |   MKT ").Append(Proto.N(Store.Mkt(recs, fahr))).Append(data.Unit);
            var lim = Lim;
            if (lim != null && (lim.HiF10 != null || lim.LoF10 != null))
            {
                // Counted only when a temperature limit exists; each record is tested with
                // lim.Temp(...).Outside in the data's unit.
                int n = recs.Count(r => lim.Temp(r.Temp, fahr).Outside);
                s.Append("   |   ").Append(L.T("خارج از محدوده: ", "Out of range: ")).Append(n.ToString("N0", IC));
            }
            lblSummary.Text = s.ToString();
        }

        /// <summary>
        /// A zero-width strip at IntervalOffset v draws a horizontal dashed line; percentage labels
        /// are rounded to whole numbers, others go through Proto.N.
        /// </summary>
        static StripLine Limit(double v, Color c, string unit)
        {
            return new StripLine
            {
                IntervalOffset = v, StripWidth = 0,
                BorderColor = c, BorderWidth = 2, BorderDashStyle = ChartDashStyle.Dash,
                Text = (unit == "%" ? v.ToString("0", IC) : Proto.N(v)) + " " + unit,
                ForeColor = c, TextAlignment = StringAlignment.Far
            };
        }

        void OpenFile()
        {
            using (var d = new OpenFileDialog { Filter = "CSV/TXT|*.csv;*.txt|*.*|*.*", InitialDirectory = Store.DevDir })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                LoadFile(d.FileName);
            }
        }

        /// <summary>
        /// If Store.Import throws, data keeps the previous session; a failure after the assignment
        /// leaves the new session with the display partly updated, and Err shows the message either
        /// way.
        /// </summary>
        void LoadFile(string path)
        {
            try
            {
                data = Store.Import(path);
                // A nameless session takes the file name, which export file names are built from.
                if (string.IsNullOrEmpty(data.Name)) data.Name = Path.GetFileName(path);
                tabs.SelectedTab = tDev;
                ShowData();
                RefreshDevInfo();
                SetStatus(L.T("فایل باز شد: ", "Opened: ") + Path.GetFileName(path));
            }
            catch (Exception ex) { Err(ex.Message); }
        }

        // ---- export ----
        string BaseName()
        {
            // Falls back to "logger" for an empty name, appends the time as yyyyMMdd_HHmm, then
            // turns every invalid file-name character into an underscore.
            string n = (data.Name.Length > 0 ? data.Name : "logger") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm", IC);
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        // without downloaded records, report what the live stream of the current device has
        Session ReportData()
        {
            // Loaded records win; otherwise only the current device's liveBuf entry is used, and
            // null means there is nothing to export.
            if (data.Recs.Count > 0) return data;
            List<Rec> live;
            if (cur == null || !liveBuf.TryGetValue(cur.Addr, out live) || live.Count == 0) return null;
            var d = new Session { Mac = cur.Mac, Name = (Alias(cur) ?? SerialOf(cur)) + " (" + L.T("زنده", "Live") + ")", Model = Proto.ModelName(cur.Model), Unit = cur.Fahr ? "°F" : "°C", Limits = prm };
            // Live records are copied into new Rec objects with Index renumbered from 0.
            for (int i = 0; i < live.Count; i++) d.Recs.Add(new Rec { Index = i, Time = live[i].Time, Temp = live[i].Temp, Hum = live[i].Hum });
            return d;
        }
        /// <summary>
        /// Builds report header rows; optional rows appear only when their data exist, and a
        /// missing limit bound shows as a dash, so LoHum null with HiHum 80 gives "— … 80 %".
        /// </summary>
        List<KeyValuePair<string, string>> ReportInfo(Session d, DevParams p)
        {
            var info = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (k, v) => info.Add(new KeyValuePair<string, string>(k, v));
            add(L.T("برند", "Brand"), "RendaLix"); add(L.T("مدل", "Model"), d.Model.Length > 0 ? d.Model : "MHT-60B"); add(L.T("دستگاه", "Device"), d.Name);
            // The serial is the MAC with colons removed, in lower case.
            if (d.Mac.Length > 0) add(L.T("سریال", "Serial No."), d.Mac.Replace(":", "").ToLowerInvariant());
            if (d.Start > 0) add(L.T("شروعِ ضبط", "Recording start"), Proto.Fmt(Proto.FromUnix(d.Start)));
            if (d.Recs.Count > 0) add(L.T("بازهٔ داده", "Data period"), Proto.Fmt(d.Recs[0].Time) + " → " + Proto.Fmt(d.Recs[d.Recs.Count - 1].Time));
            if (d.Interval > 0) add(L.T("فاصلهٔ ضبط", "Interval"), d.Interval + L.T(" دقیقه", " min"));
            if (p != null && (p.LoF10 != null || p.HiF10 != null)) add(L.T("حدِ مجازِ دما", "Temp limits"), (p.LoF10 != null ? Proto.N(Proto.F10ToC(p.LoF10.Value)) : "—") + " … " + (p.HiF10 != null ? Proto.N(Proto.F10ToC(p.HiF10.Value)) : "—") + " °C");
            if (p != null && (p.LoHum != null || p.HiHum != null)) add(L.T("حدِ مجازِ رطوبت", "Humidity limits"), (p.LoHum != null ? p.LoHum.ToString() : "—") + " … " + (p.HiHum != null ? p.HiHum.ToString() : "—") + " %");
            return info;
        }

        /// <summary>
        /// Creates the reports folder under Store.Root on every read, so callers can write into it
        /// directly.
        /// </summary>
        string ReportDir
        {
            get
            {
                string d = Path.Combine(Store.Root, "reports");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        void ExportCsv()
        {
            var session = ReportData();
            if (session == null) { Err(L.T("داده‌ای برای خروجی نیست", "Nothing to export")); return; }
            // The session's own limits take precedence over Lim.
            var dp = session.Limits ?? Lim;
            using (var d = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                FileName = BaseNameOf(session) + ".xlsx",
                InitialDirectory = ReportDir
            })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The chosen name's extension decides the format: .csv goes through
                    // Store.Save, anything else is written as xlsx with limits and header info.
                    if (d.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) Store.Save(d.FileName, session);
                    else Export.Xlsx(d.FileName, session, dp, ReportInfo(session, dp));
                    SetStatus(L.T("ذخیره شد: ", "Saved: ") + Path.GetFileName(d.FileName));
                    // Opening the saved file is best effort; failure here is ignored and not
                    // reported as an export error.
                    try { System.Diagnostics.Process.Start(d.FileName); } catch { }
                }
                catch (Exception ex) { AddLog("export: " + ex); Err(ex.Message); }
            }
        }

        void ExportReport()
        {
            var d = ReportData();
            if (d == null) { Err(L.T("داده‌ای برای گزارش نیست", "Nothing to report")); return; }
            var dp = d.Limits ?? Lim;
            var info = ReportInfo(d, dp);
            try
            {
                // PDF is tried first; any exception is logged and control falls through to the
                // HTML report, while finally clears the wait cursor on both paths.
                if (Export.PdfAvailable)
                {
                    string pdf = Path.Combine(ReportDir, BaseNameOf(d) + ".pdf");
                    UseWaitCursor = true;
                    Export.Pdf(pdf, d, dp, info);
                    // Waits up to 40 × 100 ms, four seconds, for the file to appear, then
                    // continues whether or not it exists.
                    for (int i = 0; i < 40 && !File.Exists(pdf); i++) System.Threading.Thread.Sleep(100);
                    SetStatus(L.T("گزارشِ PDF ساخته شد: ", "PDF report saved: ") + Path.GetFileName(pdf));
                    OpenPdf(pdf);
                    return;
                }
            }
            catch (Exception ex) { AddLog("pdf: " + ex); }
            finally { UseWaitCursor = false; }
            string html = Path.Combine(ReportDir, BaseNameOf(d) + ".html");
            // The HTML fallback is written with a UTF-8 byte order mark and opened with the
            // default handler.
            File.WriteAllText(html, Store.Report(d, dp, info), new System.Text.UTF8Encoding(true));
            try { System.Diagnostics.Process.Start(html); } catch { }
            SetStatus(L.T("گزارش ساخته شد (در مرورگر Ctrl+P = ذخیرهٔ PDF)", "Report created (Ctrl+P in browser to save as PDF)"));
        }

        // prefer MS Edge; otherwise the default viewer
        static void OpenPdf(string pdf)
        {
            // Candidates are tried in the 32-bit then the 64-bit Program Files folder; a failed
            // start moves to the next, and the first successful start returns.
            foreach (string c in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe") })
                if (File.Exists(c)) { try { System.Diagnostics.Process.Start(c, "\"" + pdf + "\""); } catch { continue; } return; }
            // Reached only when no candidate exists or every start failed.
            try { System.Diagnostics.Process.Start(pdf); } catch { }
        }

        /// <summary>
        /// Like BaseName, but with a fixed prefix, and spaces also become underscores.
        /// </summary>
        string BaseNameOf(Session d)
        {
            string n = "RendaLix_" + (d.Name.Length > 0 ? d.Name : "logger") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm", IC);
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.Replace(' ', '_');
        }

        // ---- USB drive ----
        void ScanUsb()
        {
            if (lvUsb == null) return;
            DriveInfo[] drives;
            // Only ready removable drives are scanned; if enumeration throws, the list is empty.
            try { drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady).ToArray(); }
            catch { drives = new DriveInfo[0]; }
            var found = new List<FileInfo>();
            foreach (var dr in drives)
            {
                try
                {
                    // Collects root files and one level of non-system folders; unreadable folders
                    // or drives are skipped silently.
                    foreach (var f in dr.RootDirectory.EnumerateFiles("*", SearchOption.TopDirectoryOnly)) found.Add(f);
                    foreach (var d in dr.RootDirectory.EnumerateDirectories())
                        if ((d.Attributes & FileAttributes.System) == 0)
                            try { foreach (var f in d.EnumerateFiles()) found.Add(f); } catch { }
                }
                catch { }
            }
            found = found.Where(f => new[] { ".pdf", ".csv", ".txt", ".xls", ".xlsx" }.Contains(f.Extension.ToLowerInvariant()))
                         .OrderByDescending(f => f.LastWriteTime).ToList();

            // Signature of drive names plus each path followed by its size; when it matches usbSig
            // nothing is archived, read or redrawn. A size change triggers a refresh, a rewrite of
            // equal size does not.
            string sig = string.Join("|", drives.Select(d => d.Name)) + "#" + string.Join("|", found.Select(f => f.FullName + f.Length));
            if (sig == usbSig) return;
            usbSig = sig;
            ArchiveUsb(found);
            ReadUsbReports(found);

            lvUsb.BeginUpdate();
            lvUsb.Items.Clear();
            foreach (var f in found)
            {
                // Every file came from one of these drives, so a drive whose root prefixes the
                // path always exists.
                var dr = drives.First(d => f.FullName.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase));
                // A left-to-right mark (U+200E) precedes the drive name; a failing VolumeLabel
                // read leaves the label out.
                string lbl = "\u200E" + dr.Name;
                try { if (dr.VolumeLabel.Length > 0) lbl += " " + dr.VolumeLabel; }
                catch { }
                // Columns: path relative to the drive root, drive label, size in KB with at most
                // one decimal, last write time; Tag keeps the full path.
                lvUsb.Items.Add(new ListViewItem(new[] { f.FullName.Substring(dr.Name.Length), lbl, (f.Length / 1024.0).ToString("0.#", IC) + " KB", Proto.Fmt(f.LastWriteTime) }) { Tag = f.FullName });
            }
            lvUsb.EndUpdate();
            if (drives.Length == 0)
                lblUsb.Text = L.T("هیچ دستگاهِ USB (حافظه) وصل نیست. دیتالاگر را با کابل به کامپیوتر بزنید؛ این مدل‌ها معمولاً مثلِ فلش دیده می‌شوند و گزارشِ PDF/CSV می‌سازند که اینجا نمایش داده می‌شود.",
                              "No USB storage connected. Plug the logger in with its cable — these loggers usually mount like a flash drive with a PDF/CSV report, which will be listed here.");
            else
                lblUsb.Text = L.T("درایوِ USB پیدا شد: ", "USB drive found: ") + string.Join(", ", drives.Select(d => "\u200E" + d.Name + "\u200E")) + "  —  "
                             + found.Count + L.T(" فایل. CSV را با دوبار کلیک در نمودار ببینید؛ PDF با برنامهٔ پیش‌فرض باز می‌شود. یک نسخهٔ تاریخ‌دار از هر گزارش خودکار در Documents › RendaLix Logger › usb-reports بایگانی می‌شود (دستگاه با هر توقف گزارش را بازنویسی می‌کند).",
                                             " files. Double-click a CSV to chart it; PDFs open in the default viewer. A dated copy of every report is archived to Documents › RendaLix Logger › usb-reports (the logger overwrites it on every stop).");
        }
    }
}
