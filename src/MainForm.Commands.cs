/*
 * Runs the main form's device actions: downloading history, syncing the clock, starting and
 * stopping recording, editing parameters and renaming. Each action sends a command through link
 * and checks the reply before it updates the shared fields cur, prm, data and curName and
 * refreshes the display. Download adds only the records after those already stored for the device.
 * It archives the stored session when the device's start timestamp differs from it. StopRec ends
 * by calling Download(false), and StartRec archives the stored session so the next download starts
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiviVo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// When all is true the stored session is ignored, so skip stays 0 and every record is
        /// fetched again.
        /// </summary>
        async Task Download(bool all)
        {
            if (link == null) return;
            if (prm == null) await ReadParams();
            // Record times are computed from prm.Interval, so a missing or non-positive interval
            // stops the download before anything is requested.
            if (prm == null || prm.Interval <= 0) throw new Exception(L.T("پارامترهای دستگاه خوانده نشد", "Could not read device parameters"));
            var file = Store.DevFile(cur.Mac);
            Session old = all ? null : Store.LoadOwn(file);

            // اگر شناسهٔ سشنِ دستگاه عوض شده، ادامه معنا ندارد: نسخهٔ قدیمی را آرشیو کن و از صفر بگیر
            if (old != null && cur.StartTs != 0 && old.Start != 0 && old.Start != cur.StartTs)
            {
                Archive(file, old);
                old = null;
            }
            // skip is the number of records already stored and is used as the first index
            // requested; for example, 120 stored records request index 120 onward.
            uint skip = (uint)(old != null ? old.Recs.Count : 0);

            prog.Style = ProgressBarStyle.Continuous; prog.Value = 0;
            // Updates are posted through BeginInvoke so the controls are changed on the UI thread.
            // Maximum is kept at least 1 and Value is clamped to t, so a zero or short total can't
            // push Value past Maximum.
            Action<int, int> onProgress = (c, t) => BeginInvoke(new Action(() => { prog.Maximum = Math.Max(t, 1); prog.Value = Math.Min(c, t); SetStatus($"Downloading… {c}/{t}"); }));
            var hr = await link.History(skip, onProgress);

            // The header's start is checked again because cur.StartTs may be zero. On a mismatch
            // the stored records belong to another session, so they are archived and the request
            // repeats from index 0.
            if (hr.GotHeader && skip > 0 && old != null && hr.Start != old.Start)
            {
                AddLog($"session changed ({old.Start} → {hr.Start}), re-downloading from 0");
                Archive(file, old); old = null; skip = 0;
                hr = await link.History(0, onProgress);
            }

            // With no header, error code 1 still shows the stored session. Other failures throw,
            // and the device's code text is used only when the transfer ended.
            if (!hr.GotHeader)
            {
                if (hr.ErrCode == 1) { // no new
                    if (old != null) { data = old; ShowData(); }
                    SetStatus(L.T("دادهٔ جدیدی نیست", "No new data"));
                    AddLog("history: no new data"); return;
                }
                if (hr.Ended) throw new Exception(Proto.AckText(hr.ErrCode));
                throw new Exception(L.T("دستگاه به درخواستِ تاریخچه جواب نداد", "No response to history request"));
            }

            // Name, model and unit are refreshed on every download. Start and Interval are set
            // only for a new session, so appended records keep the timing of the stored ones.
            var s = old ?? new Session();
            s.Mac = cur.Mac; s.Name = Alias(cur) ?? SerialOf(cur); s.Model = Proto.ModelName(cur.Model);
            s.Unit = cur.Fahr ? "°F" : "°C";
            if (old == null)
            {
                s.Start = hr.Start; s.Interval = prm.Interval;
            }
            if (s.Limits == null) s.Limits = prm;
            // Record k is stamped Start + k × iv seconds. With a 5-minute interval iv is 300, so
            // record 10 lands 3000 seconds after Start.
            long iv = s.Interval * 60L;
            for (int i = 0; i < hr.Temps.Count; i++)
            {
                // Index continues from skip so appended records keep the device's numbering;
                // models without humidity store -1.
                uint k = skip + (uint)i;
                s.Recs.Add(new Rec { Index = (int)k, Time = Proto.FromUnix(s.Start + k * iv),
                    Temp = hr.Temps[i], Hum = Proto.HasHumidity(cur.Model) ? hr.Hums[i] : -1 });
            }
            Store.Save(file, s);
            data = s; ShowData();
            string msg = hr.Temps.Count.ToString("N0", IC) + L.T(" رکوردِ جدید دریافت شد", " new records received");
            if (hr.Total > 0 && hr.Temps.Count < hr.Total) msg += $"{L.T(" (ناقص: ", " (incomplete: ")}{hr.Temps.Count}/{hr.Total})";
            AddLog($"history: {msg} · start={hr.Start} stop={hr.Stop}");
            SetStatus(msg);
            // A partial transfer is still saved, so pressing download again resumes from the new
            // record count.
            if (hr.Total > 0 && hr.Temps.Count < hr.Total)
                Err(L.T("همهٔ داده\u200Cها نرسید. دوباره «دریافتِ داده\u200Cهای جدید» را بزنید تا باقی بیاید.",
                        "Not all records arrived. Press “Download new data” again to fetch the rest."));
        }
        /// <summary>
        /// Keeps the stored session before it is replaced: the device file moves beside itself to
        /// a name dated by the session's start (or now), with a counter so no earlier archive is
        /// overwritten.
        /// </summary>
        void Archive(string file, Session old)
        {
            string stem = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_"
                + (old.Start > 0 ? Proto.FromUnix(old.Start) : DateTime.Now).ToString("yyyyMMdd_HHmmss", IC));
            string dst = stem + ".csv";
            for (int i = 2; File.Exists(dst); i++) dst = stem + "_" + i + ".csv";
            if (File.Exists(file)) File.Move(file, dst); else Store.Save(dst, old);
            AddLog("archived: " + dst);
        }

        async Task SyncClock()
        {
            // The status changes only when AckOk accepts the reply.
            var b = await link.Cmd(1, TimePayload(), 5000);
            if (AckOk(b, L.T("تنظیمِ ساعت", "Sync clock"))) SetStatus(L.T("ساعتِ دستگاه با کامپیوتر تنظیم شد", "Device clock synced"));
        }
        async Task StartRec()
        {
            string warn = cur.Status == 1 || cur.Status == 2 ? L.T("\nدستگاه همین حالا در حالِ ضبط است.", "\nThe device is already recording.") : "";
            if (!Ask(L.T("ضبط شروع شود؟ ساعتِ دستگاه هم تنظیم می‌شود. داده‌های جلسهٔ قبلی جایگزین می‌شوند (نسخهٔ ذخیره‌شده روی کامپیوتر می‌ماند).",
                "Start recording? The device clock will be synced too. The previous session will be replaced (the copy saved on this PC is kept).") + warn)) return;
            // ساعتِ دستگاه را حتماً تنظیم کن
            var t = await link.Cmd(1, TimePayload(), 5000);
            // A failed clock sync before starting is only logged; the start command is sent
            // anyway.
            if (t == null || t.Length == 0 || t[0] != 1) AddLog("sync before start: " + (t == null ? "timeout" : Proto.AckText(t.Length > 0 ? t[0] : (byte)0)));
            // The payload is a leading 1 followed by the current Unix time from Put32. StopRec
            // sends the same shape with a leading 0.
            var p = new List<byte> { 1 }; Proto.Put32(p, Proto.NowUnix());
            byte[] r = await link.Cmd(0, p.ToArray(), 5000);
            // Reply 4 is caught before AckOk so the user gets this specific explanation instead of
            // the generic failure.
            if (r != null && r.Length > 0 && r[0] == 4) // BUSY: همین حالا در حال ضبط است
            {
                Err(L.T("دستگاه «شروعِ ضبط» را نپذیرفت: احتمالاً همین حالا در حالِ ضبط است یا منتظرِ پایانِ تأخیرِ شروع است (شاید دفعهٔ قبل که زدید شروع شده باشد). برای شروعِ دوباره اول «توقفِ ضبط» را بزنید.",
                        "The device did not accept Start: it is probably already recording or waiting for its start delay (an earlier press may have worked). To start again, press Stop first."));
                return;
            }
            if (!AckOk(r, L.T("شروعِ ضبط", "Start recording"))) return;
            int delay = prm != null ? prm.Delay : 0;
            // The 0xF8 mask keeps the upper five bits of Flags and replaces the low three: 2 when
            // a start delay is set, otherwise 1.
            cur.Flags = (byte)((cur.Flags & 0xF8) | (delay > 0 ? 2 : 1));
            cur.StartTs = Proto.NowUnix(); cur.HasData = true; UpsertScan(cur);
            var file = Store.DevFile(cur.Mac); var old = Store.LoadOwn(file);
            // The stored session belongs to the previous recording, so it is archived and the view
            // is cleared.
            if (old != null) Archive(file, old);
            data = new Session(); ShowData();
            await ReadParams();
            RefreshDevInfo();
            SetStatus(L.T("ضبط شروع شد", "Recording started"));
            // The delay is read again after ReadParams, so the message uses the device's current
            // value.
            int d = prm != null ? prm.Delay : 0;
            MessageBox.Show(this, d > 0
                ? L.T("ضبط شروع شد. اولین رکورد بعد از تأخیرِ شروع ثبت می‌شود", "Recording started. The first record is taken after the start delay") + $" ({d} {L.T("دقیقه", "min")}) ≈ " + DateTime.Now.AddMinutes(d).ToString("HH:mm", IC)
                : L.T("ضبط شروع شد", "Recording started"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        async Task StopRec()
        {
            string warn = Proto.SingleUse(cur.Model) ? L.T("\n⚠ این مدل یک‌بارمصرف است؛ بعد از توقف دیگر نمی‌تواند ضبط کند.", "\n⚠ This model is single-use; after stopping it cannot record again.") : "";
            if (!Ask(L.T("ضبط متوقف شود؟", "Stop recording?") + warn)) return;
            var p = new List<byte> { 0 }; Proto.Put32(p, Proto.NowUnix());
            if (AckOk(await link.Cmd(0, p.ToArray(), 5000), L.T("توقفِ ضبط", "Stop recording")))
            {
                // The low three bits become 3 for single-use models and 4 otherwise.
                cur.Flags = (byte)((cur.Flags & 0xF8) | (Proto.SingleUse(cur.Model) ? 3 : 4));
                UpsertScan(cur);
                RefreshDevInfo();
                SetStatus(L.T("ضبط متوقف شد", "Recording stopped")); await Download(false);
            }
        }

        async Task ChangeSettings()
        {
            if (prm == null) await ReadParams();
            byte[] payload;
            // Cancelling the dialog returns before anything is sent to the device.
            using (var f = new ParamsForm(prm, cur.Fahr, Proto.HasHumidity(cur.Model))) { if (f.ShowDialog(this) != DialogResult.OK) return; payload = f.Result; }
            byte[] r = await link.Cmd(5, payload, 5000);
            if (AckOk(r, L.T("تنظیمات", "Parameters"))) { await ReadParams(); RefreshDevInfo(); ShowData(); SetStatus(L.T("تنظیمات ذخیره شد (از شروعِ ضبطِ بعدی اعمال می‌شود)", "Parameters saved (apply from next recording start)")); }
        }

        async Task RenameDev()
        {
            string name = Ui.Prompt(this, L.T("تغییرِ نام", "Rename"), L.T("نامِ جدید (حداکثر ۱۶ حرف، فقط انگلیسی/عدد):", "New name (max 16, English letters/digits only):"), curName,
                s => System.Text.RegularExpressions.Regex.IsMatch(s, @"^[\x20-\x7E]{1,16}$") ? null : L.T("فقط حروفِ انگلیسی، عدد و علامت؛ حداکثر ۱۶", "English letters, digits, symbols only; max 16"));
            if (name == null) return;
            byte[] r = await link.Cmd(3, Encoding.ASCII.GetBytes(name), 5000);
            // curName changes only after the device acknowledges the new name.
            if (AckOk(r, L.T("تغییرِ نام", "Rename"))) { curName = name; RefreshDevInfo(); SetStatus(null); }
        }
    }
}
