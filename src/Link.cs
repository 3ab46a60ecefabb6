/*
 * Manages one Bluetooth LE link to the logger. Open finds the write and notify characteristics and
 * subscribes to the notify one; OnValue splits each notification into frames, sending live frames
 * to Realtime and queuing the rest in a shared inbox. Cmd, KeepAlive and History each hold the
 * one-slot gate while they clear the inbox, write a frame and read replies from it, so only one
 * exchange reads the queue at a time. Close tears everything down and sets a flag so the
 * disconnect it causes does not raise Lost; Open clears it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace MiviVo {
    class Link {
        BluetoothLEDevice dev;
        GattSession session;
        GattCharacteristic wr, nt;
        readonly List<GattDeviceService> svcs = new List<GattDeviceService>();
        /// <summary>
        /// Holds each parsed frame as its id and body until a waiting exchange takes it; it is
        /// shared by every command path.
        /// </summary>
        readonly BlockingCollection<Tuple<byte, byte[]>> inbox = new BlockingCollection<Tuple<byte, byte[]>>();
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        public ulong Addr; public string Pwd;
        public byte Ver = 0xE1;
        public DateTime LastUse = DateTime.Now;

        public event Action<string> Log; void Lg(string s) { var a = Log; if (a != null) a(s); }
        public event Action<byte[]> Realtime;
        public event Action Lost;

        public bool Connected { get { return dev != null && dev.ConnectionStatus == BluetoothConnectionStatus.Connected; } }

        public async Task Open(ulong addr) {
            Addr = addr; closing = false;
            dev = await BluetoothLEDevice.FromBluetoothAddressAsync(addr);
            if (dev == null) throw new Exception(L.T("دستگاه در دسترس نیست", "Device not reachable"));
            dev.ConnectionStatusChanged += OnConn;
            try {
                session = await GattSession.FromDeviceIdAsync(dev.BluetoothDeviceId);
                // A failure here is only logged, so the connection still proceeds without it.
                session.MaintainConnection = true;
            } catch (Exception ex) { Lg("GattSession: " + ex.Message); }
            // retry service enumeration until both characteristics are found
            for (int attempt = 0; attempt < 4 && (wr == null || nt == null); attempt++) {
                // Uncached forces fresh reads from the device instead of the system cache.
                var r = await dev.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (r.Status != GattCommunicationStatus.Success) {
                    Lg("GATT services: " + r.Status + " (try " + (attempt + 1) + ")");
                    await Task.Delay(800);
                    continue;
                }
                foreach (var s in r.Services) {
                    // Every service is kept so Close can dispose it, even if none of its
                    // characteristics are used.
                    svcs.Add(s);
                    var cs = await s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    if (cs.Status == GattCommunicationStatus.Success)
                        foreach (var c in cs.Characteristics) {
                            Lg("  svc " + s.Uuid + " / char " + c.Uuid + " [" + c.CharacteristicProperties + "]");
                            if (c.Uuid == Proto.WriteUuid) wr = c;
                            else if (c.Uuid == Proto.NotifyUuid) nt = c;
                        }
                }
            }

            if (wr == null || nt == null) throw new Exception(L.T("کانال\u200Cهای 1001/1002 روی دستگاه پیدا نشد", "Characteristics 1001/1002 not found"));
            nt.ValueChanged += OnValue;
            // Notify is chosen when the characteristic supports it; otherwise Indicate is
            // requested.
            var cfg = (nt.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0
                ? GattClientCharacteristicConfigurationDescriptorValue.Notify
                : GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            var st = await nt.WriteClientCharacteristicConfigurationDescriptorAsync(cfg);
            if (st != GattCommunicationStatus.Success) throw new Exception("Notify subscribe: " + st);
            Lg(L.T("اتصالِ GATT برقرار شد", "GATT connected"));
        }

        void OnConn(BluetoothLEDevice d, object o) {
            Lg("Connection: " + d.ConnectionStatus);
            // Lost fires only for drops that Close did not start.
            if (d.ConnectionStatus == BluetoothConnectionStatus.Disconnected && !closing) { var a = Lost; if (a != null) a(); }
        }

        bool closing;

        void OnValue(GattCharacteristic s, GattValueChangedEventArgs a) {
            var data = new byte[a.CharacteristicValue.Length];
            DataReader.FromBuffer(a.CharacteristicValue).ReadBytes(data);
            Lg("⇐ " + Proto.Hex(data));
            // a notification may carry several frames back to back
            int i = 0;
            while (i + 4 <= data.Length) {
                // A frame needs the 0x55 byte and a second byte whose high nibble is 0xE;
                // otherwise the scan moves one byte forward and tries again.
                if (data[i] != 0x55 || (data[i + 1] & 0xF0) != 0xE0) { i++; continue; }
                byte fid = data[i + 2];
                // The declared length is clamped to the bytes left, so a frame claiming 10 bytes
                // with only 6 remaining yields a 6-byte body.
                int len = Math.Min(data[i + 3], data.Length - i - 4);
                var body = new byte[len]; Array.Copy(data, i + 4, body, 0, len);
                // Frames with id 0xAF never enter the inbox; the handler runs on the notification
                // thread.
                if (fid == 0xAF) { var rt = Realtime; if (rt != null) rt(body); }
                else inbox.Add(Tuple.Create(fid, body));
                i += 4 + len;
            }
        }

        async Task Write(byte fid, byte[] data) {
            var f = Proto.Build(Ver, fid, data);
            Lg("⇒ " + Proto.Hex(f));
            var w = new DataWriter(); w.WriteBytes(f);
            // The write option follows the characteristic's properties, preferring write without
            // response.
            var st = await wr.WriteValueAsync(w.DetachBuffer(), ((wr.CharacteristicProperties & GattCharacteristicProperties.WriteWithoutResponse) != 0) ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse);
            if (st != GattCommunicationStatus.Success) throw new Exception("Write: " + st);
        }

        /// <summary>
        /// Discards replies left over from earlier exchanges so they cannot be taken as the answer
        /// to the next command.
        /// </summary>
        void Drain() { Tuple<byte, byte[]> x; while (inbox.TryTake(out x)) { } }

        Task<byte[]> Wait(byte want, int timeoutMs) {
            return Task.Run(delegate {
                var dl = DateTime.Now.AddMilliseconds(timeoutMs);
                while (true) {
                    // The remaining time is recomputed on each pass, so skipped frames do not
                    // extend the deadline; a timeout returns null rather than throwing.
                    int left = (int)(dl - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) return null;
                    Tuple<byte, byte[]> t;
                    // Frames with any other id are taken and dropped.
                    if (inbox.TryTake(out t, left) && t.Item1 == want) return t.Item2;
                }
            });
        }

        async Task<byte[]> CmdCore(byte fid, byte[] data, int timeoutMs) {
            Drain();
            await Write(fid, data);
            // The expected reply id is the command id with the top bit set, so 0x07 waits for
            // 0x87.
            return await Wait((byte)(fid | 0x80), timeoutMs);
        }

        public async Task<byte[]> Cmd(byte fid, byte[] data, int timeoutMs = 5000) {
            await gate.WaitAsync();
            // A timed-out reply reaches the caller as null.
            try { LastUse = DateTime.Now; return await CmdCore(fid, data, timeoutMs); }
            finally { gate.Release(); }
        }

        public async Task KeepAlive(byte[] payload) {
            if (!gate.Wait(0)) return; // اگر حافظه مشغول است، نگهداری اتصال همان دستور را دارد
            try { await CmdCore(0x07, payload, 3000); } catch (Exception ex) { Lg("keep-alive: " + ex.Message); } finally { gate.Release(); }
        }

        public async Task<HistResult> History(uint from, Action<int, int> progress) {
            await gate.WaitAsync();
            try {
                LastUse = DateTime.Now;
                Drain();
                var dat = new List<byte>(); Proto.Put32(dat, from);
                await Write(0x06, dat.ToArray());
                var r = new HistResult();
                // Records are 2 bytes for version 0xE0 and 3 bytes otherwise; only 3-byte records
                // carry humidity.
                int recSize = Ver == 0xE0 ? 2 : 3;
                await Task.Run(delegate {
                    int idle = 8000;
                    Tuple<byte, byte[]> t;
                    // The loop ends when no frame arrives within the idle time, or when a one-byte
                    // body ends the transfer.
                    while (inbox.TryTake(out t, idle)) {
                        if (t.Item1 != 0x86) continue;
                        var v = t.Item2;
                        if (v.Length == 0) continue;
                        if (v[0] == 0xA0 && v.Length >= 9) {
                            r.GotHeader = true;
                            // The header needs at least 9 bytes for start and total; the stop
                            // value is read only when 13 bytes are present.
                            r.Start = Proto.U32(v, 1); r.Total = Proto.U32(v, 5); if (v.Length >= 13) r.Stop = Proto.U32(v, 9);
                            if (progress != null) progress(0, (int)r.Total);
                        } else if (v[0] == 0xA1 && v.Length >= 2) {
                            // The count byte is capped by the bytes actually present: a count of 5
                            // in a 14-byte body with 3-byte records gives (14-2)/3 = 4 records.
                            int n = Math.Min(v[1], (v.Length - 2) / recSize);
                            for (int i = 0; i < n; i++) {
                                int o = 2 + i * recSize;
                                // The signed raw value is divided by ten, so 235 becomes 23.5;
                                // humidity is -1 for 2-byte records.
                                r.Temps.Add(Proto.S16(v, o) / 10.0);
                                r.Hums.Add(recSize == 3 ? v[o + 2] : -1);
                            }
                            if (progress != null) progress(r.Temps.Count, (int)r.Total);
                            if (r.GotHeader && r.Temps.Count >= r.Total) idle = 1500; // تمام داده آمده؛ فقط پایان کار
                        } else if (v.Length == 1) { r.ErrCode = v[0]; r.Ended = true; break; }
                    }
                });
                LastUse = DateTime.Now;
                return r;
            } finally { gate.Release(); }
        }

        public async Task Close() {
            closing = true;
            // Errors in every teardown step are swallowed so the later steps still run.
            try { if (Connected && wr != null) await Write(0x07, new byte[] { 0 }); } catch { }
            try { if (nt != null) nt.ValueChanged -= OnValue; } catch { }
            foreach (var s in svcs) { try { s.Dispose(); } catch { } } svcs.Clear();
            try { if (session != null) { session.MaintainConnection = false; session.Dispose(); } } catch { }
            try { if (dev != null) { dev.ConnectionStatusChanged -= OnConn; dev.Dispose(); } } catch { }
            // Clearing these makes Connected false and lets Open run again on the same object.
            dev = null; wr = null; nt = null; session = null;
        }
    }
}
