/*
 * Handles the USB side of the logger workflow. Report files found on a drive are copied into an
 * archive under Store.Root, and CSV reports are parsed and matched to device entries by MAC. Those
 * entries live in the same seen, foundOrder, usbSessions and prmOf collections the Bluetooth scan
 * uses, so a logger known by radio and by cable is one row. The file also restarts scanning when
 * the watcher stops while wantScan is set, and routes download progress through OnUiThread. On
 * close it either hides the form to the tray, or stops scanning and waits for every link to close
 * before closing for real.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace MiviVo
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Invariant culture keeps archive file names and progress numbers the same whatever the
        /// user's regional settings are.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static readonly string[][] Langs =
        {
            new[] { "en", "EN" }, new[] { "ar", "عربي" }, new[] { "fa", "فارسی" }, new[] { "ur", "اردو" }
        };

        void ArchiveUsb(List<FileInfo> files)   // keep a copy of every report file
        {
            foreach (FileInfo f in files)
            {
                // The try is per file, so one failed copy is logged and the remaining files are
                // still archived.
                try
                {
                    string dir = Path.Combine(Store.Root, "usb-reports");
                    Directory.CreateDirectory(dir);
                    // The target name is the original name plus the last-write time, as in
                    // name_yyyyMMdd_HHmmss.csv, so an unchanged file seen again maps to the same
                    // target and is skipped, while a rewritten file gets a new copy.
                    string dst = Path.Combine(dir, Path.GetFileNameWithoutExtension(f.Name) + "_" + f.LastWriteTime.ToString("yyyyMMdd_HHmmss", IC) + f.Extension);
                    if (!File.Exists(dst)) { f.CopyTo(dst); AddLog("USB archived: " + dst); }
                }
                catch (Exception ex) { AddLog("USB archive: " + ex.Message); }
            }
        }

        void ReadUsbReports(List<FileInfo> files)
        {
            // first unseen device found
            AdvInfo first = null;
            // Collects the MACs seen in this pass; afterwards any device still flagged Usb but
            // absent here is treated as unplugged.
            var present = new HashSet<ulong>();
            foreach (FileInfo f in files.Where(x => x.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)))
            {
                Session s = Store.ReadDataReport(f.FullName);
                // The MAC is the only key, so reports that fail to parse or carry no MAC are
                // skipped.
                if (s == null || s.Mac.Length == 0) continue;
                // Colons are removed and the rest is read as hex, e.g. "01:02:03:04:05:06" becomes
                // 0x010203040506.
                ulong id = Convert.ToUInt64(s.Mac.Replace(":", ""), 16);
                present.Add(id);
                AdvInfo info;
                if (!seen.TryGetValue(id, out info))
                {
                    // Seen starts at DateTime.MinValue, so the 90-second check below always lets a
                    // new entry take its reading from the report.
                    info = new AdvInfo { Addr = id, Mac = s.Mac, IsLogger = true, Model = 0x93, Seen = DateTime.MinValue };
                    seen[id] = info; foundOrder.Add(id); RememberDevice(info);
                }
                // The earlier Usb state is kept so that only devices newly plugged in this pass
                // can become first.
                bool wasUsb = info.Usb;
                info.Usb = true;
                // The report's last record replaces the shown reading only if Seen is over 90 s
                // old, e.g. seen 30 s ago keeps its value, 120 s ago takes the file's.
                if (s.Recs.Count > 0 && (DateTime.Now - info.Seen).TotalSeconds > 90)
                {
                    Rec last = s.Recs[s.Recs.Count - 1];
                    info.Temp = last.Temp; info.Hum = last.Hum; info.HasData = true;
                }
                // Clears the low three bits and sets 0x04 while keeping the higher bits, e.g. 0x0B
                // becomes 0x0C.
                info.Flags = (byte)((info.Flags & 0xf8) | 0x04);
                info.StartTs = 0;
                s.Name = Alias(info) ?? SerialOf(info);
                usbSessions[id] = s;
                // Limits from the report fill prmOf only when no entry exists, so an existing
                // entry is never overwritten here.
                if (s.Limits != null && !prmOf.ContainsKey(id)) prmOf[id] = s.Limits;
                UpsertScan(info);
                if (!wasUsb && first == null) first = info;
            }
            // vanished from USB
            foreach (AdvInfo info in seen.Values.Where(v => v.Usb && !present.Contains(v.Addr)).ToList())
            {
                // Clearing Usb and dropping the session before UpsertScan lets the row redraw as
                // no longer on USB.
                info.Usb = false; usbSessions.Remove(info.Addr);
                UpsertScan(info);
            }
            // The popup appears only while the main window is hidden; when it is visible, the
            // device is just selected below.
            if (first != null && !Visible) PromptOpen(first);
            if (first != null) { SelectDevice(first, true); SetStatus("🔌 " + L.T("گزارشِ USB خوانده شد: ", "USB report loaded: ") + (Alias(first) ?? SerialOf(first))); }
            UpdateShowcase(); UpdateButtons();
        }

        void PromptOpen(AdvInfo a)
        {
            // A borderless, topmost window that stays off the taskbar; its layout mirrors when
            // L.Rtl is set.
            Form prompt = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                TopMost = true, ShowInTaskbar = false, BackColor = Color.White,
                Size = new Size(380, 150), Font = new Font("Segoe UI", 10f),
                RightToLeft = L.Rtl ? RightToLeft.Yes : RightToLeft.No, RightToLeftLayout = L.Rtl
            };
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Bottom-right corner with a 16 px margin, e.g. a 1920x1040 working area gives (1524,
            // 874).
            prompt.Location = new Point(wa.Right - prompt.Width - 16, wa.Bottom - prompt.Height - 16);
            // With no border style, Paint draws a one-pixel outline and a 4-pixel red strip along
            // the top.
            prompt.Paint += (s2, e2) => { using (Pen p = new Pen(Theme.Line)) e2.Graphics.DrawRectangle(p, 0, 0, prompt.Width - 1, prompt.Height - 1); using (SolidBrush b = new SolidBrush(Theme.Red)) e2.Graphics.FillRectangle(b, 0, 0, prompt.Width, 4); };
            if (Theme.Logo != null) prompt.Controls.Add(new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(L.Rtl ? 220 : 14, 14, 140, 36) });
            prompt.Controls.Add(new Label { Bounds = new Rectangle(14, 56, 352, 44), ForeColor = Theme.Ink, UseMnemonic = false, Text = L.T("دستگاهِ RendaLix 60B با USB وصل شد", "RendaLix 60B connected via USB") + Environment.NewLine + L.T("سریال: ", "Serial: ") + SerialOf(a) });
            Button open = new Button { Text = L.T("باز کردنِ گزارش", "Open report"), Bounds = new Rectangle(L.Rtl ? 14 : 176, 104, 190, 34), BackColor = Theme.Red, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            open.FlatAppearance.BorderSize = 0;
            Button later = new Button { Text = L.T("بعداً", "Later"), Bounds = new Rectangle(L.Rtl ? 212 : 70, 104, 96, 34), FlatStyle = FlatStyle.Flat, ForeColor = Theme.Muted, Cursor = Cursors.Hand };
            later.FlatAppearance.BorderColor = Theme.Line;
            // Open closes the prompt before showing the main window and selecting the device;
            // Later only closes it.
            open.Click += (s2, e2) => { prompt.Close(); ShowMain(); SelectDevice(a, true); };
            later.Click += (s2, e2) => prompt.Close();
            prompt.Controls.Add(open); prompt.Controls.Add(later);
            prompt.Show(); prompt.Activate();
        }

        /// <summary>
        /// The selected row's Tag holds the file path; the result is null when nothing is selected.
        /// </summary>
        string SelUsb() { return lvUsb.SelectedItems.Count > 0 ? (string)lvUsb.SelectedItems[0].Tag : null; }
        /// <summary>
        /// Only .csv and .txt files go to LoadFile; any other selected file goes to UsbOpen(false),
        /// which starts it with Process.Start.
        /// </summary>
        void UsbImport() { string p = SelUsb(); if (p == null) { Err(L.T("یک فایل را انتخاب کنید", "Select a file")); return; } string e = Path.GetExtension(p).ToLowerInvariant(); if (e != ".csv" && e != ".txt") { UsbOpen(false); return; } LoadFile(p); }
        void UsbOpen(bool folder)
        {
            string p = SelUsb();
            try
            {
                if (folder)
                {
                    // With no selection, the folder is the root of the first ready removable
                    // drive; if there is none, nothing opens.
                    string dir = p != null ? Path.GetDirectoryName(p) : System.IO.DriveInfo.GetDrives().Where(x => x.DriveType == System.IO.DriveType.Removable && x.IsReady).Select(x => x.Name).FirstOrDefault();
                    if (dir != null) System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                else if (p != null) System.Diagnostics.Process.Start(p);
                else Err(L.T("یک فایل را انتخاب کنید", "Select a file"));
            }
            catch (Exception ex) { Err(ex.Message); }
        }

        // scanning
        void OnWatcherStopped(BluetoothLEAdvertisementWatcher s, BluetoothLEAdvertisementWatcherStoppedEventArgs e)
        {
            OnUiThread(() =>
            {
                scanning = false;
                UpdateScanButton();
                SetStatus(null);
                if (e.Error != BluetoothError.Success)
                    SetStatus("⚠ " + (e.Error == BluetoothError.RadioNotAvailable
                        ? L.T("بلوتوث خاموش است یا این کامپیوتر بلوتوث ندارد — دستگاه را با کابلِ USB وصل کنید", "Bluetooth is off or not available on this PC — connect the logger with its USB cable")
                        : L.T("بلوتوث در دسترس نیست: ", "Bluetooth unavailable: ") + e.Error));
                if (wantScan)
                {
                    // The restart waits 300 ms after a clean stop but 3000 ms after an error, so a
                    // missing radio is not retried in a tight loop.
                    Timer t = new Timer { Interval = e.Error == BluetoothError.Success ? 300 : 3000 };
                    // The one-shot timer stops and disposes itself, then checks both flags again,
                    // since scanning may have been turned off or restarted during the wait.
                    t.Tick += (s2, e2) => { t.Stop(); t.Dispose(); if (wantScan && !scanning) StartScan(); };
                    t.Start();
                }
            });
        }

        void OnDownloadProgress(int got, int tot)
        {
            OnUiThread(() =>
            {
                // A non-positive total is ignored, and Math.Min keeps Value within Maximum, e.g.
                // 1200 of 1000 shows 1000.
                if (tot <= 0) return;
                prog.Maximum = Math.Max(1, tot);
                prog.Value = Math.Min(tot, got);
                SetStatus(L.T("دریافتِ داده: ", "Downloading: ") + got.ToString("N0", IC) + " / " + tot.ToString("N0", IC));
            });
        }

        // tray
        void OnTrayMenu(object s, EventArgs e) { StartScan(); }
        void OnTrayShow(object s2, EventArgs e2) { ShowMain(); }
        void OnTrayExit(object s2, EventArgs e2) { ExitApp(); }
        void TrayMode(object s2, EventArgs e2) { ShowMain(); }
        void OnTrayOpen(object s2, EventArgs e2) { ShowMain(); }

        // shutdown
        void OnFormClosed(object s2, System.Windows.Forms.FormClosedEventArgs e2) { try { tray.Visible = false; tray.Dispose(); } catch { } }
        async void OnFormClosing(object s, FormClosingEventArgs e)
        {
            // Only a user close in tray mode is intercepted; when exiting is set, or for any other
            // close reason, the method goes on to shut down.
            if (trayMode && !exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // stays in the tray; the code below this block only runs on a real exit.
                e.Cancel = true; Hide();
                // trayHintShown is only set here, so the balloon appears only on the first hide.
                if (!trayHintShown) { trayHintShown = true; tray.ShowBalloonTip(4000, AppName, L.T("برنامه کنارِ ساعت فعال می\u200Cماند و با وصل\u200Cشدنِ دستگاه باز می\u200Cشود. خروج: راست\u200Cکلیک روی آیکون.", "Still running near the clock — it opens when a logger is plugged in. Exit: right-click the icon."), ToolTipIcon.Info); }
                return;
            }
            StopScan();
            // This close is cancelled and links is emptied first, then each link is awaited in
            // turn; the second Close runs this handler again with no links and exiting set, so the
            // form then really closes.
            if (links.Count > 0)
            {
                List<Link> all = links.Values.ToList(); links.Clear(); link = null;
                e.Cancel = true;
                foreach (Link l in all) await l.Close();
                exiting = true; Close();
            }
        }
    }
}
