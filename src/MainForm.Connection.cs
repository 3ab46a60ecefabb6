/*
 * Manages the logger connection lifecycle for the main window. Connect either switches to a link
 * that is already open or calls OpenLink, which opens a new one and works out the password. It
 * then calls Activate, which makes that link current by reading the name and settings, loading the
 * saved session and sometimes downloading. Disconnect closes the current link and switches to any
 * other open link. All of these share the fields link, cur, pwd, prm, data, links and busy, and
 * they use busy to keep device operations from overlapping.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MiviVo
{
    // ---------- main window ----------
    internal partial class MainForm : Form
    {
        // runs one device operation while the window shows it is busy
        async Task RunOp(string what, Func<Task> f)
        {
            // Returns silently when another operation is running, so f is never started.
            if (busy) return;
            // An empty label falls back to the generic message.
            SetBusy(true, what.Length > 0 ? what : L.T("در حال ارسال به دستگاه…", "Talking to device…"));
            try
            {
                try { await f(); }
                catch (Exception ex)
                {
                    // The log gets the full exception and the user sees only the message, and the
                    // finally always clears busy.
                    AddLog("ERR " + ex);
                    Err(ex.Message);
                }
            }
            finally { SetBusy(false, null); }
        }

        // a device button's handler: runs f as one operation once the current device has a link
        EventHandler DevAction(string what, Func<Task> f)
        {
            return async (s, e) => await RunOp(what, async () => { if (await EnsureLink()) await f(); });
        }

        // true when the current device has an open link, opening one (and making it current) if not
        async Task<bool> EnsureLink()
        {
            if (cur == null) return false;
            if (link != null && link.Connected) return true;
            Link l = await OpenLink(cur, false, pwd);
            if (l == null) return false;
            link = l;
            pwd = l.Pwd;
            return true;
        }

        // command 7: 1 keeps the link, 0 releases it; then the password in ASCII, or four 0xFF
        static byte[] KeepPayload(bool keep, string pw)
        {
            var b = new List<byte> { (byte)(keep ? 1 : 0) };
            b.AddRange(string.IsNullOrEmpty(pw) ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF } : Encoding.ASCII.GetBytes(pw));
            return b.ToArray();
        }

        // null for exactly four digits, else the message the prompt shows
        static string ValidPwd(string s)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9]{4}$") ? null : L.T("رمز باید ۴ رقم باشد", "Password must be 4 digits");
        }

        // the current time as four big-endian Unix seconds
        static byte[] TimePayload()
        {
            var b = new List<byte>();
            Proto.Put32(b, Proto.NowUnix());
            return b.ToArray();
        }

        void SetProgress(int v) { prog.Value = Math.Max(prog.Minimum, Math.Min(prog.Maximum, v)); }

        // a realtime frame: temperature as in the advertisement, humidity, battery
        void OnRealtime(Link l, byte[] body)
        {
            AdvInfo a;
            if (body.Length < 4 || !seen.TryGetValue(l.Addr, out a)) return;
            bool f;
            a.Temp = Proto.AdvTemp(Proto.U16(body, 0), out f); a.Fahr = f;
            if (Proto.HasHumidity(a.Model)) a.Hum = body[2];
            a.Batt = body[3];
            a.HasData = true; a.Seen = DateTime.Now;
            AppendLive(a);
            UpsertScan(a);
            if (a == cur) RefreshDevInfo();
        }

        // the connection dropped without Close
        void OnLost(Link l)
        {
            Link x;
            if (links.TryGetValue(l.Addr, out x) && x == l) links.Remove(l.Addr);
            if (link == l) link = null;
            l.Close();
            string msg = L.T("اتصالِ بلوتوث با دستگاه قطع شد", "Bluetooth connection to the device was lost");
            AddLog(msg);
            SetStatus(msg);
            AdvInfo a;
            if (seen.TryGetValue(l.Addr, out a)) UpsertScan(a);
            UpdateButtons();
            RefreshDevInfo();
        }

        async Task DownloadNow()
        {
            // Downloads only when EnsureLink reports a usable link.
            if (await EnsureLink())
                await Download(false);
        }

        async Task Connect(AdvInfo a, bool auto)
        {
            if (busy) return;
            Link existing;
            // An address with an open link is only re-activated, with no password prompt and no
            // new open.
            if (links.TryGetValue(a.Addr, out existing))
            {
                SetBusy(true, L.T("در حال اتصال به ", "Connecting to ") + a.Mac + "…");
                try { await Activate(existing, a, true); }
                catch (Exception ex)
                {
                    AddLog("ERR " + ex);
                    Err(ex.Message);
                }
                SetBusy(false, null);
                RefreshDevInfo();
                return;
            }

            string pw = null;
            // Automatic connects skip password-protected devices because they must not prompt.
            if (a.HasPwd && auto) return;
            if (a.HasPwd)
            {
                pw = Ui.Prompt(this, L.T("رمزِ دستگاه", "Device password"),
                               L.T("این دستگاه رمز دارد. رمزِ ۴ رقمی را وارد کنید:", "This device is password-protected. Enter the 4-digit password:"),
                               "", ValidPwd);
                // A null from the prompt means the user cancelled.
                if (pw == null) return;
            }
            SetBusy(true, L.T("در حال اتصال به ", "Connecting to ") + a.Mac + "…");
            Link l = await OpenLink(a, auto, pw);
            // In auto mode a new link is activated only when no device is current. Otherwise it
            // stays open in links, where OpenLink already stored it.
            if (l != null && !(auto && link != null))
            {
                try { await Activate(l, a, !auto); }
                catch (Exception ex)
                {
                    AddLog("ERR " + ex);
                    if (!auto) Err(ex.Message);
                }
            }
            // Scanning restarts whatever the outcome of the attempt.
            StartScan();
            SetBusy(false, null);
            RefreshDevInfo();
        }

        // opens the link and sends keep-alive; returns null when it fails
        async Task<Link> OpenLink(AdvInfo a, bool auto, string pw)
        {
            var l = new Link();
            // Devices that are not loggers get the fixed version 0xE1.
            l.Ver = a.IsLogger ? a.Ver : (byte)0xE1;
            l.Log += AddLog;
            // Link events are passed through OnUiThread before they reach the form handlers.
            l.Realtime += d => OnUiThread(() => OnRealtime(l, d));
            l.Lost += () => OnUiThread(() => OnLost(l));
            try
            {
                AddLog("---- connect " + a.Mac + " ----");
                await l.Open(a.Addr);
                // Command 7 is the keep-alive and carries the password. A reply of 2 makes the
                // loop prompt again, and a cancel throws OperationCanceledException, which the
                // catch below does not show as an error.
                byte[] ack = await l.Cmd(7, KeepPayload(true, pw), 5000);
                while (ack != null && ack.Length > 0 && ack[0] == 2)
                {
                    pw = Ui.Prompt(this, L.T("رمزِ دستگاه", "Device password"),
                                   L.T("رمز اشتباه است یا دستگاه رمز می\u200Cخواهد. رمزِ ۴ رقمی:", "Wrong or missing password. Enter the 4-digit password:"),
                                   "", ValidPwd);
                    if (pw == null) throw new OperationCanceledException();
                    ack = await l.Cmd(7, KeepPayload(true, pw), 5000);
                }
                // Any reply other than 1 fails, including a timeout that returns null.
                if (ack == null || ack.Length == 0 || ack[0] != 1)
                    throw new Exception(L.T("دستگاه اتصال را نپذیرفت: ", "Device refused keep-alive: ") + (ack == null ? "timeout" : Proto.AckText(ack[0])));
                // The accepted password stays on the link so Activate can copy it into pwd.
                l.Pwd = pw;
                l.LastUse = DateTime.Now;
                // A link is registered only after the device has accepted it.
                links[a.Addr] = l;
                NoteConnected(a);
                // a manual connect is remembered, so TryAutoConnect brings the logger back later
                if (!auto && autoSerials.Add(SerialOf(a))) SaveAuto();
                UpsertScan(a);
                UpdateShowcase();
                return l;
            }
            catch (Exception ex)
            {
                AddLog("ERR " + ex);
                if (!(ex is OperationCanceledException) && !auto)
                    Err(L.T("اتصال ناموفق: ", "Connection failed: ") + ex.Message);
            }
            // Every failure closes the link and returns null, and callers treat null as failure.
            await l.Close();
            return null;
        }

        async Task Activate(Link l, AdvInfo a, bool show)
        {
            link = l;
            cur = a;
            pwd = l.Pwd;
            // Old settings and data are cleared first so a failed read cannot leave another
            // device's values showing.
            prm = null;
            data = new Session();
            if (show) tabs.SelectedTab = tDev;
            UpsertScan(a);
            // Command 2 reads the name, and NUL and space padding are trimmed. A timeout or an
            // empty result falls back to the advertised name.
            byte[] nm = await l.Cmd(2, new byte[] { 1 }, 5000);
            curName = nm == null ? a.Name : Encoding.ASCII.GetString(nm).Trim('\0', ' ');
            if (curName.Length == 0) curName = a.Name;
            // ReadParams uses the link field, so link must be set before this call.
            await ReadParams();
            Session saved = Store.LoadOwn(Store.DevFile(a.Mac));
            // A saved session replaces the fresh empty one.
            if (saved != null) data = saved;
            ShowData();
            RefreshDevInfo();
            UpdateButtons();
            int st = cur.Status;
            // Only statuses 1, 3 and 4 start an automatic download.
            if (st == 1 || st == 3 || st == 4)
                await Download(false);
        }

        async Task Disconnect()
        {
            if (link == null) return;
            Link old = link;
            // Clearing link and removing it from links first keeps the fallback below from picking
            // the link being closed.
            link = null;
            links.Remove(old.Addr);
            AdvInfo info;
            if (seen.TryGetValue(old.Addr, out info))
            {
                // Drops this device's serial from autoSerials and saves the list.
                autoSerials.Remove(SerialOf(info));
                SaveAuto();
            }
            SetStatus(L.T("در حال قطع…", "Disconnecting…"));
            await old.Close();
            AddLog("---- disconnected ----");
            cur = null;
            prm = null;
            Link next = links.Values.FirstOrDefault();
            AdvInfo nextInfo;
            // The first remaining open link becomes current, but only when no operation is
            // running.
            if (next != null && seen.TryGetValue(next.Addr, out nextInfo) && !busy)
            {
                SetBusy(true, L.T("در حال اتصال به ", "Connecting to ") + nextInfo.Mac + "…");
                try { await Activate(next, nextInfo, true); }
                catch (Exception ex) { AddLog("ERR " + ex); }
                SetBusy(false, null);
            }
            UpdateButtons();
            RefreshDevInfo();
            StartScan();
        }

        async Task ReadParams()
        {
            byte[] raw = await link.Cmd(4, new byte[] { 1 }, 5000);
            DevParams p = Proto.ParseParams(raw);
            // When parsing fails, prm keeps its earlier value and the raw reply, or "timeout",
            // goes to the log.
            if (p != null)
            {
                prm = p;
                if (cur != null)
                {
                    prmOf[cur.Addr] = p;
                    // Saves the raw reply as hex in a file named after the serial, and write
                    // errors are ignored.
                    try { File.WriteAllText(Path.Combine(ParamsDir, SerialOf(cur) + ".hex"), Proto.Hex(raw)); }
                    catch { }
                }
            }
            else
                AddLog("params: " + (raw == null ? "timeout" : Proto.Hex(raw)));
        }
    }
}
