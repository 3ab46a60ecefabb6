/*
 * Runs the main window that tracks loggers by their 64-bit address in parallel dictionaries. Scan
 * results, known devices, auto-connect serials, aliases and connection order are kept in memory
 * and in text files next to settingsPath. SelectDevice copies one device's link, password,
 * parameters and session into the cur, link, pwd, prm and data fields, which the chart and summary
 * code then read. Advertisements feed a per-device live buffer that is drawn only while the stored
 * session has no records. Timed helpers throttle auto-connect to one try per device every 20
 * seconds and close links idle for 45 seconds. SetVisibleCore keeps the window hidden until
 * ShowMain or ExitApp lifts the guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace MiviVo {
    internal partial class MainForm : Form {
        public const string Version = "2.1";
        public const string AppName = "RendaLix Logger";

        private BluetoothLEAdvertisementWatcher watcher;
        private bool scanning;
        private bool showAll;
        private bool wantScan;
        /// <summary>
        /// Every known device by address; LoadKnown fills it from devices.txt and appends to
        /// foundOrder.
        /// </summary>
        private readonly Dictionary<ulong, AdvInfo> seen = new Dictionary<ulong, AdvInfo>();
        private readonly List<ulong> foundOrder = new List<ulong>();
        private readonly Dictionary<ulong, Session> usbSessions = new Dictionary<ulong, Session>();
        /// <summary>
        /// Live readings per address from AppendLive, at most one per 5 seconds and at most 5000
        /// per device.
        /// </summary>
        private readonly Dictionary<ulong, List<Rec>> liveBuf = new Dictionary<ulong, List<Rec>>();
        /// <summary>
        /// Serials, as made by SerialOf, that TryAutoConnect will connect; persisted to
        /// autoconnect.txt.
        /// </summary>
        private readonly HashSet<string> autoSerials = new HashSet<string>();
        /// <summary>
        /// Time of the last auto-connect attempt per address, so a device is retried no sooner than
        /// 20 seconds later.
        /// </summary>
        private readonly Dictionary<ulong, DateTime> lastAutoTry = new Dictionary<ulong, DateTime>();
        /// <summary>
        /// Last flags and start string logged per address; LogState writes only when it changes.
        /// </summary>
        private readonly Dictionary<ulong, string> lastState = new Dictionary<ulong, string>();
        private List<string> connOrder = new List<string>();
        /// <summary>
        /// Serial to user name, read from and written to names.txt.
        /// </summary>
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>();
        /// <summary>
        /// The selected device's entry in links, or null; IdleDisconnect clears it when that link
        /// is closed.
        /// </summary>
        private Link link;
        private readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        /// <summary>
        /// cur, pwd, prm and data are assigned together by SelectDevice, and curName is reset
        /// there.
        /// </summary>
        private AdvInfo cur;
        private string curName;
        private string pwd;
        private DevParams prm;
        private Session data = new Session();
        private bool busy;
        private bool autoDl = true;
        private DateTime lastAutoDl;
        private int tick;
        private string usbSig;
        private readonly StringBuilder logSb = new StringBuilder();
        /// <summary>
        /// Every data file lives in this path's directory.
        /// </summary>
        private string settingsPath;
        private NavTabs tabs;
        private Panel tScan;
        private Panel tDev;
        private Panel tUsb;
        private Panel tLog;
        private ListView lvScan;
        private ListView lvInfo;
        private ListView lvUsb;
        private readonly Dictionary<ulong, ListViewItem> lvItems = new Dictionary<ulong, ListViewItem>();
        private Button bScan;
        private Button bConnect;
        private CheckBox chAll;
        private CheckBox chAuto;
        private Label lblStatus;
        private Label lblScanHint;
        private Label lblTemp;
        private Label lblHum;
        private Label lblBatt;
        private Label lblSummary;
        private Label lblUsb;
        private ProgressBar prog;
        private FlowLayoutPanel devBtns;
        private FlowLayoutPanel devStrip;
        private List<Button> devOnly;
        private Chart chart;
        private DataGridView grid;
        private DeviceView dview;
        private InfoRows dviewInfo;
        private DeviceRows devRows;
        private TextBox txtLog;
        private Timer timer;
        /// <summary>
        /// While allowShow is false, SetVisibleCore keeps the form hidden.
        /// </summary>
        private readonly bool trayMode;
        private bool allowShow;
        private bool exiting;
        private bool trayHintShown;
        private NotifyIcon tray;
        /// <summary>
        /// Parameters per address, filled by LoadSavedParams; SelectDevice copies the selected one
        /// into prm.
        /// </summary>
        private readonly Dictionary<ulong, DevParams> prmOf = new Dictionary<ulong, DevParams>();

        public MainForm() : this(false) {
        }

        /// <summary>
        /// Starts an active scan whose advertisements go to OnAdvertisement and whose stop goes to
        /// OnWatcherStopped; a call while scanning starts nothing but still refreshes the scan
        /// button and the status.
        /// </summary>
        private void StartScan() {
            if (!scanning) {
                wantScan = true;
                watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
                watcher.Received += OnAdvertisement;
                watcher.Stopped += OnWatcherStopped;
                watcher.Start();
                scanning = true;
            }
            UpdateScanButton();
            SetStatus(null);
        }

        /// <summary>
        /// The handlers are removed before Stop, so OnWatcherStopped does not restart this scan.
        /// </summary>
        private void StopScan() {
            wantScan = false;
            if (watcher != null) {
                watcher.Received -= OnAdvertisement;
                watcher.Stopped -= OnWatcherStopped;
                watcher.Stop();
                watcher = null;
            }
            scanning = false;
            UpdateScanButton();
            SetStatus(null);
        }

        private void UpdateScanButton() {
            if (bScan != null)
                bScan.Text = scanning ? L.T("⏸ توقفِ اسکن", "⏸ Stop scan") : L.T("▶ شروعِ اسکن", "▶ Start scan");
        }

        /// <summary>
        /// Runs on the watcher's thread: the manufacturer-specific section (type 0xFF) is the frame
        /// ParseAdv reads, and everything else happens on the UI thread through OnUiThread.
        /// </summary>
        private void OnAdvertisement(BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs e) {
            byte[] raw = new byte[0];
            foreach (BluetoothLEAdvertisementDataSection sec in e.Advertisement.DataSections)
                if (sec.DataType == 0xFF) {
                    raw = new byte[sec.Data.Length];
                    DataReader.FromBuffer(sec.Data).ReadBytes(raw);
                }
            ulong addr = e.BluetoothAddress;
            short rssi = e.RawSignalStrengthInDBm;
            string name = e.Advertisement.LocalName;
            OnUiThread(() => {
                AdvInfo a;
                bool isNew = !seen.TryGetValue(addr, out a);
                if (isNew)
                    a = new AdvInfo { Addr = addr, Mac = Proto.MacOf(addr) };
                a.Rssi = rssi;
                if (!string.IsNullOrEmpty(name))
                    a.Name = name;
                a.Seen = DateTime.Now;
                a.RawHex = Proto.Hex(raw);
                Proto.ParseAdv(raw, a);
                if (isNew)
                    seen[addr] = a;
                if (a.IsLogger) {
                    if (!foundOrder.Contains(addr)) {
                        foundOrder.Add(addr);
                        RememberDevice(a);
                    }
                    LogState(a, "adv");
                    AppendLive(a);
                }
                UpsertScan(a);
                if (a == cur)
                    RefreshDevInfo();
                UpdateShowcase();
            });
        }

        /// <summary>
        /// Adds or updates the device's row in the thirteen columns of BuildScanTab; a row is
        /// changed in place, so the selection stays. Non-loggers are listed only with showAll.
        /// </summary>
        private void UpsertScan(AdvInfo a) {
            if (lvScan == null || !a.IsLogger && !showAll)
                return;
            string status = UsbOnly(a) ? "🔌 USB" : links.ContainsKey(a.Addr) ? L.T("● متصل", "● Connected")
                : a.IsLogger && a.HasData ? Proto.StatusText(a.Status) : "—";
            string[] cols = {
                DisplayName(a), a.IsLogger ? Proto.ModelName(a.Model) : "", a.Mac,
                a.HasData ? Proto.N(a.Temp) + (a.Fahr ? "°F" : "°C") : "—",
                a.Hum >= 0 ? a.Hum + "%" : "—",
                a.Batt >= 0 ? a.Batt + "%" : "—",
                status,
                a.IsLogger && a.HasData ? Proto.AlarmText(a.Flags) : "",
                a.StartTs > 0 ? Proto.Fmt(Proto.FromUnix(a.StartTs)) : "—",
                a.Rssi.ToString(IC), a.Fw,
                a.Seen == DateTime.MinValue ? "—" : a.Seen.ToString("HH:mm:ss", IC),
                a.RawHex };
            ListViewItem it;
            if (!lvItems.TryGetValue(a.Addr, out it)) {
                it = new ListViewItem(cols) { Tag = a };
                lvScan.Items.Add(it);
                lvItems[a.Addr] = it;
                return;
            }
            it.Tag = a;
            for (int i = 0; i < cols.Length; i++)
                if (it.SubItems[i].Text != cols[i])
                    it.SubItems[i].Text = cols[i];
        }

        private void ConnectSelected() {
            AdvInfo a = SelectedAdv();
            if (a == null || !a.IsLogger) {
                Err(L.T("اول یک دستگاه را از لیست انتخاب کنید", "Select a device first"));
                return;
            }
            Connect(a, false);
        }

        /// <summary>
        /// The one-second timer: auto-connect and idle disconnect throttle themselves, keep-alives
        /// go out every 5 ticks, USB drives are checked every 3, and Auto download fetches new data
        /// no more often than the recording interval (at least a minute).
        /// </summary>
        private void OnTick(object sender, EventArgs e) {
            tick++;
            TryAutoConnect();
            IdleDisconnect();
            if (tick % 5 == 0)
                foreach (Link l in links.Values.ToList())
                    l.KeepAlive(KeepPayload(true, l.Pwd));
            if (tick % 3 == 0)
                ScanUsb();
            UpdateShowcase();
            if (autoDl && link != null && cur != null && !busy
                && (DateTime.Now - lastAutoDl).TotalMinutes >= Math.Max(1, prm != null ? prm.Interval : 1)) {
                lastAutoDl = DateTime.Now;
                RunOp(L.T("دریافتِ دادهٔ جدید…", "Fetching new data…"), () => Download(false));
            }
        }

        /// <summary>
        /// True only for a USB-flagged device with no open link whose last advertisement is over 90
        /// seconds old.
        /// </summary>
        private bool UsbOnly(AdvInfo a) {
            if (a != null && a.Usb && !links.ContainsKey(a.Addr))
                return (DateTime.Now - a.Seen).TotalSeconds > 90;
            return false;
        }

        private string KnownPath {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), "devices.txt"); }
        }

        private string AutoPath {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), "autoconnect.txt"); }
        }

        /// <summary>
        /// Rewrites autoconnect.txt with the whole set; write errors are ignored, so the choice
        /// then lasts only for this run.
        /// </summary>
        private void SaveAuto() {
            try {
                File.WriteAllLines(AutoPath, autoSerials);
            } catch {
            }
        }

        /// <summary>
        /// Reads autoconnect serials first, so they load even without devices.txt; any exception
        /// stops loading silently and keeps what was read so far.
        /// </summary>
        private void LoadKnown() {
            try {
                if (File.Exists(AutoPath)) {
                    foreach (string line in File.ReadAllLines(AutoPath)) {
                        if (line.Trim().Length > 0)
                            autoSerials.Add(line.Trim());
                    }
                }
                if (!File.Exists(KnownPath))
                    return;
                ulong addr;
                foreach (string line in File.ReadAllLines(KnownPath)) {
                    // Lines must parse as hex with IC; blank or bad lines and addresses already in
                    // seen are skipped, so duplicate lines add nothing, e.g. "A1B2C3D4E5F6"
                    // becomes 0xA1B2C3D4E5F6.
                    if (ulong.TryParse(line.Trim(), System.Globalization.NumberStyles.HexNumber, IC, out addr) && !seen.ContainsKey(addr)) {
                        // Seen is DateTime.MinValue, so age checks such as the one in UsbOnly
                        // treat the device as long unheard.
                        seen[addr] = new AdvInfo { Addr = addr, Mac = Proto.MacOf(addr), IsLogger = true, Model = 0x93, Seen = DateTime.MinValue };
                        foundOrder.Add(addr);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Adds the address to devices.txt as 12 upper-case hex digits unless that exact trimmed
        /// line is already there, rewriting the whole file.
        /// </summary>
        private void RememberDevice(AdvInfo a) {
            try {
                List<string> known = File.Exists(KnownPath)
                    ? File.ReadAllLines(KnownPath).Select(x => x.Trim()).ToList()
                    : new List<string>();
                string addr = a.Addr.ToString("X12");
                if (known.Contains(addr))
                    return;
                known.Add(addr);
                Directory.CreateDirectory(Path.GetDirectoryName(KnownPath));
                File.WriteAllLines(KnownPath, known);
            } catch {
            }
        }

        /// <summary>
        /// Starts at most one connection per call, skipping while busy; it iterates a ToList
        /// snapshot so changes to seen during the loop do not break enumeration.
        /// </summary>
        private void TryAutoConnect() {
            if (busy)
                return;
            DateTime last;
            foreach (AdvInfo a in seen.Values.ToList()) {
                if (a.IsLogger && !links.ContainsKey(a.Addr) && autoSerials.Contains(SerialOf(a))) {
                    if (lastAutoTry.TryGetValue(a.Addr, out last) && (DateTime.Now - last).TotalSeconds < 20)
                        continue;
                    // Records the attempt before connecting, so a failed or slow attempt still
                    // waits 20 seconds before the next try.
                    lastAutoTry[a.Addr] = DateTime.Now;
                    Connect(a, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes a current: its link and password, cached parameters, and data from the live USB
        /// session, else the stored file for its MAC, else an empty Session.
        /// </summary>
        private void SelectDevice(AdvInfo a, bool show = true) {
            if (a == null)
                return;
            cur = a;
            Link l;
            // Without a link l is null, so pwd is cleared as well.
            link = links.TryGetValue(a.Addr, out l) ? l : null;
            pwd = l != null ? l.Pwd : null;
            DevParams p;
            prm = prmOf.TryGetValue(a.Addr, out p) ? p : null;
            curName = "";
            Session s;
            if (a.Usb && usbSessions.TryGetValue(a.Addr, out s))
                data = s;
            else
                data = Store.LoadOwn(Store.DevFile(a.Mac)) ?? new Session();
            // Passing show as false updates the selection without switching to the device tab.
            if (show)
                tabs.SelectedTab = tDev;
            // These refreshes run only after every selection field above is assigned.
            ShowData();
            RefreshDevInfo();
            UpdateButtons();
        }

        /// <summary>
        /// Closes each link unused for 45 seconds or more unless busy, e.g. LastUse 50 s ago is
        /// closed and 30 s ago is kept; it loops over a copy because entries are removed inside.
        /// </summary>
        private void IdleDisconnect() {
            if (busy)
                return;
            AdvInfo adv;
            foreach (Link l in links.Values.ToList()) {
                if ((DateTime.Now - l.LastUse).TotalSeconds < 45)
                    continue;
                links.Remove(l.Addr);
                if (link == l)
                    link = null;
                AddLog("idle → disconnect " + Proto.MacOf(l.Addr));
                l.Close();
                // Redraws the device's scan row when it is still known, so its row no longer
                // reflects the closed link.
                if (seen.TryGetValue(l.Addr, out adv))
                    UpsertScan(adv);
                UpdateButtons();
                RefreshDevInfo();
            }
        }

        private string StateLogPath {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), "state-log.txt"); }
        }

        /// <summary>
        /// The first call per address always logs; e.g. flags 0x05 with start 0 gives state "05 0",
        /// and the same pair again writes nothing.
        /// </summary>
        private void LogState(AdvInfo a, string src) {
            string state = a.Flags.ToString("X2") + " " + a.StartTs;
            string prev;
            if (lastState.TryGetValue(a.Addr, out prev) && prev == state)
                return;
            // Stored before writing, so a failed append is not retried for the same state.
            lastState[a.Addr] = state;
            try {
                // One tab-separated line; a StartTs of 0 gets no converted date after it.
                File.AppendAllText(StateLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) + "\t" + SerialOf(a) + "\t" + src
                    + "\tflags=0x" + a.Flags.ToString("X2")
                    + "\tstart=" + a.StartTs
                    + (a.StartTs > 0 ? " (" + Proto.FromUnix(a.StartTs).ToString("yyyy-MM-dd HH:mm:ss", IC) + ")" : "")
                    + "\ttemp=" + Proto.N(a.Temp) + "\r\n");
            } catch {
            }
        }

        /// <summary>
        /// Creates the params folder on every access, so callers can use it directly.
        /// </summary>
        private string ParamsDir {
            get {
                string dir = Path.Combine(Path.GetDirectoryName(settingsPath), "params");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reads params/&lt;serial&gt;.hex, space-separated hex bytes, for each known device; the
        /// try sits inside the loop, so a bad file affects only its own device.
        /// </summary>
        private void LoadSavedParams() {
            foreach (AdvInfo a in seen.Values) {
                try {
                    string file = Path.Combine(ParamsDir, SerialOf(a) + ".hex");
                    if (!File.Exists(file))
                        continue;
                    string[] hex = File.ReadAllText(file).Trim().Split(' ');
                    // Convert.ToByte throws on a non-hex token and the catch skips that file; a
                    // null from ParseParams leaves any earlier entry in place.
                    DevParams p = Proto.ParseParams(hex.Select(h => Convert.ToByte(h, 16)).ToArray());
                    if (p != null)
                        prmOf[a.Addr] = p;
                } catch {
                }
            }
        }

        private void AppendLive(AdvInfo a) {
            if (!a.HasData)
                return;
            List<Rec> buf;
            if (!liveBuf.TryGetValue(a.Addr, out buf))
                liveBuf[a.Addr] = buf = new List<Rec>();
            // Throttles to one reading per 5 seconds: a reading 3 s after the last one is dropped.
            if (buf.Count > 0 && (DateTime.Now - buf[buf.Count - 1].Time).TotalSeconds < 5)
                return;
            // Index is the buffer count at insertion, so after trimming it no longer matches list
            // position.
            Rec r = new Rec { Index = buf.Count, Time = DateTime.Now, Temp = a.Temp, Hum = a.Hum };
            buf.Add(r);
            // Removing the oldest entry after each add past 5000 keeps the buffer at 5000.
            if (buf.Count > 5000)
                buf.RemoveAt(0);
            // Only the selected device is drawn, appending one point rather than rebinding the
            // series.
            if (a == cur && chart != null) {
                chart.Series["LT"].Points.AddXY(r.Time, r.Temp);
                // A Hum below zero is not plotted.
                if (r.Hum >= 0)
                    chart.Series["LH"].Points.AddXY(r.Time, (double)r.Hum);
                // Live framing and summary apply only while the stored session is empty; otherwise
                // the stored history keeps the chart.
                if (data.Recs.Count == 0) {
                    chart.ChartAreas[0].AxisY2.Enabled = AxisEnabled.True;
                    FrameLive(buf);
                    chart.ChartAreas[0].RecalculateAxesScale();
                    LiveSummary();
                }
            }
        }

        /// <summary>
        /// Without a buffer, or when stored records exist, sets the axes back to automatic with
        /// NaN.
        /// </summary>
        private void FrameLive(List<Rec> b) {
            Axis x = chart.ChartAreas[0].AxisX;
            if (b == null || b.Count == 0 || data.Recs.Count > 0) {
                x.Minimum = double.NaN;
                x.Maximum = double.NaN;
                chart.ChartAreas[0].AxisY.Minimum = double.NaN;
                chart.ChartAreas[0].AxisY.Maximum = double.NaN;
                return;
            }
            TimeSpan span = b[b.Count - 1].Time - b[0].Time;
            // X range is padded by 5% of the span, at least one minute, e.g. 60 minutes gives 3
            // and 10 minutes gives 1.
            TimeSpan pad = TimeSpan.FromMinutes(Math.Max(1, span.TotalMinutes * 0.05));
            x.Minimum = b[0].Time.Add(-pad).ToOADate();
            x.Maximum = b[b.Count - 1].Time.Add(pad).ToOADate();
            Axis y = chart.ChartAreas[0].AxisY;
            double min = b.Min(r => r.Temp);
            double max = b.Max(r => r.Temp);
            // Y reaches whole degrees at least one beyond the range, e.g. 21.3 to 24.8 gives 20 to
            // 26.
            y.Minimum = Math.Floor(min - 1);
            y.Maximum = Math.Ceiling(max + 1);
        }

        /// <summary>
        /// Rebinds both live series from the selected buffer; with no device or an empty buffer
        /// they stay cleared and the axes go automatic.
        /// </summary>
        private void ShowLive() {
            if (chart == null)
                return;
            Series temp = chart.Series["LT"];
            Series hum = chart.Series["LH"];
            temp.Points.Clear();
            hum.Points.Clear();
            List<Rec> buf;
            if (cur == null || !liveBuf.TryGetValue(cur.Addr, out buf) || buf.Count == 0) {
                FrameLive(null);
                return;
            }
            FrameLive(buf);
            temp.Points.DataBindXY(buf.Select(r => r.Time).ToArray(), buf.Select(r => r.Temp).ToArray());
            // The humidity series takes only readings with Hum of zero or more, and the secondary
            // axis is enabled only when some exist.
            List<Rec> withHum = buf.Where(r => r.Hum >= 0).ToList();
            if (withHum.Count > 0) {
                hum.Points.DataBindXY(withHum.Select(r => r.Time).ToArray(), withHum.Select(r => (double)r.Hum).ToArray());
                chart.ChartAreas[0].AxisY2.Enabled = AxisEnabled.True;
            }
        }

        /// <summary>
        /// Writes the live summary only while the stored session is empty: count, first time, last
        /// temperature with the unit chosen by cur.Fahr, and humidity if present.
        /// </summary>
        private void LiveSummary() {
            List<Rec> buf;
            if (cur == null || data.Recs.Count > 0 || !liveBuf.TryGetValue(cur.Addr, out buf) || buf.Count == 0)
                return;
            Rec last = buf[buf.Count - 1];
            lblSummary.Text = "● " + L.T("زنده", "Live") + ": " + buf.Count
                + L.T(" خوانش از ", " readings since ") + buf[0].Time.ToString("HH:mm", IC)
                + "   |   " + Proto.N(last.Temp) + (cur.Fahr ? "°F" : "°C")
                + (last.Hum >= 0 ? "  ·  " + last.Hum + "%" : "")
                + "   |   " + L.T("تاریخچهٔ ذخیره\u200Cشده هنوز خالی است (ضبط شروع نشده یا در تأخیرِ شروع است)", "No stored history yet (not recording, or still in its start delay)");
        }

        private string OrderPath {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), "connected-order.txt"); }
        }

        /// <summary>
        /// Key used in every file and dictionary, e.g. AA:BB:CC:DD:EE:FF gives aabbccddeeff.
        /// </summary>
        private static string SerialOf(AdvInfo a) {
            return a.Mac.Replace(":", "").ToLowerInvariant();
        }

        private string AliasPath {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), "names.txt"); }
        }

        private string Alias(AdvInfo a) {
            string name;
            if (a == null || !aliases.TryGetValue(SerialOf(a), out name))
                return null;
            return name;
        }

        private string DisplayName(AdvInfo a) {
            return Alias(a) ?? L.T("نامشخص", "Unknown");
        }

        /// <summary>
        /// Lines are serial, tab, name; lines with no tab or a leading tab are skipped and a later
        /// line for the same serial wins.
        /// </summary>
        private void LoadAliases() {
            try {
                if (!File.Exists(AliasPath))
                    return;
                foreach (string line in File.ReadAllLines(AliasPath, Encoding.UTF8)) {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                        aliases[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            } catch {
            }
        }

        private void EditName(AdvInfo a) {
            if (a == null || !a.IsLogger) {
                Err(L.T("اول یک دستگاه را از لیست انتخاب کنید", "Select a device first"));
                return;
            }
            string name = Ui.Prompt(this, L.T("ویرایشِ نام", "Edit name"),
                L.T("نامِ این دستگاه (فقط در این برنامه) — سریال ", "Name for this device (in this app only) — serial ") + SerialOf(a) + ":",
                Alias(a) ?? "",
                v => v.Length <= 40 ? null : L.T("حداکثر ۴۰ حرف", "Max 40 characters"));
            // Null means the prompt was cancelled; an empty result instead removes the alias.
            if (name == null)
                return;
            // Tabs and line breaks become spaces because names.txt holds one tab-separated entry
            // per line.
            name = name.Trim().Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
            if (name.Length == 0)
                aliases.Remove(SerialOf(a));
            else
                aliases[SerialOf(a)] = name;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(AliasPath));
                // Rewrites the whole map as UTF-8 without a byte-order mark; a failure is only
                // logged and the name still applies in memory.
                File.WriteAllLines(AliasPath, aliases.Select(kv => kv.Key + "\t" + kv.Value), new UTF8Encoding(false));
            } catch (Exception ex) {
                AddLog("names: " + ex.Message);
            }
            // The open session is renamed only when it belongs to this device; clearing the alias
            // leaves data.Name as it was.
            if (a == cur && data.Mac == a.Mac && name.Length > 0)
                data.Name = name;
            UpsertScan(a);
            RefreshDevInfo();
            SetStatus(null);
        }

        /// <summary>
        /// Device of the first selected scan row, or null when nothing is selected or the list is
        /// not built yet.
        /// </summary>
        private AdvInfo SelectedAdv() {
            if (lvScan == null || lvScan.SelectedItems.Count <= 0)
                return null;
            return lvScan.SelectedItems[0].Tag as AdvInfo;
        }

        /// <summary>
        /// Adds a serial once, keeping first-connection order, and rewrites connected-order.txt
        /// whole.
        /// </summary>
        private void NoteConnected(AdvInfo a) {
            string serial = SerialOf(a);
            if (connOrder.Contains(serial))
                return;
            connOrder.Add(serial);
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(OrderPath));
                File.WriteAllLines(OrderPath, connOrder);
            } catch {
            }
        }

        /// <summary>
        /// Limits from the session, else prm; null when there is no current device, or when the
        /// session belongs to another MAC and has records, while a record-less session of another
        /// MAC still uses prm.
        /// </summary>
        private DevParams Lim {
            get {
                DevParams p = data.Limits;
                if (p == null) {
                    if (cur == null || data.Mac != cur.Mac && data.Recs.Count != 0)
                        return null;
                    p = prm;
                }
                return p;
            }
        }

        /// <summary>
        /// Until allowShow is set, any show is forced to hidden, yet the handle is still created so
        /// handle-dependent calls work while hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value) {
            if (!allowShow) {
                value = false;
                if (!IsHandleCreated)
                    CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Lifts the hide guard, then shows, restores from minimized and brings the window forward.
        /// </summary>
        public void ShowMain() {
            allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Sets exiting and allowShow before Close, so both are true while closing runs.
        /// </summary>
        public void ExitApp() {
            exiting = true;
            allowShow = true;
            Close();
        }
    }
}
