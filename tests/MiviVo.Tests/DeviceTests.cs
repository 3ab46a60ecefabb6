/*
 * Drives a MainForm against the simulated loggers and checks device actions end to end. Each test
 * lists lines of the simulation file, connects to a row by MAC, queues the answers its dialogs
 * will get, and clicks buttons by caption. It then checks private form fields, the log text and
 * the CSV files under the Docs and Conf folders. Work that finishes on pool threads is awaited by
 * polling with Until, and the command frames in the log are traced against the stub's replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MiviVo.Tests.Kit;
using static MiviVo.Tests.ScanTests;

namespace MiviVo.Tests
{
    // Connection, the device buttons, the one-second tick and the tray's Exit.
    public class DeviceTests
    {
        /// <summary>
        /// Flags 04 give the stub state 4, which is not recording (1) or delayed (2). Start is
        /// therefore accepted on this logger, and its two records never grow. The current reading
        /// is 3.0 with no password, and the tests reach it as B1:B2:C3:D4:E5:F6.
        /// </summary>
        const string StoppedFridge = "B1B2C3D4E5F6 93 Stopped - 04 1765000000 5 3.0 50 80 3.1/51,3.2/52";

        /// <summary>
        /// Lists all three simulated lines so either A1 or B1 can be picked, then connects with the
        /// given dialog answers.
        /// </summary>
        static MainForm Connected(string mac, params object[] answers)
        {
            var f = Listed(Fridge, Freezer, StoppedFridge);
            Connect(f, mac, answers);
            return f;
        }
        /// <summary>
        /// Selects the first tab, where the device rows live. It queues the answers ahead of the
        /// click that raises the dialogs, and after the click it requires both a current device and
        /// a link.
        /// </summary>
        internal static void Connect(MainForm f, string mac, params object[] answers)
        {
            F<NavTabs>(f, "tabs").SelectedIndex = 0;
            Row(f, mac).Selected = true;
            Answer(answers);
            Click(f, "Connect to selected");
            Assert.Equal(mac, F<AdvInfo>(f, "cur").Mac);
            Assert.NotNull(F<Link>(f, "link"));
        }
        static Session Data(MainForm f) => F<Session>(f, "data");
        internal static string Log(MainForm f) => F<System.Text.StringBuilder>(f, "logSb").ToString();
        /// <summary>
        /// The path uses the MAC without colons: "A1:B2:C3:D4:E5:F6" gives
        /// Docs/devices/A1B2C3D4E5F6.csv.
        /// </summary>
        static string DevFile(string mac) => Path.Combine(Docs, "devices", mac.Replace(":", "") + ".csv");

        [Fact]
        public void PasswordIsAskedAndAWrongOneRefused() => OnUi(() =>
        {
            // Two password prompts with answers "1111" then "1234" show that the first was refused
            // and the second kept. The MAC is then remembered in autoconnect.txt, lowercase and
            // without colons.
            var f = Connected("A1:B2:C3:D4:E5:F7", "1111", "1234");
            Assert.Equal(new[] { "Device password", "Device password" }, Seen);
            Assert.Equal("1234", F<string>(f, "pwd"));
            Assert.Contains("a1b2c3d4e5f7", File.ReadAllLines(Path.Combine(Conf, "autoconnect.txt")));
        });

        [Fact]
        public void ConnectDownloadsThenNoNewData() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");
            // Grid rows, chart points, the summary label and the saved file must all agree on the
            // same four downloaded records.
            Assert.Equal(new[] { 4.1, 4.3, 4.6, 9.5 }, Data(f).Recs.Select(r => r.Temp));
            Assert.Equal(4, F<DataGridView>(f, "grid").RowCount);
            Assert.Equal(4, F<System.Windows.Forms.DataVisualization.Charting.Chart>(f, "chart").Series["T"].Points.Count);
            Assert.StartsWith("Records: 4", F<Label>(f, "lblSummary").Text);
            Assert.Equal(4, Store.LoadOwn(DevFile("A1:B2:C3:D4:E5:F6")).Recs.Count);
            Click(f, "Download new data");
            Assert.Contains("history: no new data", Log(f));
            // A full download again must replace the stored records, not append to them, so the
            // count stays 4.
            Click(f, "Download all again");
            Assert.Equal(4, Store.LoadOwn(DevFile("A1:B2:C3:D4:E5:F6")).Recs.Count);
        });

        [Fact]
        public void DragAcrossTheChartZoomsAndResetZoomRestores() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");
            var chart = F<System.Windows.Forms.DataVisualization.Charting.Chart>(f, "chart");
            var view = chart.ChartAreas[0].AxisX.ScaleView;
            // The chart is drawn first so that the view bounds read next come from a laid-out
            // axis.
            chart.Refresh();
            double lo = view.ViewMinimum, hi = view.ViewMaximum;
            int y = chart.Height / 2;
            // A left drag from one third to two thirds of the width must narrow both ends of the
            // view.
            Call(chart, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, chart.Width / 3, y, 0));
            Call(chart, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, chart.Width * 2 / 3, y, 0));
            Call(chart, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, chart.Width * 2 / 3, y, 0));
            Assert.True(view.IsZoomed && view.ViewMinimum > lo && view.ViewMaximum < hi);
            Click(f, "Reset zoom");
            Assert.False(view.IsZoomed);
            Assert.Equal((lo, hi), (view.ViewMinimum, view.ViewMaximum));
        });

        [Fact]
        public void StopRecordingThenStartArchivesTheSession() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");
            Answer("Yes");
            Click(f, "Stop recording");
            // The stub ends a recording with state 3 for models 0x22, 0x23 and 0x92 and with 4 for
            // others; this logger lands on 4.
            Assert.Equal(4, F<AdvInfo>(f, "cur").Status);
            Answer("Yes", "OK");
            // The stub clears its records when recording starts. The old device file must then be
            // gone, and exactly one archive named MAC_*.csv must hold the four earlier records.
            Click(f, "Start recording");
            Assert.Equal(1, F<AdvInfo>(f, "cur").Status);
            Assert.Empty(Data(f).Recs);
            Assert.Null(Store.LoadOwn(DevFile("A1:B2:C3:D4:E5:F6")));
            var archive = Directory.GetFiles(Path.Combine(Docs, "devices"), "A1B2C3D4E5F6_*.csv").Single();
            Assert.Equal(4, Store.LoadOwn(archive).Recs.Count);
            Answer("Yes");
            // The logger is now in state 1, so the stub answers Start with ack 4, and the form
            // reports the refusal in its last message.
            Click(f, "Start recording");
            Assert.Contains("did not accept Start", Seen.Last());
        });

        [Fact]
        public void ParametersAreSentAndReadBack() => OnUi(() =>
        {
            var f = Connected("B1:B2:C3:D4:E5:F6");
            Answer(new Action<Form>(d =>
            {
                // The first number box takes the interval in minutes and the third the high limit
                // in °C. The first checkbox is then ticked, and the values are read back from the
                // logger.
                var nums = Tree(d).OfType<NumericUpDown>().ToList();
                nums[0].Value = 15;
                nums[2].Value = 8;
                Tree(d).OfType<CheckBox>().First().Checked = true;
                Btn(d, "Send to device").PerformClick();
            }));
            Click(f, "Parameters");
            var p = F<DevParams>(f, "prm");
            Assert.Equal(15, p.Interval);
            // The high limit comes back in tenths of °F: 8 °C is (8·9/5+32)·10 = 464, which
            // converts back to 8.0.
            Assert.Equal(8.0, Proto.F10ToC(p.HiF10.Value));
            // The low limit, left unset, reads back as null.
            Assert.Null(p.LoF10);
            Assert.Contains("15 min", F<ListView>(f, "lvInfo").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
        });

        [Fact]
        public void ClockPasswordAndRename() => OnUi(() =>
        {
            var f = Connected("B1:B2:C3:D4:E5:F6");
            Answer();
            Click(f, "Sync clock");
            Assert.Empty(Seen);
            // The reply to the clock command is version E1, command 0x01|0x80 = 0x81, one body
            // byte, and ack 1.
            Assert.Contains("⇐ 55 E1 81 01 01", Log(f));
            Answer("4321");
            Click(f, "Password");
            Assert.Equal("4321", F<string>(f, "pwd"));
            // Digits "4321" go out as their ASCII bytes 34 33 32 31.
            KeepAliveAccepted(f, "34 33 32 31");
            Answer("");
            Click(f, "Password");
            Assert.Null(F<string>(f, "pwd"));
            // An empty answer removes the password, which the stub receives as four 0xFF bytes.
            KeepAliveAccepted(f, "FF FF FF FF");
            Answer("Cellar");
            Click(f, "✎ Rename");
            Assert.Equal("Cellar", F<string>(f, "curName"));
            // Command 2 returns the stored name as the first reply body, so the new name is read
            // straight from the logger.
            Assert.Equal("Cellar", System.Text.Encoding.ASCII.GetString(Done(F<Link>(f, "link").Cmd(2, new byte[] { 1 }))));
        });

        // the next tick's keep-alive carries this password and the logger acknowledges it
        static void KeepAliveAccepted(MainForm f, string pwdHex)
        {
            // The tick counter is set and the tick handler is called directly, so no timer is
            // waited for.
            Set(f, "tick", 4);
            Call(f, "OnTick", null, EventArgs.Empty);
            // The keep-alive frame is command 07 with five body bytes: 01, then the four password
            // bytes.
            string sent = "⇒ 55 E1 07 05 01 " + pwdHex, log = null;
            Until(() => !F<bool>(f, "busy") && (log = Log(f)).Contains(sent) && log.IndexOf("⇐ 55 E1 87", log.LastIndexOf(sent)) > 0);
            // The reply after the last keep-alive must be ack 1; the stub answers a wrong password
            // with ack 2. The 16 characters cover the arrow, a space and five hex bytes.
            Assert.Equal("⇐ 55 E1 87 01 01", log.Substring(log.IndexOf("⇐ 55 E1 87", log.LastIndexOf(sent)), 16));
        }

        [Fact]
        public void ResetErasesAndArchives() => OnUi(() =>
        {
            var f = Connected("B1:B2:C3:D4:E5:F6");
            Answer("Yes", "Yes", "OK");
            Click(f, "Reset device");
            // The second of the three queued answers confirms this final, stricter prompt.
            Assert.Equal("Final confirmation: erase the memory of device b1b2c3d4e5f6? This cannot be undone.", Seen[1]);
            Assert.Empty(Data(f).Recs);
            Assert.Null(F<DevParams>(f, "prm"));
            Assert.Single(Directory.GetFiles(Path.Combine(Docs, "devices"), "B1B2C3D4E5F6_*.csv"));
            // After the reset the stub holds no records, so a history request from 0 returns no
            // header or data, only the ack byte 1.
            Assert.Equal(1, Done(F<Link>(f, "link").History(0, null)).ErrCode);
        });

        [Fact]
        public void DisconnectMakesTheNextLinkCurrent() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");
            Connect(f, "B1:B2:C3:D4:E5:F6");
            Click(f, "Disconnect");
            // Disconnecting the current link (B1) must fall back to the remaining one (A1) and
            // forget B1 for automatic connection.
            Until(() => !F<bool>(f, "busy") && F<AdvInfo>(f, "cur") != null);
            Assert.Equal("A1:B2:C3:D4:E5:F6", F<AdvInfo>(f, "cur").Mac);
            Assert.Single(F<Dictionary<ulong, Link>>(f, "links"));
            Assert.DoesNotContain("b1b2c3d4e5f6", File.ReadAllLines(Path.Combine(Conf, "autoconnect.txt")));
            Click(f, "Disconnect");
            // With the last link gone, no device is current and the status returns to scanning.
            Until(() => F<AdvInfo>(f, "cur") == null);
            Assert.Empty(F<Dictionary<ulong, Link>>(f, "links"));
            Assert.Equal("Scanning Bluetooth…", F<Label>(f, "lblStatus").Text);
        });

        [Fact]
        public void LoggerOutOfRangeDropsItsLink() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");
            string sim = Environment.GetEnvironmentVariable("BLE_SIM");
            // A recent try time for this MAC keeps the form from reconnecting while the loss is
            // checked.
            F<Dictionary<ulong, DateTime>>(f, "lastAutoTry")[0xA1B2C3D4E5F6] = DateTime.Now; // no reconnect try during the checks
            var l = F<Link>(f, "link");
            Call(l, "Close"); Call(l, "Open", 0xA1B2C3D4E5F6UL);   // a link opened again still reports its loss
            // Turning the logger's line into a comment makes the stub's file poll mark it gone and
            // drop its open devices, which raises the connection change.
            File.WriteAllLines(sim, File.ReadAllLines(sim).Select(l => l.StartsWith("A1B2C3D4E5F6 ") ? "# " + l : l));
            Until(() => !F<Dictionary<ulong, Link>>(f, "links").ContainsKey(0xA1B2C3D4E5F6));
            Assert.Equal("Bluetooth connection to the device was lost", F<Label>(f, "lblStatus").Text);
            Assert.Contains("Bluetooth connection to the device was lost", Log(f));
            // Column 6 of the device row must no longer show a connection.
            Assert.DoesNotContain("Connected", Row(f, "A1:B2:C3:D4:E5:F6").SubItems[6].Text);
        });

        [Fact]
        public void SidePanelDoubleClickConnectsAndDownloads() => OnUi(() =>
        {
            var f = Listed(Fridge);
            var rows = F<DeviceRows>(f, "devRows");
            Until(() => rows.Items.Count == 1);
            // A double-click at (5, 5) lands on the only row, connecting and downloading in one
            // step.
            Call(rows, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
            Pump(50);
            Until(() => !F<bool>(f, "busy"));
            Assert.Equal(4, Data(f).Recs.Count);
            // The progress bar must return to 0 once the download is over.
            Assert.Equal(0, F<ProgressBar>(f, "prog").Value);
        });

        [Fact]
        public void RememberedSerialReconnectsByItself() => OnUi(() =>
        {
            Directory.CreateDirectory(Conf);
            // The serial is written before the form exists, so the form connects and downloads
            // without any click.
            File.WriteAllLines(Path.Combine(Conf, "autoconnect.txt"), new[] { "a1b2c3d4e5f6" });
            var f = Listed(Fridge);
            Until(() => F<Dictionary<ulong, Link>>(f, "links").ContainsKey(0xA1B2C3D4E5F6));
            Until(() => !F<bool>(f, "busy") && Data(f).Recs.Count == 4);
        });

        [Fact]
        public void RealtimeFramesFeedTheLiveReadings() => OnUi(() =>
        {
            var f = Connected("B1:B2:C3:D4:E5:F6");
            // With the scan stopped, new live entries can only come from the 0xAF notifications.
            // The stub sends these 2 s after subscribing and then every 5 s, so 12 s covers at
            // least two.
            Btn(F<Panel>(f, "tScan"), "Stop scan").PerformClick();
            var live = F<Dictionary<ulong, List<Rec>>>(f, "liveBuf")[0xB1B2C3D4E5F6];
            int n = live.Count;
            Until(() => live.Count > n, 12000);
            // The stub sends the logger's fixed current reading, 3.0 °C from its line, since its
            // unit stays °C.
            Assert.Equal(3.0, live.Last().Temp);
        });

        [Fact]
        public void TrayExitEndsTheProgram() => OnUi(() =>
        {
            var f = Connected("A1:B2:C3:D4:E5:F6");   // the link is closed before the window
            bool closed = false, forced = false;
            f.FormClosed += (s, e) => closed = true;
            // Both are WinForms timers, so their ticks run on the thread that runs the form.
            var t = new Timer { Interval = 500 };
            var fallback = new Timer { Interval = 5000 };
            // If the form has not ended 5 s after Exit, the fallback ends the loop and marks the
            // run as forced, which fails the test.
            fallback.Tick += (s, e) => { fallback.Stop(); forced = true; Application.ExitThread(); };
            t.Tick += (s, e) =>
            {
                t.Stop();
                F<NotifyIcon>(f, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Exit").PerformClick();
                fallback.Start();
            };
            t.Start();
            Application.Run(f);
            fallback.Dispose();
            // The test passes only when Exit alone closed the form.
            Assert.True(closed && !forced);
        });
    }
}
