/*
 * Drives the main window against simulated advertisements and checks the scan list, the saved
 * device and name files, the showcase view, the scan toggle and the device information tab. Each
 * test feeds advertisement strings to the simulator through Listed and waits until the list holds
 * one row per logger. It then reads private controls and fields by name through F.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MiviVo.Tests.Kit;

namespace MiviVo.Tests
{
    // Nearby devices: scanning, the device list, the showcase and the device information panel.
    public class ScanTests
    {
        /// <summary>
        /// Simulated advertisement strings; the expected cell texts in the tests below are what the
        /// app shows for them.
        /// </summary>
        public const string Fridge = "A1B2C3D4E5F6 93 Fridge-1 - 81 1765000000 5 4.5 55 90 4.1/55,4.3/56,4.6/57,9.5/60";
        public const string Freezer = "A1B2C3D4E5F7 30 Freezer 1234 01 1765000000 10 -18.2 -1 75 -18.0/-1,-18.5/-1";

        /// <summary>
        /// Matches on the third column, which holds the colon-separated MAC. Returns null when no
        /// row matches, so a missing row fails the caller with a null dereference.
        /// </summary>
        internal static ListViewItem Row(MainForm f, string mac) =>
            F<ListView>(f, "lvScan").Items.Cast<ListViewItem>().FirstOrDefault(i => i.SubItems[2].Text == mac);

        /// <summary>
        /// Every test builds its window this way, so no assertion runs before each given logger has
        /// its own row.
        /// </summary>
        internal static MainForm Listed(params string[] loggers)
        {
            Sim(loggers);
            var f = Main();
            Until(() => F<ListView>(f, "lvScan").Items.Count == loggers.Length);
            return f;
        }

        [Fact]
        public void AdvertisedLoggersAreListedAndRemembered() => OnUi(() =>
        {
            var f = Listed(Fridge, Freezer);
            var a = Row(f, "A1:B2:C3:D4:E5:F6").SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToList();
            // Only the first eight cells are compared here; later cells are checked one by one.
            Assert.Equal(new[] { "Unknown", "MHT-60B (T693)", "A1:B2:C3:D4:E5:F6", "4.5°C", "55%", "90%", "Recording", "⚠ High temp" }, a.Take(8));
            Assert.StartsWith("55 E1 93", a[12]);
            var b = Row(f, "A1:B2:C3:D4:E5:F7");
            Assert.Equal("-18.2°C", b.SubItems[3].Text);
            // The freezer row shows a dash in the humidity cell instead of a percentage.
            Assert.Equal("—", b.SubItems[4].Text);
            // Sorted because the order of lines in devices.txt is not asserted.
            Assert.Equal(new[] { "A1B2C3D4E5F6", "A1B2C3D4E5F7" }, File.ReadAllLines(Path.Combine(Conf, "devices.txt")).OrderBy(x => x));
            Assert.Contains("a1b2c3d4e5f6\tadv\tflags=0x81", File.ReadAllText(Path.Combine(Conf, "state-log.txt")));
        });

        [Fact]
        public void ShowcaseShowsStrongestLoggerWithItsAlarm() => OnUi(() =>
        {
            var f = Listed(Fridge, Freezer);
            // Gives the showcase time to choose a logger before anything is selected.
            Pump(200);
            var v = F<DeviceView>(f, "dview");
            Assert.True(v.Live);
            Assert.Equal(4.5, v.Temp);
            Assert.True(v.Alarm);
            // Selecting a row moves the showcase from the default logger to the selected one.
            Row(f, "A1:B2:C3:D4:E5:F7").Selected = true;
            Pump(100);
            Assert.Equal(-18.2, v.Temp);
            Assert.False(v.Alarm);
        });

        [Fact]
        public void ScanButtonStopsAndRestarts() => OnUi(() =>
        {
            var f = Listed(Fridge);
            var b = Btn(f, "Stop scan");
            b.PerformClick();
            Assert.Equal("▶ Start scan", b.Text);
            Assert.Equal("Scan stopped", F<Label>(f, "lblStatus").Text);
            Pump(300);
            // Read after a short pause, so anything already in progress has landed before the
            // baseline is taken.
            var seen = F<Dictionary<ulong, AdvInfo>>(f, "seen")[0xA1B2C3D4E5F6].Seen;
            Pump(1500);
            // An unchanged timestamp after 1.5 s shows that no advertisements are taken while
            // scanning is stopped.
            Assert.Equal(seen, F<Dictionary<ulong, AdvInfo>>(f, "seen")[0xA1B2C3D4E5F6].Seen);
            b.PerformClick();
            Assert.Equal("⏸ Stop scan", b.Text);
            Until(() => F<Dictionary<ulong, AdvInfo>>(f, "seen")[0xA1B2C3D4E5F6].Seen > seen);
        });

        [Fact]
        public void NoRadioSaysBluetoothIsOff() => OnUi(() =>
        {
            // With no simulator configured, Main finds no radio.
            System.Environment.SetEnvironmentVariable("BLE_SIM", null);
            var f = Main();
            Until(() => F<Label>(f, "lblStatus").Text.StartsWith("⚠ Bluetooth is off"));
        });

        [Fact]
        public void ShowAllOnlyAddsNonLoggers() => OnUi(() =>
        {
            var f = Listed(Fridge, Freezer);
            var all = Tree(f).OfType<CheckBox>().First(c => c.Text.StartsWith("Show all"));
            all.Checked = true;
            Pump(300);
            // With only loggers seen, Show all adds no rows.
            Assert.Equal(2, F<ListView>(f, "lvScan").Items.Count);
            // A device with no logger data is put straight into the seen map so there is a
            // non-logger to show.
            F<Dictionary<ulong, AdvInfo>>(f, "seen")[7] = new AdvInfo { Addr = 7, Mac = "00:00:00:00:00:07" };
            all.Checked = false;
            // No Pump between toggles, so each check change rebuilds the list at once.
            Assert.Equal(2, F<ListView>(f, "lvScan").Items.Count);
            all.Checked = true;
            Assert.Equal(3, F<ListView>(f, "lvScan").Items.Count);
        });

        [Fact]
        public void EditNameRenamesTheRowAndIsKept() => OnUi(() =>
        {
            var f = Listed(Fridge);
            Row(f, "A1:B2:C3:D4:E5:F6").Selected = true;
            // The reply is queued before the click that opens the name prompt.
            Answer("Kitchen");
            Btn(F<Panel>(f, "tScan"), "Edit name").PerformClick();
            Assert.Equal("Kitchen", Row(f, "A1:B2:C3:D4:E5:F6").SubItems[0].Text);
            Assert.Equal("a1b2c3d4e5f6\tKitchen", File.ReadAllText(Path.Combine(Conf, "names.txt")).Trim());
        });

        [Fact]
        public void DevicePanelShowsTheSelectedLogger() => OnUi(() =>
        {
            var f = Listed(Fridge);
            F<NavTabs>(f, "tabs").SelectedIndex = 1;
            // The device strip fills later, so the test waits for a button that carries an AdvInfo
            // tag.
            Until(() => Tree(F<FlowLayoutPanel>(f, "devStrip")).OfType<Button>().Any(b => b.Tag is AdvInfo));
            Tree(F<FlowLayoutPanel>(f, "devStrip")).OfType<Button>().First(b => b.Tag is AdvInfo).PerformClick();
            var info = F<ListView>(f, "lvInfo").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
            Assert.Equal("a1b2c3d4e5f6", info["Serial No."]);
            Assert.Equal("○ Disconnected", info["Link"]);
            Assert.Equal("⚠ High temp", info["Alarm"]);
            Assert.StartsWith("4.5°C", F<Label>(f, "lblTemp").Text);
            Assert.StartsWith("55%", F<Label>(f, "lblHum").Text);
        });
    }
}
