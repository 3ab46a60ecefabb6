/*
 * Checks the parsing and storage rules directly on Proto, Store, Link and I18n, mostly without a
 * window. A few tests run in OnUi with simulated loggers: Sim and Fridge come from the other test
 * classes, and Listed and DeviceTests.Connect drive a real MainForm connection and history
 * download. Byte frames are written as space-separated hex and turned into arrays by B. Stored
 * writes a device's session file before connecting, so the Download tests can check when new
 * records are appended and when the old file is archived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Xunit;
using static MiviVo.Tests.Kit;
using static MiviVo.Tests.ScanTests;
using static MiviVo.Tests.DeviceTests;

namespace MiviVo.Tests
{
    // Frame parsing, stored files and imports, the link's framing and history, Download's
    // append/archive rules, translation lookup.
    public class RuleTests
    {
        /// <summary>
        /// The tests append tails to these pieces; H is the full frame used as the base, and P is
        /// the start of a parameters reply.
        /// </summary>
        const string T = " 93 A1 B2 C3 D4 00 F5 37 5A 49 00 03", H = "55 E1" + T, P = "00 05 00 00 7D 00 00 5A ";
        /// <summary>
        /// Bytes must be separated by exactly one space; a leading, trailing or doubled space gives
        /// an empty token that Convert.ToByte rejects, which is why T starts with a space and P
        /// ends with one.
        /// </summary>
        static byte[] B(string hex) => hex.Split(' ').Select(x => Convert.ToByte(x, 16)).ToArray();
        static string Tmp(string name, params string[] lines)
        {
            // Each call makes a fresh folder; with no lines, no file is created, so the path can
            // stand for a missing file or for one that Store.Save will write.
            var p = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rt-" + Guid.NewGuid().ToString("N"))).FullName, name);
            if (lines.Length > 0) File.WriteAllLines(p, lines);
            return p;
        }

        [Theory]
        [InlineData("55 E1 93 A1 B2 C3 D4 00 F5 37 5A 49 00")] // 13 bytes
        [InlineData("54 E1" + T)] // lead byte
        [InlineData("55 D1" + T)] // version nibble
        public void ParseAdvRejectsAndLeavesInfo(string hex)
        {
            var a = new AdvInfo();
            // A rejected frame returns null and must leave the AdvInfo exactly at its defaults:
            // Model 0, DevId "", Temp 0.0, Hum and Batt -1, and Flags 0.
            Assert.Null(Proto.ParseAdv(B(hex), a));
            Assert.False(a.IsLogger || a.HasData);
            Assert.Equal(new object[] { (byte)0, "", 0.0, -1, -1, (byte)0 }, new object[] { a.Model, a.DevId, a.Temp, a.Hum, a.Batt, a.Flags });
        }

        [Fact]
        public void ParseAdvReadsFieldsAndOptionalTail()
        {
            var a = new AdvInfo();
            // ParseAdv fills and returns the same instance it was given; the six-byte tail sets
            // StartTs, Fw and TestFlag.
            Assert.Same(a, Proto.ParseAdv(B(H + " 69 33 A0 80 12 01"), a));
            Assert.Equal(new object[] { (byte)0x93, "A1:B2:C3:D4", 12.2, true, 55, 90, (byte)0x49, 3, 0x6933A080u, "v1.2", 1 },
                new object[] { a.Model, a.DevId, a.Temp, a.Fahr, a.Hum, a.Batt, a.Flags, a.AlarmCount, a.StartTs, a.Fw, a.TestFlag });
            // A shorter tail updates StartTs only; Fw and TestFlag keep the values from the
            // previous parse, so fields a tail does not reach are not reset.
            Proto.ParseAdv(B(H + " 00 00 00 07"), a);
            Assert.Equal(new object[] { 7u, "v1.2", 1 }, new object[] { a.StartTs, a.Fw, a.TestFlag });
            // One more tail byte is enough to change Fw to v3.10, while TestFlag still carries
            // over.
            Proto.ParseAdv(B(H + " 00 00 00 08 3A"), a);
            Assert.Equal(new object[] { 8u, "v3.10", 1 }, new object[] { a.StartTs, a.Fw, a.TestFlag });
            // 14 bytes, no humidity sensor, negative °C (AdvTemp): tail kept
            Proto.ParseAdv(B("55 E2 30 A1 B2 C3 D4 FF EC 37 5A 01 00 00"), a);
            // Ver takes the second byte, and Hum is -1 because there is no humidity sensor.
            Assert.Equal(new object[] { (byte)0xE2, -1.0, false, -1, 8u, "v3.10", 1 },
                new object[] { a.Ver, a.Temp, a.Fahr, a.Hum, a.StartTs, a.Fw, a.TestFlag });
        }

        [Fact]
        public void ParseParamsDelayAndUnsetLimits()
        {
            // Fields read from the reply: an interval of 5, a maximum count of 32000 and 90 days;
            // one limit of each pair is set and the other is null.
            var p = Proto.ParseParams(B(P + "03 DA 7F FF 50 65 01 2C"));
            Assert.Equal(new object[] { 5, 32000u, 90, (short?)986, null, (int?)80, null, 300 },
                new object[] { p.Interval, p.MaxCount, p.Days, p.HiF10, p.LoF10, p.HiHum, p.LoHum, p.Delay });
            // Here the opposite limits are set, and the last byte gives a delay of 44.
            p = Proto.ParseParams(B(P + "80 01 01 40 FF 64 2C"));
            Assert.Equal(new object[] { null, (short?)320, null, (int?)100, 44 }, new object[] { p.HiF10, p.LoF10, p.HiHum, p.LoHum, p.Delay });
            // Without the last two bytes, Delay defaults to 0; one byte fewer than that, or null
            // input, makes the whole parse return null.
            Assert.Equal(0, Proto.ParseParams(B(P + "03 DA 7F FF 50 65")).Delay);
            Assert.Null(Proto.ParseParams(null));
            Assert.Null(Proto.ParseParams(B(P + "03 DA 7F FF 50")));
        }

        [Fact]
        public void ConversionsMacAndModel()
        {
            // F10 values are tenths of a degree Fahrenheit: 986 is 98.6 °F, which is 37.0 °C.
            Assert.Equal(37.0, Proto.F10ToC(986));
            Assert.Equal(986, Proto.CToF10(37));
            // -18 °C is -0.4 °F, so F10 is -4, and converting back gives exactly -18.0.
            Assert.Equal(-18.0, Proto.F10ToC(Proto.CToF10(-18)));
            Assert.Equal("00:00:00:00:00:01", Proto.MacOf(1));
            // A model code with no known name is shown as hex.
            Assert.Equal("0x55", Proto.ModelName(0x55));
            Assert.Equal("T630 (BLogs1)", Proto.ModelName(0x30));
        }

        [Fact]
        public void SaveThenLoadOwnKeepsEverything()
        {
            // The '=' in Name checks that a header value containing '=' survives a save and load;
            // the own format writes "# key=value" header lines, as warm.csv in FileTests shows.
            var s = new Session { Mac = "AA:BB:CC:DD:EE:01", Name = "Cold=room", Model = "T630 (BLogs1)", Start = 1765000000, Interval = 5, Unit = "°F",
                Limits = new DevParams { LoF10 = Proto.CToF10(2), HiF10 = Proto.CToF10(8), HiHum = 70 } };
            s.Recs.Add(new Rec { Index = 0, Time = new DateTime(2024, 3, 25, 10, 0, 0), Temp = -18.5, Hum = 55 });
            s.Recs.Add(new Rec { Index = 1, Time = new DateTime(2024, 3, 25, 10, 5, 0), Temp = 4.0, Hum = -1 });
            var p = Tmp("own.csv");
            Store.Save(p, s);
            var r = Store.LoadOwn(p);
            // Limits round-trip one by one, and the LoHum that was never set comes back null.
            Assert.Equal(new object[] { s.Mac, s.Name, s.Model, s.Start, s.Interval, s.Unit, s.Limits.LoF10, s.Limits.HiF10, null, (int?)70 },
                new object[] { r.Mac, r.Name, r.Model, r.Start, r.Interval, r.Unit, r.Limits.LoF10, r.Limits.HiF10, r.Limits.LoHum, r.Limits.HiHum });
            // Negative temperatures and the -1 missing humidity survive the round trip unchanged.
            Assert.Equal(s.Recs.Select(x => (x.Index, x.Time, x.Temp, x.Hum)), r.Recs.Select(x => (x.Index, x.Time, x.Temp, x.Hum)));
            // A CSV without the program's own header, or a missing file, gives null instead of
            // throwing.
            Assert.Null(Store.LoadOwn(Tmp("other.csv", "Time,Temp", "2024-03-25 10:00,4.5")));
            Assert.Null(Store.LoadOwn(Tmp("missing.csv")));
        }

        /// <summary>
        /// d fills the reading rows and start fills the Start Time row, so the two can use
        /// different date orders; the alarm rows carry a count and, for the high alarm, a time.
        /// </summary>
        static string Report(string d, string start) => Tmp("RPT.csv", "DATA REPORT", "Device Model,MHT-60B", "S/N,A1B2C3D4E5F6",
            "Start Time," + start + " 10:00", "Log Interval,5 min", "Low Temperature Limit,2", "High Temperature Limit,8", "High Humidity Limit,70",
            "High Temp Alarm,3,11:00", "Low Temp Alarm,0", "Date,Time,Temperature(°C),Humidity(%RH)", d + ",10:00,4.5,55", d + ",10:05,9.5,");

        [Theory]
        [InlineData("25/03/24", 25, 3)]   // DMY: first part above 12
        [InlineData("03/25/24", 25, 3)]   // MDY: second part above 12
        [InlineData("2024/03/25", 25, 3)] // YMD: four-digit first part
        [InlineData("05/03/24", 5, 3)]    // undecided: DMY
        public void UsbReportRowsAndAlarms(string d, int day, int month)
        {
            // These tests run outside OnUi, so the language is set here; the expected Extra labels
            // and messages are English.
            L.Cur = Lang.En;
            var s = Store.Import(Report(d, d));
            var t0 = new DateTime(2024, month, day, 10, 0, 0);
            // The second row is five minutes later, and its empty humidity becomes -1.
            Assert.Equal(new[] { (t0, 4.5, 55), (t0.AddMinutes(5), 9.5, -1) }, s.Recs.Select(r => (r.Time, r.Temp, r.Hum)));
            // The alarm count and its time are joined by two spaces, with the time in parentheses.
            Assert.Contains(new KeyValuePair<string, string>("High temp alarms", "3  (11:00)"), s.Extra);
            Assert.Contains(new KeyValuePair<string, string>("Low temp alarms", "0"), s.Extra);
        }

        // Fails: Store.Field returns the rest of the key's own comma cell, so "S/N,A1B2…",
        // "Start Time,…", "Log Interval,…" and the limit rows all read as "".
        [Fact]
        public void UsbReportHeaderFields()
        {
            L.Cur = Lang.En;
            var s = Store.Import(Report("05/03/24", "03/13/24")); // rows undecided, start time says MDY
            var t0 = new DateTime(2024, 5, 3, 10, 0, 0);
            Assert.Equal(new object[] { "A1:B2:C3:D4:E5:F6", (uint)new DateTimeOffset(new DateTime(2024, 3, 13, 10, 0, 0)).ToUnixTimeSeconds(), 5, t0 }, new object[] { s.Mac, s.Start, s.Interval, s.Recs[0].Time });
            Assert.Equal(new object[] { Proto.CToF10(2), Proto.CToF10(8), (int?)70, null },
                new object[] { s.Limits?.LoF10, s.Limits?.HiF10, s.Limits?.HiHum, s.Limits?.LoHum });
        }

        [Fact]
        public void GenericImportSeparatorsHeadersAndErrors()
        {
            L.Cur = Lang.En;
            // No header row, ';' separators, a blank line that is skipped, and an empty trailing
            // humidity that becomes -1.
            var s = Store.Import(Tmp("a.txt", "2024-03-25 10:00;4.5;55", "", "2024-03-25 10:05;-1.5;"));
            Assert.Equal(new[] { (new DateTime(2024, 3, 25, 10, 0, 0), 4.5, 55), (new DateTime(2024, 3, 25, 10, 5, 0), -1.5, -1) },
                s.Recs.Select(r => (r.Time, r.Temp, r.Hum)));
            // Tab separators; the title line before the header and the trailing "end" line yield
            // no records, and the °C and % suffixes are stripped from the values.
            s = Store.Import(Tmp("b.txt", "Logger export", "Date\tTime\tTemp °C\tRH", "2024-03-25\t10:00\t4.5°C\t55%", "end"));
            Assert.Equal(new[] { (new DateTime(2024, 3, 25, 10, 0, 0), 4.5, 55) }, s.Recs.Select(r => (r.Time, r.Temp, r.Hum)));
            // A header followed only by blank or whitespace lines counts as empty.
            Assert.Equal("File is empty", Assert.ThrowsAny<Exception>(() => Store.Import(Tmp("c.txt", "Time,Temp", "", "  "))).Message);
            // Rows with no numeric column give the temperature-column error.
            Assert.Equal("No temperature column found", Assert.ThrowsAny<Exception>(() => Store.Import(Tmp("d.txt", "Time,Temp", "x,y", "p,q"))).Message);
        }

        [Fact]
        public void MktWeighsWarmReadings()
        {
            List<Rec> R(params double[] t) => t.Select(x => new Rec { Temp = x }).ToList();
            // Identical readings give an MKT equal to that reading, to 9 decimals.
            Assert.Equal(25.0, Store.Mkt(R(25, 25, 25)), 9);
            // 20, 20, 20 and 40 have a mean of 25; MKT is pulled above that mean by the warm
            // reading but stays no higher than the maximum of 40.
            Assert.InRange(Store.Mkt(R(20, 20, 20, 40)), 25.5, 40);
        }

        [Fact]
        public void LinkHistoryThroughTheStandIn() => OnUi(() =>
        {
            Sim(Fridge);
            var l = new Link();
            Call(l, "Open", 0xA1B2C3D4E5F6UL);
            var seen = new ConcurrentQueue<int>();
            // The callback is recorded as c * 10 + t, so [4, 44] means one call at 0 of 4 and one
            // at 4 of 4.
            var h = Done(l.History(0, (c, t) => seen.Enqueue(c * 10 + t)));
            // The header carries the start 1765000000 and a total of 4; the transfer ends with
            // ErrCode 1.
            Assert.Equal(new object[] { true, 1765000000u, 4u, true, (byte)1 }, new object[] { h.GotHeader, h.Start, h.Total, h.Ended, h.ErrCode });
            Assert.Equal(new[] { 4.1, 4.3, 4.6, 9.5 }, h.Temps);
            Assert.Equal(new[] { 55, 56, 57, 60 }, h.Hums);
            Assert.Equal(new[] { 4, 44 }, seen);
            // Asking from index 4, past every record, gives no header and no temperatures, yet
            // still ends.
            h = Done(l.History(4, null));
            Assert.Equal(new object[] { false, true, (byte)1, 0 }, new object[] { h.GotHeader, h.Ended, h.ErrCode, h.Temps.Count });
            Call(l, "Close");
        });

        [Fact]
        public void NotificationsAreSplitIntoFrames()
        {
            // The link is never opened; OnValue is fed notifications directly.
            var l = new Link();
            var live = new List<byte[]>();
            l.Realtime += live.Add;
            void Notify(string hex)
            {
                var w = new DataWriter(); w.WriteBytes(B(hex));
                // GattValueChangedEventArgs has no public constructor, so it is built by
                // reflection from the written buffer, and OnValue is called with a null sender.
                var a = (GattValueChangedEventArgs)typeof(GattValueChangedEventArgs).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { w.DetachBuffer() });
                Call(l, "OnValue", null, a);
            }
            // junk, 2 frames, live frame, 10 bytes claimed with 2 left
            Notify("00 55 12 55 E1 86 01 01 55 E1 84 02 AA BB 55 E1 AF 02 00 F5 55 E1 82 0A 41 42");
            Notify("55 E1 87 01 05 55 E1");
            // The inbox holds (command, payload) pairs in arrival order.
            var inbox = F<BlockingCollection<Tuple<byte, byte[]>>>(l, "inbox").ToArray();
            Assert.Equal(new[] { "86:01", "84:AA BB", "82:41 42", "87:05" }, inbox.Select(t => t.Item1.ToString("X2") + ":" + Proto.Hex(t.Item2)));
            // Only the AF frame goes to Realtime; it does not appear in the inbox.
            Assert.Equal("00 F5", Proto.Hex(live.Single()));
        }

        const string Mac = "A1:B2:C3:D4:E5:F6";
        static void Stored(uint start, params double[] temps)
        {
            var s = new Session { Mac = Mac, Start = start, Interval = 5 };
            // Records are 300 s apart, matching the 5-minute interval.
            for (int i = 0; i < temps.Length; i++) s.Recs.Add(new Rec { Index = i, Time = Proto.FromUnix(start + i * 300L), Temp = temps[i], Hum = 10 });
            Store.Save(Store.DevFile(Mac), s);
        }
        static MainForm Connect()
        {
            var f = Listed(Fridge);
            Set(f, "lastAutoDl", DateTime.Now);
            DeviceTests.Connect(f, Mac);
            return f;
        }
        /// <summary>
        /// Archives sit next to the device file, named with the MAC's hex digits followed by '_'.
        /// </summary>
        static string[] Archives() => Directory.GetFiles(Store.DevDir, "A1B2C3D4E5F6_*.csv");

        [Fact]
        public void DownloadAppendsAfterStoredRecords() => OnUi(() =>
        {
            // The stored start matches the start the simulated logger reports, so this is the same
            // session.
            Stored(1765000000, 1.0, 2.0);
            var f = Connect();
            var s = Store.LoadOwn(Store.DevFile(Mac));
            // The logger's last two of four readings are appended as indexes 2 and 3 after the two
            // stored ones.
            Assert.Equal(new[] { (0, 1.0), (1, 2.0), (2, 4.6), (3, 9.5) }, s.Recs.Select(r => (r.Index, r.Temp)));
            // Index 3 is start + 3 × 300 s, that is start + 900.
            Assert.Equal(Proto.FromUnix(1765000000 + 900), s.Recs[3].Time);
            // The request's last byte is 02 here, the count already held, against 00 when fetching
            // from the start.
            Assert.Contains("⇒ 55 E1 06 04 00 00 00 02", Log(f));
            Assert.Empty(Archives());
            // A second download finds nothing new and leaves the count at 4.
            Click(f, "Download new data");
            Assert.Contains("history: no new data", Log(f));
            Assert.Equal(4, Store.LoadOwn(Store.DevFile(Mac)).Recs.Count);
        });

        [Fact]
        public void DownloadArchivesAnotherSession() => OnUi(() =>
        {
            // the advertised start differs: archived before asking, fetched from 0
            Stored(1700000000, 1.0, 2.0);
            var f = Connect();
            Assert.Contains("⇒ 55 E1 06 04 00 00 00 00", Log(f));
            // The advertised start already showed the mismatch, so the old file was archived
            // before any request and no change message was logged.
            Assert.DoesNotContain("session changed", Log(f));
            Assert.Equal(new[] { 4.1, 4.3, 4.6, 9.5 }, Store.LoadOwn(Store.DevFile(Mac)).Recs.Select(r => r.Temp));
            // no advertised start: the history header's start decides
            Btn(F<System.Windows.Forms.Panel>(f, "tScan"), "Stop scan").PerformClick();
            Pump(300);
            F<AdvInfo>(f, "cur").StartTs = 0;
            Stored(1600000000, 3.0, 4.0);
            Click(f, "Download new data");
            // With no advertised start, the history header's start is compared with the stored
            // one, and the log shows old → new.
            Assert.Contains("session changed (1600000000 → 1765000000), re-downloading from 0", Log(f));
            Assert.Equal(new[] { 4.1, 4.3, 4.6, 9.5 }, Store.LoadOwn(Store.DevFile(Mac)).Recs.Select(r => r.Temp));
            // Both replaced sessions are archived; ordered by start, they are the 1600000000 file
            // and then the 1700000000 file.
            Assert.Equal(new[] { (1600000000u, 3.0), (1700000000u, 1.0) },
                Archives().Select(Store.LoadOwn).Select(a => (a.Start, a.Recs[0].Temp)).OrderBy(x => x.Item1));
        });

        [Fact]
        public void TranslationLookup()
        {
            Assert.Equal("متصل بـ ", I18n.Get(I18n.Ar, "Connected to "));
            Assert.Equal("منسلک: ", I18n.Get(I18n.Ur, "Connected to "));
            // Leading and trailing whitespace is kept around the translated core.
            Assert.Equal("\n" + I18n.Ar["Scan stopped"] + " ", I18n.Get(I18n.Ar, "\nScan stopped "));
            Assert.Equal("  " + I18n.Ur["Recording"] + "\n", I18n.Get(I18n.Ur, "  Recording\n"));
            // Unknown text and whitespace-only text come back unchanged, and a trailing "\r\n" is
            // not trimmed, so that text is not translated either.
            foreach (var en in new[] { "Unlisted words", " \n ", "Scan stopped\r\n" }) Assert.Equal(en, I18n.Get(I18n.Ar, en));
        }
    }
}
