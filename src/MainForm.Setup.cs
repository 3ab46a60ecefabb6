/*
 * Main window of the logger tool. The constructor loads settings, aliases, known devices, saved
 * parameters and the connection order from disk. It then builds the whole interface, starts a
 * one-second tick timer and begins scanning once the form is shown. BuildUI tears down and
 * recreates every control in the current language, then refills the scan list from the seen cache
 * so a language switch keeps discovered devices. Closing the window normally only hides it behind
 * a notification-area icon, and BuildScanTab wires the device list and side panel so selecting,
 * renaming or opening a device works from either place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MiviVo {
partial class MainForm : Form {
    public MainForm(bool startInTray)
    {
        // trayMode is always set to true here; only allowShow depends on the argument, so passing
        // startInTray as true gives allowShow false.
        trayMode = true;
        allowShow = !startInTray;

        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // SaveSettings always writes to this path; the file in the older folder is only read, as a
        // fallback while this one does not exist yet.
        settingsPath = Path.Combine(appData, "GalroDex", "settings.ini");
        string oldSettings = Path.Combine(appData, "SelvaRo", "settings.ini");
        LoadSettings(File.Exists(settingsPath) ? settingsPath : oldSettings);
        LoadAliases();
        LoadKnown();
        LoadSavedParams();
        // Each trimmed, non-empty line of the order file becomes one entry of connOrder; any read
        // error is swallowed and leaves connOrder as it was.
        try {
            if (File.Exists(OrderPath))
                connOrder = File.ReadAllLines(OrderPath).Where(x => x.Trim().Length > 0).Select(x => x.Trim()).ToList();
        } catch { }
        Icon = MakeIcon();
        MinimumSize = new Size(980, 640);
        Size = new Size(1320, 860);
        StartPosition = FormStartPosition.CenterScreen;
        // BuildUI runs before the timer starts, so the first OnTick already finds the controls in
        // place.
        BuildUI();
        timer = new Timer { Interval = 1000 };
        timer.Tick += OnTick;
        timer.Start();
        Shown += (s, e) => { StartScan(); };          // اسکنِ خودکار از ابتدا

        // ناحیهٔ اعلان + خروج واقعی از طریق منوی راست‌کلیک
        tray = new NotifyIcon { Icon = Icon, Text = "RendaLix Logger — MHT-60B", Visible = true };
        // Open, a double-click on the tray icon and a click on its balloon all route to ShowMain,
        // while Exit goes to ExitApp.
        ContextMenuStrip cm = new ContextMenuStrip();
        cm.Items.Add(L.T("باز کردن", "Open"), null, (s2, e2) => ShowMain());
        cm.Items.Add(L.T("خروج", "Exit"), null, (s2, e2) => ExitApp());
        tray.ContextMenuStrip = cm;
        tray.DoubleClick += (s2, e2) => ShowMain();
        tray.BalloonTipClicked += (s2, e2) => ShowMain();
        // Hiding and disposing the tray icon on a real close keeps a stale icon from lingering in
        // the notification area.
        FormClosed += (s2, e2) => { try { tray.Visible = false; tray.Dispose(); } catch { } };

        FormClosing += OnFormClosing;
    }

    // ---------------- زبان ----------------

    void LoadSettings(string path)
    {
        // English is the default whenever the file is missing, unreadable or has no lang line.
        L.Cur = Lang.En;
        try {
            if (File.Exists(path))
                foreach (string ln in File.ReadAllLines(path)) {
                    if (ln.StartsWith("lang=")) L.Cur = L.Parse(ln.Substring(5));
                    // This check runs on every line, so a stored Persian choice is always replaced
                    // by English; the language bar also skips the fa entry, so Persian can't be
                    // picked.
                    if (L.Cur == Lang.Fa) L.Cur = Lang.En;
                    // Only the exact line autodl=0 changes autoDl; autodl=1 or any other value
                    // leaves the field at its initial value.
                    if (ln == "autodl=0") autoDl = false;
                }
        } catch { }
    }

    /// <summary>
    /// Writes the two keys LoadSettings understands, creating the folder on the first save; any I/O
    /// failure is ignored, so the choice is just not persisted.
    /// </summary>
    void SaveSettings()
    {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            File.WriteAllLines(settingsPath, new[] { "lang=" + L.Code, "autodl=" + (autoDl ? "1" : "0") });
        } catch { }
    }

    /// <summary>
    /// Draws the 32×32 icon for the window and tray: a red disc, a white stem-and-bulb shape and a
    /// dark inner column. The bitmap is then turned into an icon through its handle.
    /// </summary>
    static Icon MakeIcon()
    {
        Bitmap bmp = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush rb = new SolidBrush(Theme.Red))
                g.FillEllipse(rb, 1, 1, 30, 30);
            using (SolidBrush wb = new SolidBrush(Color.White)) {
                g.FillRectangle(wb, 13, 6, 6, 14);
                g.FillEllipse(wb, 10, 17, 12, 12);
            }
            using (SolidBrush db = new SolidBrush(Theme.Ink)) {
                g.FillRectangle(db, 15, 11, 2, 9);
                g.FillEllipse(db, 12, 19, 8, 8);
            }
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    // ---------------- ساخت رابط ----------------

    void BuildUI()
    {
        // Every control is thrown away and recreated, which is how a language switch redraws all
        // text; lvItems and devOnly are reset too because they hold references to the old
        // controls.
        SuspendLayout();
        Controls.Clear();
        lvItems.Clear();
        devOnly = new List<Button>();

        Text = "RendaLix Logger v2.1 — MHT-60B · " + L.T("دیتالاگرِ دما و رطوبت", "Temperature & Humidity Logger");
        RightToLeft = L.Rtl ? RightToLeft.Yes : RightToLeft.No;   // باید قبل از همهٔ کنترل‌ها ست شود
        RightToLeftLayout = L.Rtl;
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.White;
        ForeColor = Theme.Ink;
        DockStyle brandEdge = L.Rtl ? DockStyle.Right : DockStyle.Left;    // لوگو در لبهٔ شروع
        DockStyle trailEdge = L.Rtl ? DockStyle.Left : DockStyle.Right;    // تابلو در لبهٔ پایان

        // سربرگ
        Panel header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White,
            Padding = new Padding(18, 8, 0, 8) };
        PictureBox logo = new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom,
            Width = 200, Dock = brandEdge, RightToLeft = RightToLeft.No };
        Label title = new Label {
            Dock = brandEdge, AutoSize = false, Width = 330,
            TextAlign = L.Rtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 14, 0), ForeColor = Theme.Ink,
            Font = new Font("Segoe UI Semibold", 11f), UseMnemonic = false,
            Text = "MHT-60B" + Environment.NewLine + L.T("دیتالاگرِ دما و رطوبت", "Temperature & Humidity Logger") };
        PictureBox stripes = new PictureBox { Image = Theme.Stripes, SizeMode = PictureBoxSizeMode.Zoom,
            Width = 96, Dock = trailEdge };
        var langBar = new FlowLayoutPanel { Dock = trailEdge, AutoSize = true, WrapContents = false,
            Padding = new Padding(0, 14, 10, 0), RightToLeft = RightToLeft.No };
        // Each Langs row pairs a language code with its button label, and the code is what L.Parse
        // and L.Code work with.
        foreach (string[] lg in Langs)
        {
            if (lg[0] == "fa") continue;
            bool act = L.Code == lg[0];
            string code = lg[0];
            Button b = new Button {
                Text = lg[1], AutoSize = true, Height = 30, MinimumSize = new Size(58, 30),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 2, 0),
                Cursor = Cursors.Hand,
                BackColor = act ? Theme.Red : Color.White,
                ForeColor = act ? Color.White : Theme.Ink,
                Font = new Font("Segoe UI Semibold", 9.5f) };
            b.FlatAppearance.BorderColor = act ? Theme.Red : Theme.Line;
            b.FlatAppearance.MouseOverBackColor = act ? Theme.Red : Theme.RedSoft;
            // Pressing the active language does nothing; any other choice is saved, and then the
            // whole interface is rebuilt, which also discards this button.
            b.Click += (s, e) => { if (L.Code == code) return; L.Cur = L.Parse(code); SaveSettings(); BuildUI(); };
            langBar.Controls.Add(b);
        }
        lblStatus = new Label { ForeColor = Theme.Muted, AutoSize = false, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f) };
        // WinForms docks children in reverse order of adding. So stripes claims the trailing edge
        // first and langBar sits inside it, while logo takes the leading edge with title inside
        // it. lblStatus, added first, fills whatever width is left in the middle.
        header.Controls.Add(lblStatus);
        header.Controls.Add(title);
        header.Controls.Add(logo);
        header.Controls.Add(langBar);
        header.Controls.Add(stripes);

        prog = new ProgressBar { Dock = DockStyle.Top, Height = 4, Visible = false,
            Style = ProgressBarStyle.Continuous };

        // پاورقی
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Soft };
        Label footText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f),
            RightToLeft = RightToLeft.No,
            Text = "🌐 RendaLix.example      ✉ info@RendaLix.example      ·      RendaLix Logger v2.1" };
        footer.Controls.Add(footText);
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Line });

        tabs = new NavTabs();
        tScan = tabs.Add(L.T("۱  دستگاه‌های اطراف", "1  Nearby devices"));
        tDev  = tabs.Add(L.T("۲  دستگاه و داده‌ها", "2  Device & data"));
        tUsb  = tabs.Add(L.T("۳  USB", "3  USB"));
        tLog  = tabs.Add(L.T("۴  لاگِ ارتباط", "4  Link log"));

        BuildScanTab();
        BuildDevTab();
        BuildUsbTab();
        BuildLogTab();

        // By the same reverse-order rule, footer takes the bottom, header the top, and prog the
        // thin strip just below header, and tabs is laid out last in the remaining space.
        Controls.Add(tabs);
        Controls.Add(prog);
        Controls.Add(header);
        Controls.Add(footer);
        ResumeLayout();
        // After every rebuild, including a language switch, the window opens on the nearby-devices
        // tab.
        tabs.SelectedIndex = 0;

        // The list view was just recreated empty, so refilling it from seen lets discovered
        // devices survive a rebuild.
        foreach (AdvInfo a in seen.Values) UpsertScan(a);
        RefreshDevInfo(); ShowData();
        UpdateButtons();
        // usbSig is cleared before ScanUsb runs against the freshly built USB tab.
        usbSig = ""; ScanUsb();
        SetStatus(null);
    }

    enum Kind { Normal, Primary, Danger }

    /// <summary>
    /// Creates a flat, auto-sized button in one of three looks. Buttons made with deviceOnly are
    /// collected in devOnly, and since BuildUI resets that list, it only ever holds buttons of the
    /// current build.
    /// </summary>
    Button Btn(string text, EventHandler h, bool deviceOnly, Kind kind = Kind.Normal)
    {
        var b = new Button {
            // در WinForms هر & یک نشانهٔ میان‌بر است
            Text = text.Replace("&", "&&"), AutoSize = true,
            Margin = new Padding(0, 0, 6, 6), Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // Primary is filled red with white semibold text, and its hover darkens to RedDark. Danger
        // keeps a white face with red text and border, Normal uses ink text and a light border,
        // and both share the soft red hover.
        if (kind == Kind.Primary) {
            b.BackColor = Theme.Red;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = Theme.Red;
            b.FlatAppearance.MouseOverBackColor = Theme.RedDark;
            b.Font = new Font("Segoe UI Semibold", 10f);
        } else {
            b.BackColor = Color.White;
            b.ForeColor = kind == Kind.Danger ? Theme.Red : Theme.Ink;
            b.FlatAppearance.BorderColor = kind == Kind.Danger ? Theme.Red : Theme.Line;
            b.FlatAppearance.MouseOverBackColor = Theme.RedSoft;
        }
        b.Click += h;
        if (deviceOnly) devOnly.Add(b);
        return b;
    }

    static Label SectionTitle(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Top, Height = 30,
            BackColor = Theme.Soft, ForeColor = Theme.Ink,
            Font = new Font("Segoe UI Semibold", 10f),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
    }

    /// <summary>
    /// The header flag chooses between a non-clickable header row and none at all, and the layout
    /// mirrors when the current language runs right to left.
    /// </summary>
    static ListView StyledList(bool header)
    {
        return new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None,
            RightToLeftLayout = L.Rtl,
            HeaderStyle = header ? ColumnHeaderStyle.Nonclickable : ColumnHeaderStyle.None,
            ForeColor = Theme.Ink };
    }

    // ---------------- تب ۱: دستگاه‌های اطراف ----------------

    void BuildScanTab()
    {
        // نوار کنترلِ سراسری
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            WrapContents = true, Padding = new Padding(0, 0, 0, 6) };
        // bScan is created without text, and UpdateScanButton is called at the end of this method.
        // A click stops or starts scanning depending on the scanning flag.
        bScan = Btn("", (s, e) => { if (scanning) StopScan(); else StartScan(); }, false, Kind.Normal);
        bConnect = Btn(L.T("🔗 اتصال به دستگاهِ انتخاب‌شده", "🔗 Connect to selected"),
            (s, e) => ConnectSelected(), false, Kind.Primary);
        chAll = new CheckBox { Text = L.T("نمایشِ همهٔ دستگاه‌های بلوتوث (عیب‌یابی)", "Show all BLE devices (debug)"),
            AutoSize = true, Checked = showAll,
            Margin = new Padding(12, 8, 3, 3), ForeColor = Theme.Muted };
        // lvScan and lvItems are cleared together because lvItems maps addresses to rows of this
        // list. Re-upserting every seen device then applies the new showAll filter.
        chAll.CheckedChanged += (s, e) => {
            showAll = chAll.Checked;
            lvScan.Items.Clear(); lvItems.Clear();
            foreach (AdvInfo a in seen.Values) UpsertScan(a);
        };
        Button bEditScan = Btn(L.T("✎ ویرایشِ نام", "✎ Edit name"), (s, e) => EditName(SelectedAdv()), false);
        bar.Controls.AddRange(new Control[] { bConnect, bScan, bEditScan, chAll });

        lblScanHint = new Label { Dock = DockStyle.Bottom, Height = 48,
            ForeColor = Theme.Muted, Padding = new Padding(8, 6, 8, 4),
            BackColor = Theme.Soft,
            Text = L.T("دماسنج‌ها بدونِ اتصال هم دما/رطوبت/باتری را اعلام می‌کنند. برای خواندنِ تاریخچه و تنظیم، روی دستگاه دوبار کلیک کنید. اگر دستگاهی نمی‌آید: دکمهٔ دستگاه را بزنید تا بیدار شود و بلوتوثِ ویندوز روشن باشد.",
                       "Loggers broadcast temperature/humidity/battery without connecting. Double-click a device to read history and configure it. Nothing listed? Press the logger's button to wake it and make sure Windows Bluetooth is on.") };

        // عرضِ ستون‌ها
        lvScan = StyledList(true);
        lvScan.GridLines = true;
        // Each pair holds the header text and the width in pixels as a string, parsed by the loop
        // below; the thirteen columns appear in this order.
        string[][] columns = {
            new[] { L.T("نام","Name"), "150" },
            new[] { L.T("مدل","Model"), "150" },
            new[] { "MAC", "140" },
            new[] { L.T("دما","Temp"), "80" },
            new[] { L.T("رطوبت","Hum"), "70" },
            new[] { L.T("باتری","Battery"), "70" },
            new[] { L.T("وضعیت","Status"), "200" },
            new[] { L.T("آلارم","Alarm"), "150" },
            new[] { L.T("شروعِ ضبط","Recording since"), "140" },
            new[] { "RSSI", "60" },
            new[] { L.T("فریمور","FW"), "60" },
            new[] { L.T("آخرین سیگنال","Last seen"), "90" },
            new[] { L.T("دادهٔ خام","Raw"), "260" } };
        foreach (var c in columns) lvScan.Columns.Add(c[0], int.Parse(c[1]));
        lvScan.DoubleClick += (s, e) => ConnectSelected();
        ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft };
        menu.Items.Add(L.T("🔗 اتصال", "🔗 Connect"), null, (s, e) => ConnectSelected());
        menu.Items.Add(L.T("✎ ویرایشِ نام", "✎ Edit name"), null, (s, e) => EditName(SelectedAdv()));
        lvScan.ContextMenuStrip = menu;
        // F2 gives a keyboard route to the same rename that the button and context menu offer.
        lvScan.KeyDown += (s, e) => {
            if (e.KeyCode == Keys.F2) EditName(SelectedAdv());
        };

        var leftArea = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        leftArea.Controls.Add(lvScan);
        lvScan.SelectedIndexChanged += (s, e) => UpdateShowcase();

        // قاب شیشهٔ دستگاه در سمتِ شروعِ زبان
        var side = new Panel { Dock = L.Rtl ? DockStyle.Right : DockStyle.Left, Width = 190,
            BackColor = Color.White,
            Padding = L.Rtl ? new Padding(10, 0, 0, 0) : new Padding(0, 0, 10, 0) };
        dview = new DeviceView { Dock = DockStyle.Top, Height = 250 };
        dviewInfo = new InfoRows { Dock = DockStyle.Top, Height = 86 };
        devRows = new DeviceRows { Dock = DockStyle.Fill };
        // Picking a device in the side panel selects and scrolls to its row only if that address
        // is listed, while UpdateShowcase runs in either case.
        devRows.Picked += addr => {
            if (lvItems.TryGetValue(addr, out ListViewItem it)) {
                it.Selected = true; it.Focused = true;
                it.EnsureVisible();
            }
            UpdateShowcase();
        };
        devRows.Edit += addr => { if (seen.TryGetValue(addr, out AdvInfo a)) EditName(a); };
        // Opening from the side panel first selects the device, then runs the download through
        // RunOp with a busy label. After DownloadNow, the progress is reset, the status
        // set to Ready and the data shown.
        devRows.Opened += addr => {
            if (!seen.TryGetValue(addr, out AdvInfo a)) return;
            SelectDevice(a, true);
            RunOp(L.T("دریافتِ داده…", "Downloading…"), async () => {
                SetStatus(L.T("در حال خواندنِ حافظهٔ", "Reading the memory of") + " " + a.Name + " … " + L.T("تا ییک دقیقه صبر کنید", "this takes up to a minute"));
                await DownloadNow();
                SetProgress(0);
                SetStatus(L.T("آماده", "Ready"));
                ShowData();
            });
        };
        // With reverse-order docking, the 4 px red bar sits at the very top, followed by dview,
        // dviewInfo, an 8 px spacer and the Devices title, and devRows fills the rest. The panel's
        // 10 px padding stays on the edge facing the list in either direction.
        side.Controls.Add(devRows);
        side.Controls.Add(SectionTitle(L.T("دستگاه‌ها", "Devices")));
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        side.Controls.Add(dviewInfo);
        side.Controls.Add(dview);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 4, BackColor = Theme.Red });

        // The toolbar docks at the top first, then the hint takes the bottom and side
        // the starting edge, and leftArea fills the remaining centre.
        tScan.Controls.Add(leftArea);
        tScan.Controls.Add(side);
        tScan.Controls.Add(lblScanHint);
        tScan.Controls.Add(bar);
        UpdateScanButton();
    }
}
}
