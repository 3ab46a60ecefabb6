/*
 * Plain stand-in for Windows' Bluetooth LE API, compiled only off Windows; simulates loggers from
 * the BLE_SIM file. Only the members the program calls exist, under the real names; Task<T> stands
 * for IAsyncOperation<T>. BLE_SIM names a text file, one logger a line (# lines skipped):
 *   MAC model name password flags start interval temp hum batt records
 *   A1B2C3D4E5F6 93 Fridge-1 - 01 1765000000 5 4.5 55 90 4.1/55,4.3/56,4.6/57
 * Without the file there is no radio. Loggers advertise once a second to a running watcher and
 * answer written frames with notifications from their own state, which lasts for the process
 * (another BLE_SIM path loads afresh). A recording logger adds its current reading each interval.
 * The file is read again when it changes: a logger whose line is gone is out of range (its open
 * devices drop), one whose line comes back returns with its state, a new line adds a logger.
 * Events fire on pool threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams {
    public interface IBuffer { uint Length { get; } }
    class Buf : IBuffer {
        internal readonly byte[] B;
        internal Buf(byte[] b) { B = b; }
        public uint Length { get { return (uint)B.Length; } }
    }
    public sealed class DataReader {
        readonly byte[] b; int pos;
        DataReader(byte[] b) { this.b = b; }
        /// <summary>
        /// Only buffers made by this stub's DataWriter can be read here, because any other IBuffer
        /// fails the cast; Windows reads any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((Buf)buffer).B); }
        public void ReadBytes(byte[] value) { Array.Copy(b, pos, value, 0, value.Length); pos += value.Length; }
    }
    public sealed class DataWriter {
        readonly List<byte> b = new List<byte>();
        public void WriteBytes(byte[] value) { b.AddRange(value); }
        public IBuffer DetachBuffer() { var r = new Buf(b.ToArray()); b.Clear(); return r; }
    }
}

namespace Windows.Devices.Bluetooth {
    public enum BluetoothConnectionStatus { Disconnected, Connected }
    public enum BluetoothCacheMode { Cached, Uncached }
    public enum BluetoothError { Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported }

    public sealed class BluetoothDeviceId { internal BluetoothDeviceId() { } }

    public sealed class BluetoothLEDevice : IDisposable {
        internal readonly SimLogger Sim;
        internal volatile bool Closed;
        internal byte Ver = 0xE1;
        internal Timer Live;
        readonly GattDeviceService svc;
        BluetoothLEDevice(SimLogger s) { Sim = s; BluetoothDeviceId = new BluetoothDeviceId(); svc = new GattDeviceService(this); }

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) {
            return Task.Run(() => {
                var s = SimLogger.Find(bluetoothAddress); if (s == null) return null;
                var d = new BluetoothLEDevice(s); lock (s) s.Devs.Add(d); return d;
            });
        }
        public BluetoothDeviceId BluetoothDeviceId { get; }
        /// <summary>
        /// Reported Connected from creation until Dispose or a drop, whereas Windows reports
        /// Connected only while a link to the device is actually up.
        /// </summary>
        public BluetoothConnectionStatus ConnectionStatus { get { return Closed ? BluetoothConnectionStatus.Disconnected : BluetoothConnectionStatus.Connected; } }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;
        // the logger went out of range: closed for good, and the change is raised
        internal void Drop() {
            Dispose();
            var h = ConnectionStatusChanged; if (h != null) Task.Run(() => h(this, null));
        }
        /// <summary>
        /// The cache mode is ignored and the answer is always Success with the single service;
        /// Windows can also return Unreachable or other statuses.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) {
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, new[] { svc }));
        }
        public void Dispose() { Closed = true; lock (this) { if (Live != null) Live.Dispose(); Live = null; } lock (Sim) Sim.Devs.Remove(this); }
    }

    // One simulated logger, and the registry of them.
    sealed class SimLogger {
        static readonly object reg = new object();
        static string path, stamp; static List<SimLogger> all; static Timer poll;
        internal ulong Addr; internal string Name, Pwd;
        internal bool Gone; internal readonly List<BluetoothLEDevice> Devs = new List<BluetoothLEDevice>();
        DateTime since = DateTime.UtcNow; // when the recording's last interval ended
        byte model, flags, hh, lh, unit; uint start, stop; int fileIv, iv, days, delay, hum, batt; short hi, lo; double temp;
        readonly List<double> ts = new List<double>(); readonly List<int> hs = new List<int>();

        internal static List<SimLogger> All() {
            string p = Environment.GetEnvironmentVariable("BLE_SIM");
            lock (reg) {
                if (p != path || all == null) { path = p; all = null; if (!string.IsNullOrEmpty(p) && File.Exists(p)) { stamp = Stamp(p); all = Load(p); } }
                else if (File.Exists(p) && Stamp(p) != stamp) {
                    stamp = Stamp(p);
                    try { all = Merge(all, Load(p)); } catch (FormatException) { } // half-written: read on the next change
                }
                // the file is watched even while no watcher runs
                if (all != null && poll == null) poll = new Timer(_ => All(), null, 1000, 1000);
                return all;
            }
        }
        internal static SimLogger Find(ulong a) { var l = All(); return l == null ? null : l.Find(s => s.Addr == a && !s.Gone); }
        static string Stamp(string p) { var i = new FileInfo(p); return i.LastWriteTimeUtc.Ticks + "/" + i.Length; }

        // loggers already loaded keep their state; those not in the file go out of range
        static List<SimLogger> Merge(List<SimLogger> old, List<SimLogger> read) {
            var l = new List<SimLogger>(old); // a new list, so a watcher going through the old one is not disturbed
            foreach (var s in read) if (!l.Exists(o => o.Addr == s.Addr)) l.Add(s);
            foreach (var s in l) {
                List<BluetoothLEDevice> lost;
                lock (s) { s.Gone = !read.Exists(o => o.Addr == s.Addr); lost = s.Gone ? new List<BluetoothLEDevice>(s.Devs) : null; }
                if (lost != null) foreach (var d in lost) d.Drop();
            }
            return l;
        }

        static List<SimLogger> Load(string p) {
            var l = new List<SimLogger>(); var ic = CultureInfo.InvariantCulture; var hx = NumberStyles.HexNumber;
            foreach (var line in File.ReadAllLines(p)) {
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                try {
                    var s = new SimLogger { Addr = ulong.Parse(f[0], hx), model = byte.Parse(f[1], hx), Name = f[2], Pwd = f[3] == "-" ? null : f[3],
                        flags = (byte)(byte.Parse(f[4], hx) & 0xF7), start = uint.Parse(f[5]), fileIv = int.Parse(f[6]), temp = double.Parse(f[7], ic),
                        hum = int.Parse(f[8]), batt = int.Parse(f[9]) };
                    if (f[10] != "-")
                        foreach (var r in f[10].Split(',')) { var v = r.Split('/'); s.ts.Add(double.Parse(v[0], ic)); s.hs.Add(v.Length > 1 ? int.Parse(v[1]) : -1); }
                    s.Defaults(); l.Add(s);
                } catch (Exception e) { throw new FormatException("BLE_SIM: bad line: " + line, e); }
            }
            return l;
        }

        void Defaults() { iv = fileIv; days = 90; hi = 32767; lo = -32767; hh = lh = 0xFF; delay = 0; unit = 0; }
        byte Flags { get { return (byte)((flags & 0xF7) | (Pwd != null ? 8 : 0)); } }
        static bool Set(short lim) { return lim != 32767 && lim != -32767; }
        static byte HumByte(int h) { return h < 0 ? (byte)0xFF : (byte)h; }
        static void Put16(List<byte> l, int v) { l.Add((byte)(v >> 8)); l.Add((byte)v); }
        static void Put32(List<byte> l, uint v) { l.Add((byte)(v >> 24)); l.Add((byte)(v >> 16)); l.Add((byte)(v >> 8)); l.Add((byte)v); }
        static int U16(byte[] b, int o) { return (b[o] << 8) | b[o + 1]; }
        static uint U32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        static int F10(double c) { return (int)Math.Round((c * 9 / 5 + 32) * 10); }

        // while recording, the current reading is added for each interval that has passed
        void Record() {
            if ((flags & 7) != 1 || iv <= 0) return;
            for (var now = DateTime.UtcNow; since.AddMinutes(iv) <= now; since = since.AddMinutes(iv)) { ts.Add(temp); hs.Add(hum); }
        }

        // records beyond the configured limits
        int Alarms() {
            int n = 0;
            for (int i = 0; i < ts.Count; i++)
                if (Set(hi) && F10(ts[i]) > hi || Set(lo) && F10(ts[i]) < lo || hs[i] >= 0 && (hh <= 100 && hs[i] > hh || lh <= 100 && hs[i] < lh)) n++;
            return n;
        }

        // temperature as the advertisement encodes it (tenths << 1 | °F bit), humidity, battery
        internal byte[] LiveBody() {
            lock (this) {
                int f = unit == 1 ? 1 : 0, t = ((f == 1 ? F10(temp) : (int)Math.Round(temp * 10)) << 1) | f;
                return new[] { (byte)(t >> 8), (byte)t, HumByte(hum), (byte)batt };
            }
        }

        internal byte[] Adv() {
            lock (this) {
                Record();
                var b = new List<byte> { 0x55, 0xE1, model, (byte)(Addr >> 24), (byte)(Addr >> 16), (byte)(Addr >> 8), (byte)Addr };
                b.AddRange(LiveBody()); b.Add(Flags); Put16(b, Alarms()); Put32(b, start); b.Add(0x12); b.Add(0);
                return b.ToArray();
            }
        }

        internal static byte[] Frame(byte ver, byte fid, byte[] body) { var f = new List<byte> { 0x55, ver, fid, (byte)body.Length }; f.AddRange(body); return f.ToArray(); }

        // the reply bodies for one command, in order
        internal List<byte[]> Handle(byte fid, byte[] d) {
            var r = new List<byte[]>(); int ack = 1;
            lock (this) {
                Record();
                int st = flags & 7;
                switch (fid) {
                    case 0x07: if (d.Length > 0 && d[0] != 0 && Pwd != null && (d.Length < 5 || Encoding.ASCII.GetString(d, 1, 4) != Pwd)) ack = 2; break;
                    case 0x01: break;
                    case 0x02: r.Add(Encoding.ASCII.GetBytes(Name)); return r;
                    case 0x03: if (d.Length == 0) ack = 0; else Name = Encoding.ASCII.GetString(d).TrimEnd('\0'); break;
                    case 0x04: {
                        var p = new List<byte>(); Put16(p, iv); Put32(p, 32000); Put16(p, days); Put16(p, hi); Put16(p, lo); p.Add(hh); p.Add(lh); Put16(p, delay);
                        r.Add(p.ToArray()); return r; }
                    case 0x05:
                        if (d.Length < 14) ack = 0;
                        else if (U16(d, 0) == 0) ack = 8;
                        else { iv = U16(d, 0); delay = U16(d, 2); days = U16(d, 4); hi = (short)U16(d, 6); lo = (short)U16(d, 8); hh = d[10]; lh = d[11]; unit = d[13]; } // d[12]: advertising interval
                        break;
                    case 0x00: {
                        uint t = d.Length >= 5 ? U32(d, 1) : (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        bool on = st == 1 || st == 2;
                        if (d.Length == 0) ack = 0;
                        else if (d[0] == 1) {
                            if (on) ack = 4;
                            else { ts.Clear(); hs.Clear(); start = t; stop = 0; flags = (byte)(delay > 0 ? 2 : 1); since = DateTime.UtcNow; }
                        } else if (!on) ack = 4;
                        else { stop = t; flags = (byte)((flags & 0xF8) | (model == 0x22 || model == 0x23 || model == 0x92 ? 3 : 4)); }
                        break; }
                    case 0x08: ts.Clear(); hs.Clear(); Pwd = null; flags = 0; start = stop = 0; Defaults(); break;
                    case 0x09: // four ASCII digits set the password, four 0xFF remove it
                        if (d.Length != 4) ack = 0;
                        else if (Array.TrueForAll(d, x => x == 0xFF)) Pwd = null;
                        else if (Array.TrueForAll(d, x => x >= '0' && x <= '9')) Pwd = Encoding.ASCII.GetString(d);
                        else ack = 0;
                        break;
                    case 0x06: {
                        uint n = d.Length >= 4 ? U32(d, 0) : 0;
                        if (n < ts.Count) {
                            var h = new List<byte> { 0xA0 }; Put32(h, start); Put32(h, (uint)ts.Count - n); Put32(h, stop); r.Add(h.ToArray());
                            for (int i = (int)n; i < ts.Count; i += 80) {
                                int c = Math.Min(80, ts.Count - i); var b = new List<byte> { 0xA1, (byte)c };
                                for (int k = i; k < i + c; k++) { Put16(b, (int)Math.Round(ts[k] * 10)); b.Add(HumByte(hs[k])); }
                                r.Add(b.ToArray());
                            }
                        }
                        break; }
                    default: ack = 0xFF; break;
                }
            }
            r.Add(new[] { (byte)ack });
            return r;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile {
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }
    [Flags] public enum GattCharacteristicProperties { None = 0, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }
    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public sealed class GattSession : IDisposable {
        /// <summary>
        /// Always gives a new session: MaintainConnection is only stored and Dispose does nothing,
        /// where Windows would keep or release the connection.
        /// </summary>
        public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) { return Task.FromResult(new GattSession()); }
        public bool MaintainConnection { get; set; }
        public void Dispose() { }
    }

    public sealed class GattDeviceServicesResult {
        internal GattDeviceServicesResult(GattCommunicationStatus s, IReadOnlyList<GattDeviceService> l) { Status = s; Services = l; }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult {
        internal GattCharacteristicsResult(GattCommunicationStatus s, IReadOnlyList<GattCharacteristic> l) { Status = s; Characteristics = l; }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService : IDisposable {
        readonly GattCharacteristic[] chars;
        internal GattDeviceService(BluetoothLEDevice d) {
            var nt = new GattCharacteristic(d, Uuid16(0x1002), GattCharacteristicProperties.Notify, null);
            chars = new[] { new GattCharacteristic(d, Uuid16(0x1001), GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse, nt), nt };
        }
        static Guid Uuid16(int u) { return new Guid(u.ToString("x8") + "-0000-1000-8000-00805f9b34fb"); }
        public Guid Uuid { get { return Uuid16(0x1000); } }
        /// <summary>
        /// The cache mode is ignored here too, and the status is always Success.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) {
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, chars));
        }
        public void Dispose() { }
    }

    public sealed class GattValueChangedEventArgs {
        internal GattValueChangedEventArgs(IBuffer v) { CharacteristicValue = v; }
        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic {
        readonly BluetoothLEDevice dev; readonly GattCharacteristic replyTo;
        internal GattCharacteristic(BluetoothLEDevice d, Guid u, GattCharacteristicProperties p, GattCharacteristic nt) { dev = d; Uuid = u; CharacteristicProperties = p; replyTo = nt; }
        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        // a write's result always comes later, as the real one does, so an await on it never
        // carries on inside the caller's own event handler
        static async Task<GattCommunicationStatus> Done(GattCommunicationStatus s) { await Task.Yield(); return s; }

        void Notify(byte fid, byte[] body) {
            if (dev.Closed) return;
            var h = ValueChanged; if (h != null) h(this, new GattValueChangedEventArgs(new Buf(SimLogger.Frame(dev.Ver, fid, body))));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value) {
            if (dev.Closed) return Done(GattCommunicationStatus.Unreachable);
            lock (dev) {
                if (dev.Live != null) dev.Live.Dispose();
                // live reading every 5 s while subscribed
                dev.Live = value == GattClientCharacteristicConfigurationDescriptorValue.None ? null
                    : new Timer(_ => Notify(0xAF, dev.Sim.LiveBody()), null, 2000, 5000);
            }
            return Done(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// The write option has no effect: with or without response, the status arrives after a
        /// yield. A frame the stub cannot parse still gets Success and no reply.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) {
            if (dev.Closed) return Done(GattCommunicationStatus.Unreachable);
            if (replyTo == null) return Done(GattCommunicationStatus.ProtocolError);
            var f = ((Buf)value).B;
            if (f.Length >= 4 && f[0] == 0x55 && f.Length >= 4 + f[3]) {
                byte fid = f[2]; dev.Ver = f[1];
                var body = new byte[f[3]]; Array.Copy(f, 4, body, 0, body.Length);
                var replies = dev.Sim.Handle(fid, body);
                // one frame per notification, in order, from a pool thread
                Task.Run(async () => { await Task.Delay(15); foreach (var b in replies) replyTo.Notify((byte)(fid | 0x80), b); });
            }
            return Done(GattCommunicationStatus.Success);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement {
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEAdvertisementDataSection {
        public BluetoothLEAdvertisementDataSection(byte dataType, IBuffer data) { DataType = dataType; Data = data; }
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement {
        public string LocalName { get; set; }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong a, short rssi, BluetoothLEAdvertisement adv) { BluetoothAddress = a; RawSignalStrengthInDBm = rssi; Advertisement = adv; }
        public ulong BluetoothAddress { get; }
        public short RawSignalStrengthInDBm { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError e) { Error = e; }
        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher {
        Timer timer; readonly Random rnd = new Random();
        /// <summary>
        /// Stored but without effect in this stub; on Windows, Active scanning also asks devices
        /// for scan-response data.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start() {
            lock (this) {
                if (timer != null) return;
                if (SimLogger.All() == null) { RaiseStopped(BluetoothError.RadioNotAvailable); return; }
                timer = new Timer(Tick); timer.Change(200, Timeout.Infinite);
            }
        }

        public void Stop() { if (Halt()) RaiseStopped(BluetoothError.Success); }

        bool Halt() { Timer t; lock (this) { t = timer; timer = null; } if (t != null) t.Dispose(); return t != null; }

        void RaiseStopped(BluetoothError e) {
            Task.Run(() => { var h = Stopped; if (h != null) h(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(e)); });
        }

        // one advertisement from every logger, then again a second later
        void Tick(object me) {
            var l = SimLogger.All();
            if (l == null) { if (Halt()) RaiseStopped(BluetoothError.RadioNotAvailable); return; }
            for (int i = 0; i < l.Count; i++) {
                lock (this) if (timer != me) return;
                if (l[i].Gone) continue;
                var a = new BluetoothLEAdvertisement { LocalName = l[i].Name };
                a.DataSections.Add(new BluetoothLEAdvertisementDataSection(0xFF, new Buf(l[i].Adv())));
                // Signal strength is made up from the logger's place in the list: -50 dBm for the
                // first and 7 less for each one after it, plus a random -2 to +2. Windows reports
                // the measured value instead.
                var h = Received; if (h != null) h(this, new BluetoothLEAdvertisementReceivedEventArgs(l[i].Addr, (short)(-50 - i * 7 + rnd.Next(-2, 3)), a));
            }
            lock (this) if (timer == me) timer.Change(1000, Timeout.Infinite);
        }
    }
}
