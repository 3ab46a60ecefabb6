/*
 * Builds the device, USB and log tabs in code and holds the small UI helpers the rest of the form
 * calls. The device tab has a button row, a side panel of live values and device info, and a chart
 * above a virtual-mode grid. Chart and grid both read the shared data.Recs list, and the grid
 * marks temperatures outside the Lim limits in red. Work from other threads reaches the controls
 * through OnUiThread, which posts to the UI thread. SetBusy sets the shared busy flag, the progress
 * bar, the status text and the button states together, ending with UpdateButtons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace MiviVo
{
partial class MainForm : Form
{
    #region ساخت فرم

    /// <summary>
    /// Lays out the device tab. Controls are added to tDev in reverse of their on-screen stacking,
    /// because WinForms docks the last-added control first. So devStrip ends up at the very top,
    /// followed by the separator line, the button row and the side panel, and center fills what is
    /// left.
    /// </summary>
    private void BuildDevTab()
    {
        // ردیف دکمه‌های دستگاه
        devBtns = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                                        Padding = new Padding(0, 0, 0, 4) };
        // Most device commands go through DevAction with a caption, while the PDF, name edit, open
        // file, Excel and zoom buttons call their handlers directly. The zoom reset checks
        // ChartAreas.Count first, and ZoomReset(0) undoes every stored zoom level at once.
        devBtns.Controls.AddRange(new Control[] {
            Btn(L.T("⬇ دریافتِ داده‌های جدید", "⬇ Download new data"), DevAction(L.T("دریافتِ داده…","Downloading…"), () => Download(false)), deviceOnly: true, kind: Kind.Primary),
            Btn(L.T("📄 دریافتِ گزارش (PDF)", "📄 Get report (PDF)"), (s, e) => ExportReport(), deviceOnly: false, kind: Kind.Primary),
            Btn(L.T("⟲ دریافتِ کاملِ دوباره", "⟲ Download all again"), DevAction(L.T("دریافتِ داده…","Downloading…"), () => Download(true)), deviceOnly: true, kind: Kind.Normal),
            Btn(L.T("▶ شروعِ ضبط", "▶ Start recording"), DevAction("", () => StartRec()), deviceOnly: true),
            Btn(L.T("■ توقفِ ضبط", "■ Stop recording"), DevAction("", () => StopRec()), deviceOnly: true),
            Btn(L.T("⚙ تنظیمات", "⚙ Parameters"), DevAction("", () => ChangeSettings()), deviceOnly: true),
            Btn(L.T("🕒 تنظیمِ ساعت", "🕒 Sync clock"), DevAction("", () => SyncClock()), deviceOnly: true),
            Btn(L.T("✎ ویرایشِ نام", "✎ Edit name"), (s, e) => EditName(cur), deviceOnly: false),
            Btn(L.T("✎ تغییرِ نام", "✎ Rename"), DevAction("", () => RenameDev()), deviceOnly: true),
            Btn(L.T("🔒 رمز", "🔒 Password"), DevAction("", () => ChangePassword()), deviceOnly: true),
            Btn(L.T("🗑 ریستِ دستگاه (پاک‌کردنِ حافظه)", "🗑 Reset device (erase memory)"), DevAction("", () => ResetDevice()), deviceOnly: true, kind: Kind.Danger),
            Btn(L.T("✕ قطعِ اتصال", "✕ Disconnect"), async (s, e) => await Disconnect(), deviceOnly: true, kind: Kind.Danger),
            Btn(L.T("📂 بازکردنِ فایل", "📂 Open file"), (s, e) => OpenFile(), deviceOnly: false),
            Btn(L.T("📊 خروجیِ اکسل (با نمودار)", "📊 Excel (with chart)"), (s, e) => ExportCsv(), deviceOnly: false),
            Btn(L.T("🔍 بازنشانیِ زوم", "🔍 Reset zoom"),
                (s, e) => { if (chart.ChartAreas.Count > 0) chart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0); }, deviceOnly: false)
        });
        // The checkbox starts from autoDl and writes back to it on each toggle.
        chAuto = new CheckBox { Text = L.T("دریافتِ خودکار", "Auto download"), AutoSize = true, Checked = autoDl,
                                Margin = new Padding(10, 8, 3, 3), ForeColor = Theme.Muted };
        // Every toggle saves the settings straight away, so the choice is kept without any
        // separate save step.
        chAuto.CheckedChanged += (s, e) => { autoDl = chAuto.Checked; SaveSettings(); };
        devBtns.Controls.Add(chAuto);

        // ستون کناری: اطلاعات + مقادیر زنده
        var side = new Panel { Dock = L.Rtl ? DockStyle.Right : DockStyle.Left, Width = 340,
            Padding = L.Rtl ? new Padding(10, 0, 0, 0) : new Padding(0, 0, 10, 0) };
        // Three equal columns hold the temperature, humidity and battery labels side by side in
        // one row.
        var metrics = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 96, ColumnCount = 3,
            BackColor = Color.White, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
        };
        for (int i = 0; i < 3; i++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        lblTemp = BigLabel(Theme.Red);
        lblHum = BigLabel(Theme.Blue);
        lblBatt = BigLabel(Theme.Green);
        metrics.Controls.Add(lblTemp, 0, 0);
        metrics.Controls.Add(lblHum, 1, 0);
        metrics.Controls.Add(lblBatt, 2, 0);
        lvInfo = StyledList(false);
        lvInfo.Columns.Add("k", 135);
        lvInfo.Columns.Add("v", 185);
        // For top-docked controls a later add sits higher on screen. So the side panel reads from
        // the last add backwards: the live-readings title, the metrics, a 10 px spacer, the
        // device-info title, then lvInfo.
        side.Controls.Add(lvInfo);
        side.Controls.Add(SectionTitle(L.T("اطلاعاتِ دستگاه", "Device information")));
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 });
        side.Controls.Add(metrics);
        side.Controls.Add(SectionTitle(L.T("مقادیرِ زنده", "Live readings")));

        // مساحتِ اصلی: نمودار بالا + جدولِ مقادیر زیر (نسبتِ دلخواه با splitter)
        chart = new Chart { Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, BackColor = Color.White, MinimumSize = new Size(120, 90) };
        // The X axis shows dates as month/day hour:minute. The FormatNumber handler below replaces
        // that label text with Proto.AxisDate.
        var area = new ChartArea("a");
        area.AxisX.LabelStyle.Format = "MM/dd HH:mm";
        area.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
        area.AxisX.MajorGrid.LineColor = Theme.Line; area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisY.MajorGrid.LineColor = Theme.Line; area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisX.LineColor = area.AxisY.LineColor = area.AxisY2.LineColor = Theme.Muted;
        // Turning off IsStartedFromZero lets the temperature axis fit the data range, so a range
        // such as 18–24 °C is not squashed against a zero baseline.
        area.AxisY.Title = L.T("دما","Temp") + " °C"; area.AxisY.TitleForeColor = Theme.Ink; area.AxisY.IsStartedFromZero = false;
        area.AxisY2.Enabled = AxisEnabled.True; area.AxisY2.Title = L.T("رطوبت","Humidity") + " %";
        area.AxisY2.TitleForeColor = Theme.Blue; area.AxisY2.MajorGrid.Enabled = false;
        // Humidity uses the secondary Y axis, fixed to 0–100 no matter what data it shows.
        area.AxisY2.Minimum = 0; area.AxisY2.Maximum = 100;
        // زوم
        area.CursorX.IsUserSelectionEnabled = true;
        // The user drags across the plot to select a range. With IntervalType set to minutes the
        // selection snaps to whole minutes, and because ScaleView is zoomable the chart then zooms
        // to that range.
        area.CursorX.SelectionColor = Theme.RedSoft;
        area.CursorX.IntervalType = DateTimeIntervalType.Minutes;
        area.AxisX.ScaleView.Zoomable = true;
        area.AxisX.ScrollBar.IsPositionedInside = false;
        chart.ChartAreas.Add(area);
        chart.Legends.Add(new System.Windows.Forms.DataVisualization.Charting.Legend { Docking = Docking.Top, Alignment = StringAlignment.Center, Font = new Font("Segoe UI", 9f) });
        // T and H are FastLine series for downloaded readings, with humidity on the secondary
        // axis. LT and LH are dotted series for live readings, and LT also gets circle markers.
        var sT = new System.Windows.Forms.DataVisualization.Charting.Series("T") { ChartType = SeriesChartType.FastLine, XValueType = ChartValueType.DateTime, Color = Theme.Ink, BorderWidth = 2, LegendText = L.T("دما", "Temperature") };
        var sH = new System.Windows.Forms.DataVisualization.Charting.Series("H") { ChartType = SeriesChartType.FastLine, XValueType = ChartValueType.DateTime, Color = Theme.Blue, BorderWidth = 1, YAxisType = AxisType.Secondary, LegendText = L.T("رطوبت", "Humidity") };
        chart.Series.Add(sT); chart.Series.Add(sH);
        chart.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series("LT") { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime, Color = Theme.Red, BorderWidth = 2, BorderDashStyle = ChartDashStyle.Dot, MarkerStyle = MarkerStyle.Circle, MarkerSize = 4, LegendText = L.T("دما (زنده)", "Temp (live)") });
        chart.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series("LH") { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime, Color = Theme.Blue, BorderWidth = 1, BorderDashStyle = ChartDashStyle.Dot, YAxisType = AxisType.Secondary, LegendText = L.T("رطوبت (زنده)", "Humidity (live)") });
        // Replaces the text of axis labels only, and only on the X axis.
        chart.FormatNumber += (s, e) =>
        {
            if (e.ElementType != ChartElementType.AxisLabels) return;
            // e.Value holds the label position as an OLE Automation date, so FromOADate turns it
            // back into a DateTime before formatting.
            if (e.SenderTag is Axis ax && ax.AxisName == AxisName.X)
                e.LocalizedValue = Proto.AxisDate(DateTime.FromOADate(e.Value));
        };

        // In virtual mode the grid stores no cell values. CellValueNeeded reads each one from
        // data.Recs by row index when the cell is drawn.
        grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true,
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false, GridColor = Theme.Line,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Soft;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10f);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 6, 4, 6);
        grid.DefaultCellStyle.SelectionBackColor = Theme.RedSoft;
        grid.DefaultCellStyle.SelectionForeColor = Theme.Ink;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 250, 251);

        grid.Columns.Add("i", "#");
        grid.Columns.Add("t", L.T("زمان", "Time"));
        grid.Columns.Add("c", L.T("دما", "Temp"));
        grid.Columns.Add("h", L.T("رطوبت %", "Humidity %"));
        grid.Columns[0].FillWeight = 40; grid.Columns[1].FillWeight = 130;
        grid.CellValueNeeded += (s, e) =>
        {
            // Skips rows past the end of data.Recs, so a row count larger than the list leaves
            // blank cells rather than throwing.
            if (e.RowIndex >= data.Recs.Count) return;
            var r = data.Recs[e.RowIndex];
            switch (e.ColumnIndex)
            {
                // Shows one-based numbering taken from the record's own Index, not from the grid
                // row.
                case 0: e.Value = r.Index + 1; break;
                case 1: e.Value = Proto.Fmt(r.Time); break;
                case 2: e.Value = Proto.N(r.Temp); break;
                case 3: e.Value = r.Hum >= 0 ? r.Hum.ToString(IC) : "—"; break; // مقدار منفی ⇒ نامعلوم
            }
        };
        // Only the temperature column is checked. Lim is read once into p, and nothing is marked
        // when it is null. The bold font is made once for the grid.
        Font bold = null;
        grid.CellFormatting += (s, e) =>
        {
            var p = Lim;
            if (e.ColumnIndex != 2 || e.RowIndex >= data.Recs.Count || p == null) return;
            double v = data.Recs[e.RowIndex].Temp;
            // Limits are stored as F10 values and turned into data.Unit before comparing, and
            // either bound may be missing. The tests are strict, so a reading exactly equal to a
            // limit is not marked.
            if (p.Temp(v, data.Unit.Contains("F")).Outside)
            {
                e.CellStyle.ForeColor = Theme.Red;
                e.CellStyle.Font = bold ?? (bold = new Font(grid.Font, FontStyle.Bold));
            }
        };

        // The size of 800×600 and the 340 px distance give a valid starting split before docking
        // resizes the container. Once the handle exists, the HandleCreated handler below sets the
        // split to 58% of the height with a floor of 120. For example, a height of 500 gives 290
        // and a height of 150 gives 120. Any exception from that set is ignored and the earlier
        // distance stays.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal, RightToLeft = RightToLeft.No, // بالا=نمودار، پایین=جدول
            Size = new Size(800, 600),
            SplitterDistance = 340,
            BackColor = Theme.Line
        };
        split.Panel1.BackColor = split.Panel2.BackColor = Color.White;
        split.Panel1.Controls.Add(chart);
        split.Panel2.Controls.Add(grid);
        // The summary strip follows the form's RightToLeft setting, while the chart and the split
        // stay left-to-right.
        lblSummary = new Label { Dock = DockStyle.Bottom, Height = 32, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Ink, BackColor = Theme.Soft, Padding = new Padding(8, 0, 8, 0), RightToLeft = RightToLeft };
        var center = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        center.Controls.Add(split);
        // split is added before the bottom-docked label, so the label keeps its 32 px strip and
        // split fills the rest.
        center.Controls.Add(lblSummary);

        devStrip = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0,0,0,6) };
        // Adding center first and devStrip last gives top-to-bottom: devStrip, a 1 px line,
        // buttons, then side beside the filling center.
        tDev.Controls.Add(center);
        tDev.Controls.Add(side);
        tDev.Controls.Add(devBtns);
        tDev.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Line });
        tDev.Controls.Add(devStrip);
        // نسبت 58/42 هنگام ساختِ handle اعمال می‌شود
        // Posted, so it runs once the page holding the split is laid out (Mono makes the handle first).
        split.HandleCreated += (s, e) => split.BeginInvoke(new Action(() => { try { split.SplitterDistance = Math.Max(120, split.Height * 58 / 100); } catch { } }));
    }

    /// <summary>
    /// Writes the value on the first line and its caption on the second, for the big metric labels.
    /// </summary>
    private static void Big(Label l, string v, string cap) => l.Text = v + Environment.NewLine + cap;

    /// <summary>
    /// Each label shows a dash until a value is written into it.
    /// </summary>
    private static Label BigLabel(Color c) => new Label
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI Semibold", 15f), ForeColor = c, Text = "—",
        BackColor = Color.White
    };

    /// <summary>
    /// Lays out the USB tab. The order of adds is reversed as in the device tab: the button row
    /// goes on top, then lblUsb, an 8 px gap, and the bordered file list filling the rest.
    /// </summary>
    private void BuildUsbTab()
    {
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                                        Padding = new Padding(0, 0, 0, 6) };
        top.Controls.AddRange(new Control[] {
            Btn(L.T("📊 نمایش در نمودار", "📊 Show in chart"), (s, e) => UsbImport(), deviceOnly: false, kind: Kind.Primary),
            Btn(L.T("↗ بازکردنِ فایل", "↗ Open file"), (s, e) => UsbOpen(false), deviceOnly: false),
            Btn(L.T("📁 بازکردنِ درایو", "📁 Open drive"), (s, e) => UsbOpen(true), deviceOnly: false),
            Btn(L.T("⟳ تازه‌سازی", "⟳ Refresh"), (s, e) => { usbSig = ""; ScanUsb(); }, deviceOnly: false)
        });
        lblUsb = new Label { Dock = DockStyle.Top, Height = 64, ForeColor = Theme.Muted,
                             BackColor = Theme.Soft,
                             Padding = new Padding(8, 6, 8, 4) };
        lvUsb = StyledList(true);
        lvUsb.GridLines = true;
        lvUsb.Columns.Add(L.T("فایل", "File"), 360);
        lvUsb.Columns.Add(L.T("درایو", "Drive"), 160);
        lvUsb.Columns.Add(L.T("حجم", "Size"), 90);
        lvUsb.Columns.Add(L.T("تاریخ", "Modified"), 150);
        // With nothing selected, nothing happens. The extension is lowercased first, so ".CSV" and
        // ".csv" both go to UsbImport, and any other extension is opened with UsbOpen(false).
        lvUsb.DoubleClick += (s, e) =>
        {
            var p = SelUsb();
            if (p == null) return;
            string ext = Path.GetExtension(p).ToLowerInvariant();
            if (ext == ".csv" || ext == ".txt") UsbImport(); else UsbOpen(false);
        };
        var box = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        box.Controls.Add(lvUsb);
        tUsb.Controls.Add(box);
        tUsb.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        tUsb.Controls.Add(lblUsb);
        tUsb.Controls.Add(top);
    }

    /// <summary>
    /// Lays out the log tab. logSb may already hold lines written before this runs, so the text box
    /// is filled from it once it is created.
    /// </summary>
    private void BuildLogTab()
    {
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                                        Padding = new Padding(0, 0, 0, 6) };
        // Clears both the buffer and the text box so they stay matched.
        top.Controls.Add(Btn(L.T("پاک‌کردن", "Clear"), (s, e) => { logSb.Clear(); txtLog.Clear(); }, deviceOnly: false));
        top.Controls.Add(Btn(L.T("کپی", "Copy"), (s, e) =>
        {
            // Clipboard.SetText throws on an empty string, so the copy only runs when the buffer
            // has text.
            if (logSb.Length > 0) Clipboard.SetText(logSb.ToString());
        }, deviceOnly: false));
        txtLog = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both,
            ReadOnly = true, WordWrap = false, Font = new Font("Consolas", 9.5f),
            RightToLeft = RightToLeft.No,
            BackColor = Color.FromArgb(24, 24, 26), ForeColor = Color.FromArgb(235, 235, 235),
            BorderStyle = BorderStyle.None
        };
        txtLog.Text = logSb.ToString();
        tLog.Controls.Add(txtLog);
        tLog.Controls.Add(top);
    }
    #endregion

    #region کمکی‌ها

    /// <summary>
    /// Runs an action on the UI thread, or drops it once the form is disposed. From another thread
    /// BeginInvoke only queues it and returns, so the action runs later. On the UI thread it runs
    /// at once.
    /// </summary>
    private void OnUiThread(Action a)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(a); else a();
    }

    /// <summary>
    /// Every log write goes through OnUiThread, so the buffer and the text box are only touched on
    /// the UI thread. Each line is stamped with the local time to the millisecond.
    /// </summary>
    private void AddLog(string s)
    {
        OnUiThread(() =>
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff", IC) + "  " + s + Environment.NewLine;
            logSb.Append(line);
            // Once the buffer passes 400,000 characters, the oldest 100,000 are dropped. For
            // example, at 400,050 characters it keeps 300,050. The text box is refilled from the
            // trimmed buffer, so it shows the same text.
            bool box = txtLog != null && !txtLog.IsDisposed;
            if (logSb.Length > 400000) { logSb.Remove(0, 100000); if (box) txtLog.Text = logSb.ToString(0, logSb.Length - line.Length); }
            if (box) txtLog.AppendText(line);
        });
    }

    /// <summary>
    /// Explicit text always wins. With null and a live link to cur, it shows the alias, or the
    /// serial when there is no alias, plus the count of extra links: three links show "(+2)". With
    /// no link it shows whether scanning is on.
    /// </summary>
    private void SetStatus(string s)
    {
        if (lblStatus == null) return;
        if (s != null) lblStatus.Text = s;
        else if (link != null && cur != null)
            lblStatus.Text = "● " + L.T("متصل به ", "Connected to ") + (Alias(cur) ?? SerialOf(cur))
                             + (links.Count > 1 ? $"  (+{links.Count - 1})" : "");
        else lblStatus.Text = scanning ? L.T("در حال جست‌وجوی بلوتوث…", "Scanning Bluetooth…") : L.T("اسکن متوقف است", "Scan stopped");
    }

    private void Err(string msg) =>
        MessageBox.Show(this, msg, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private bool Ask(string msg) =>
        MessageBox.Show(this, msg, AppName, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Turning busy on shows a marquee bar with the given caption. Turning it off goes back to the
    /// status from SetStatus(null). UpdateButtons runs last, so the buttons see the new busy value.
    /// </summary>
    private void SetBusy(bool b, string what)
    {
        busy = b;
        prog.Visible = b;
        if (b) { prog.Style = ProgressBarStyle.Marquee; SetStatus(what); }
        else { prog.Style = ProgressBarStyle.Continuous; SetStatus(null); }
        UseWaitCursor = b;
        UpdateButtons();
    }

    /// <summary>
    /// Buttons in devOnly are enabled only when a logger device is current, nothing is busy, and
    /// UsbOnly(cur) is false. The connect button depends on busy alone.
    /// </summary>
    private void UpdateButtons()
    {
        bool dev = cur != null && cur.IsLogger; // فقط دستگاه‌های لاگر
        foreach (var b in devOnly) b.Enabled = dev && !busy && !UsbOnly(cur);
        if (bConnect != null) bConnect.Enabled = !busy;
    }

    /// <summary>
    /// A null reply is taken as a timeout. A first byte of 1 means success. Any other first byte is
    /// shown through Proto.AckText, and an empty reply is treated as code 0. Every failure shows a
    /// warning box and returns false.
    /// </summary>
    private bool AckOk(byte[] ack, string what)
    {
        if (ack == null) { Err(what + ": " + L.T("دستگاه جواب نداد (مهلت تمام شد)", "no response (timeout)")); return false; }
        if (ack.Length > 0 && ack[0] == 1) return true;
        Err(what + ": " + Proto.AckText(ack.Length > 0 ? ack[0] : (byte)0));
        return false;
    }
    #endregion
}
}
