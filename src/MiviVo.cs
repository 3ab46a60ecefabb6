/*
 * Resets a logger or changes its password through a series of user confirmations and acknowledged
 * device commands, then brings local state and the screen in line with the device. L selects the
 * text for the current language: Persian and English come from each call, while Arabic and Urdu
 * are looked up by the English text. Proto reads big-endian fields from broadcast frames and
 * parameter blocks into AdvInfo and DevParams, builds command frames, and formats statuses,
 * alarms, temperatures, dates and MACs. Rec, HistResult and Session hold readings, download
 * results and locally kept data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MiviVo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Asks for confirmation up to three times and returns early at each refusal, so nothing is
        /// erased until the user has accepted every prompt. It downloads and stores new records
        /// first, then sends the reset command. Only an acknowledged reset clears the local state
        /// for cur.
        /// </summary>
        private async System.Threading.Tasks.Task ResetDevice()
        {
            if (!Ask(L.T(
                "ریستِ دستگاه:\n\n" +
                "• همهٔ رکوردهای داخلِ دستگاه پاک می‌شود\n" +
                "• تنظیمات (فاصلهٔ ضبط، حدها، تأخیر، رمز) به حالتِ کارخانه برمی‌گردد\n" +
                "• دستگاه خاموش می‌شود؛ برای روشن‌کردن دکمه‌اش را بزنید\n\n" +
                "قبل از ریست، داده‌های جدید دریافت و روی همین کامپیوتر ذخیره می‌شود. ادامه می‌دهید؟",
                "Reset device:\n\n" +
                "• all records inside the device are erased\n" +
                "• settings (interval, limits, delay, password) return to factory defaults\n" +
                "• the device powers off; press its button to turn it on\n\n" +
                "New data is downloaded and kept on this PC first. Continue?"))) return;
            // A failed download does not stop the reset by itself. The error is logged and the
            // user decides whether to continue without a backup.
            try { await Download(false); }
            catch (Exception ex) { AddLog("download before reset: " + ex.Message);
                if (!Ask(L.T("دریافتِ داده‌ها قبل از ریست ناموفق بود. بدونِ پشتیبان ادامه می‌دهید؟",
                    "Downloading the data before the reset failed. Continue without a backup?"))) return; }
            // The device is named by its alias when it has one, otherwise by its serial, so the
            // user can tell which logger is about to be erased.
            if (!Ask(L.T("آخرین تأیید: حافظهٔ دستگاهِ ", "Final confirmation: erase the memory of device ")
                + (Alias(cur) ?? SerialOf(cur)) + L.T(" پاک شود؟ این کار برگشت‌پذیر نیست.", "? This cannot be undone."))) return;
            // Sends command 0x08 with TimePayload() and waits up to 8000 ms for the reply.
            byte[] ack = await link.Cmd(0x08, TimePayload(), 8000);
            // A first byte of 0xFF is checked before AckOk so the user gets a specific "not
            // supported" message rather than the general acknowledgement text.
            if (ack != null && ack.Length > 0 && ack[0] == 0xFF)
            { Err(L.T("این دستگاه فرمانِ ریست از برنامه را پشتیبانی نمی‌کند (0xFF).",
                "This device does not support reset from the app (0xFF).")); return; }
            if (!AckOk(ack, L.T("ریستِ دستگاه", "Reset device"))) return;
            // the device's records are gone — archive the locally kept data
            string dev = Store.DevFile(cur.Mac);
            // The data already stored for this MAC is loaded and passed to Archive before data is
            // replaced. This keeps the earlier records on the PC after the device memory is wiped.
            Session old = Store.LoadOwn(dev);
            if (old != null) Archive(dev, old);
            // Starts an empty session and clears the cached flags, start time and alarm count. The
            // scan list and info panel then show the reset state until a new broadcast arrives.
            data = new Session();
            cur.Flags = 0; cur.StartTs = 0; cur.AlarmCount = 0;
            // Drops the cached parameters both in prm and in prmOf for this address, so old limits
            // and interval are not shown for the reset device.
            prm = null; prmOf.Remove(cur.Addr);
            // A missing or locked parameters file is ignored, because the reset has already
            // succeeded on the device.
            try { System.IO.File.Delete(System.IO.Path.Combine(ParamsDir, SerialOf(cur) + ".hex")); } catch { }
            // Clears the live readings buffered for this address, if any exist, so the chart does
            // not mix readings taken before and after the reset.
            if (liveBuf.TryGetValue(cur.Addr, out List<Rec> lb)) lb.Clear();
            ShowData();
            UpsertScan(cur);
            RefreshDevInfo();
            SetStatus(L.T("دستگاه ریست شد", "Device reset"));
            MessageBox.Show(this, L.T(
                "دستگاه ریست شد: حافظه پاک و تنظیمات کارخانه‌ای شد. داده‌های قبلی روی این کامپیوتر بایگانی شده‌اند.\n\n" +
                "دستگاه خاموش است — دکمه‌اش را بزنید تا روشن شود، بعد «تنظیمات» را بدهید و «شروعِ ضبط» را بزنید.",
                "The device was reset: memory erased, factory settings restored. The previous data is archived on this PC.\n\n" +
                "The device is now off — press its button to turn it on, then set Parameters and press Start recording."),
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Prompts for a new password. The validator accepts an empty string, meaning remove the
        /// password, and passes anything else to ValidPwd. The local pwd and the status text change
        /// only after the device acknowledges.
        /// </summary>
        private async System.Threading.Tasks.Task ChangePassword()
        {
            string res = Ui.Prompt(this, L.T("رمزِ دستگاه", "Device password"),
                L.T("رمزِ ۴ رقمیِ جدید (خالی = حذفِ رمز):", "New 4-digit password (empty = remove):"), "",
                s => s.Length == 0 ? null : ValidPwd(s));
            // A null result means the prompt was cancelled, so no command is sent.
            if (res == null) return;
            // Removing the password sends four 0xFF bytes. Setting one sends its ASCII bytes, so
            // "1234" becomes 31 32 33 34.
            byte[] payload = res.Length == 0 ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }
                : System.Text.Encoding.ASCII.GetBytes(res);
            byte[] ack = await link.Cmd(0x09, payload, 5000);
            // pwd and the link's password are updated only on a good acknowledgement, so a
            // rejected change leaves the password the app holds unchanged.
            if (AckOk(ack, L.T("رمز", "Password")))
            { pwd = link.Pwd = res.Length == 0 ? null : res;
                SetStatus(res.Length == 0 ? L.T("رمز حذف شد", "Password removed") : L.T("رمز تنظیم شد — آن را یادداشت کنید", "Password set — write it down")); }
        }
    }

    // ---------- Localization ----------
    enum Lang { En, Fa, Ar, Ur }

    // Persian and English text is written in each T() call; Arabic and Urdu
    // are looked up by the English text.
    static class L
    {
        /// <summary>
        /// The language starts as English until it is changed.
        /// </summary>
        public static Lang Cur = Lang.En;
        public static bool En { get { return Cur == Lang.En; } }
        /// <summary>
        /// Every language other than English, including Urdu, is laid out right to left.
        /// </summary>
        public static bool Rtl { get { return Cur != Lang.En; } }
        public static string Code { get { return Cur == Lang.Fa ? "fa" : Cur == Lang.Ar ? "ar" : Cur == Lang.Ur ? "ur" : "en"; } }
        /// <summary>
        /// Code and Parse convert between the language and its code in both directions, and any
        /// unknown code, null included, maps to English. For example, "ur" gives Lang.Ur and "de"
        /// gives Lang.En.
        /// </summary>
        public static Lang Parse(string c)
        {
            return c == "fa" ? Lang.Fa : c == "ar" ? Lang.Ar : c == "ur" ? Lang.Ur : Lang.En;
        }
        // fa = Persian, en = English (the two written translations)
        public static string T(string fa, string en)
        {
            // Persian returns the fa argument as is, English returns en, and Arabic and Urdu use
            // en as the lookup key in their I18n table.
            switch (Cur)
            {
                case Lang.Fa: return fa;
                case Lang.Ar: return I18n.Get(I18n.Ar, en);
                case Lang.Ur: return I18n.Get(I18n.Ur, en);
                default: return en;
            }
        }
    }




    // ---------- Advertisement parsing (no BLE) ----------
    class Rec
    {
        public int Index;
        public DateTime Time;
        public double Temp;
        public int Hum;
    }

    /// <summary>
    /// Describes one device as seen in broadcasts. ParseAdv fills it in place, and the reset code
    /// changes Flags, StartTs and AlarmCount directly.
    /// </summary>
    class AdvInfo
    {
        public ulong Addr;
        public string Mac;
        public string Name = "";
        public short Rssi;
        public bool IsLogger;
        public byte Ver = 0xE1;
        public byte Model;
        public string DevId = "";
        public double Temp;
        public bool Fahr;
        /// <summary>
        /// Hum and Batt hold -1 when no value is known. ParseAdv leaves Hum at -1 for models
        /// without humidity.
        /// </summary>
        public int Hum = -1;
        public int Batt = -1;
        public byte Flags;
        /// <summary>
        /// Flags packs several values into one byte: the low three bits hold the status code used
        /// by StatusText, bit 0x08 is the password flag, and the high four bits are the alarm bits.
        /// For example, 0x49 gives status 1, a password and alarm bits 4.
        /// </summary>
        public int Status { get { return Flags & 0x07; } }
        public bool HasPwd { get { return (Flags & 0x08) != 0; } }
        public int AlarmBits { get { return (Flags >> 4) & 0x0F; } }
        public int AlarmCount;
        public uint StartTs;
        public string Fw = "";
        public int TestFlag;
        public DateTime Seen;
        public bool HasData;
        public string RawHex = "";
        public bool Usb;
    }

    class DevParams
    {
        public int Interval;
        public uint MaxCount;
        public int Days;
        /// <summary>
        /// The temperature and humidity limits are null when the device reports them as unset, as
        /// decided by ParseParams.
        /// </summary>
        public short? HiF10;
        public short? LoF10;
        public int? HiHum;
        public int? LoHum;
        public int Delay;

        public struct TempCheck { public bool Outside; }
        /// <summary>
        /// Outside means strictly above the high or strictly below the low limit, both converted
        /// with InUnit to the reading's unit; a missing limit is ignored, as in the grid and
        /// Store.Report.
        /// </summary>
        public TempCheck Temp(double v, bool fahr = false)
        {
            return new TempCheck { Outside = (HiF10.HasValue && v > InUnit(HiF10.Value, fahr))
                || (LoF10.HasValue && v < InUnit(LoF10.Value, fahr)) };
        }
        /// <summary>A limit in °F (tenths divided by ten) or in °C through Proto.F10ToC.</summary>
        public double InUnit(short f10, bool fahr) { return fahr ? f10 / 10.0 : Proto.F10ToC(f10); }
    }

    class HistResult
    {
        public bool GotHeader;
        public uint Start;
        public uint Total;
        public uint Stop;
        public List<double> Temps = new List<double>();
        public List<int> Hums = new List<int>();
        /// <summary>
        /// ErrCode starts at 1, which AckText reports as success.
        /// </summary>
        public byte ErrCode = 1;
        public bool Ended;
    }

    static class Proto
    {
        public static readonly Guid WriteUuid = new Guid("00001001-0000-1000-8000-00805f9b34fb");
        public static readonly Guid NotifyUuid = new Guid("00001002-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Maps a model byte to two names. ModelName shows them as "first (second)".
        /// </summary>
        static readonly Dictionary<byte, string[]> Models = new Dictionary<byte, string[]>
        {
            {0x30,new[]{"T630","BLogs1"}},{0x31,new[]{"T631","BLogs2"}},{0x32,new[]{"T632","BULogs1"}},
            {0x40,new[]{"T640","BLogm1"}},{0x41,new[]{"T641","BLogm2"}},{0x42,new[]{"T642","BLogmp2"}},{0x43,new[]{"T643","BLogmp3"}},
            {0x22,new[]{"T622","BULogm1"}},{0x23,new[]{"T623","BULogm2"}},{0x92,new[]{"T692","BULogm1s"}},{0x93,new[]{"MHT-60B","T693"}},
        };

        /// <summary>
        /// Unknown model bytes are shown in hex, so 0x55 gives "0x55".
        /// </summary>
        public static string ModelName(byte m)
        {
            string[] v;
            return Models.TryGetValue(m, out v) ? v[0] + " (" + v[1] + ")" : "0x" + m.ToString("X2");
        }
        /// <summary>
        /// Only models 0x30, 0x31 and 0x40 are treated as having no humidity sensor. Every other
        /// byte, including unknown ones, counts as having one.
        /// </summary>
        public static bool HasHumidity(byte m) { return !(m == 0x30 || m == 0x31 || m == 0x40); }
        public static bool SingleUse(byte m) { return m == 0x22 || m == 0x23 || m == 0x92; }

        /// <summary>
        /// Fields are read and written big-endian. For example, bytes 01 2C read as 300, and
        /// Put16(l, 300) appends 01 2C.
        /// </summary>
        public static ushort U16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }
        public static short S16(byte[] b, int o) { return (short)U16(b, o); }
        public static uint U32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        public static void Put16(List<byte> l, int v) { l.Add((byte)((v >> 8) & 0xFF)); l.Add((byte)(v & 0xFF)); }
        public static void Put32(List<byte> l, uint v) { l.Add((byte)(v >> 24)); l.Add((byte)(v >> 16)); l.Add((byte)(v >> 8)); l.Add((byte)v); }

        /// <summary>
        /// A frame is 0x55, the version byte, the function byte, a one-byte data length and then
        /// the data, so data is expected to be at most 255 bytes.
        /// </summary>
        public static byte[] Build(byte ver, byte fid, byte[] data)
        {
            List<byte> l = new List<byte>(); l.Add(0x55); l.Add(ver); l.Add(fid); l.Add((byte)data.Length);
            l.AddRange(data); return l.ToArray();
        }
        /// <summary>
        /// Writes bytes as upper-case hex pairs separated by spaces, for example "55 E1 03". An
        /// empty array gives "".
        /// </summary>
        public static string Hex(byte[] b)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < b.Length; i++) { if (i > 0) sb.Append(' '); sb.Append(b[i].ToString("X2")); }
            return sb.ToString();
        }

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Times are seconds since 1970 UTC. FromUnix returns local time, and NowUnix truncates the
        /// current UTC time to whole seconds.
        /// </summary>
        public static DateTime FromUnix(long s) { return Epoch.AddSeconds(s).ToLocalTime(); }
        public static uint NowUnix() { return (uint)(DateTime.UtcNow - Epoch).TotalSeconds; }

        /// <summary>
        /// The lowest bit of the raw value is the Fahrenheit flag. The rest is a signed value in
        /// tenths after an arithmetic shift. For example, 0x00F5 gives fahr true and 122 / 10 =
        /// 12.2, and 0xFFEC (-20) gives -10 / 10 = -1.0 in Celsius.
        /// </summary>
        public static double AdvTemp(ushort raw, out bool fahr)
        {
            fahr = (raw & 0x01) != 0;
            short v = (short)raw;
            return (v >> 1) / 10.0;
        }

        /// <summary>
        /// Fills the given AdvInfo and returns that same object. When the frame is rejected it
        /// returns null and leaves a unchanged.
        /// </summary>
        public static AdvInfo ParseAdv(byte[] r, AdvInfo a)
        {
            // A frame is accepted only if it has at least 14 bytes, starts with 0x55 and has a
            // version byte whose high nibble is 0xE.
            if (r.Length < 14 || r[0] != 0x55) return null;
            if ((r[1] & 0xF0) != 0xE0) return null;
            a.IsLogger = true; a.HasData = true;
            a.Ver = r[1]; a.Model = r[2];
            a.DevId = r[3].ToString("X2") + ":" + r[4].ToString("X2") + ":" + r[5].ToString("X2") + ":" + r[6].ToString("X2");
            bool f;
            a.Temp = AdvTemp(U16(r, 7), out f); a.Fahr = f;
            // Bytes 3 to 13 are fixed: device id, temperature, humidity, battery, flags and alarm
            // count. Humidity is read only when the model has a sensor.
            a.Hum = HasHumidity(a.Model) ? (int)r[9] : -1;
            a.Batt = r[10];
            a.Flags = r[11];
            a.AlarmCount = U16(r, 12);
            // Longer frames add the start time, then the firmware byte, then the test flag. Fields
            // missing from a shorter frame keep their previous values.
            if (r.Length >= 18) a.StartTs = U32(r, 14);
            // The firmware byte is split by nibbles, so 0x12 gives "v1.2".
            if (r.Length >= 19) a.Fw = "v" + (r[18] >> 4) + "." + (r[18] & 0x0F);
            if (r.Length >= 20) a.TestFlag = r[19];
            return a;
        }

        public static string StatusText(int st)
        {
            switch (st)
            {
                case 0: return L.T("روشن، ضبط شروع نشده", "On, not recording");
                case 1: return L.T("در حال ضبط", "Recording");
                case 2: return L.T("ضبطِ تأخیری (منتظرِ شروع)", "Delayed start (waiting)");
                case 3: return L.T("متوقف — پایانِ عمر (یک‌بارمصرف)", "Stopped — end of life (single-use)");
                case 4: return L.T("متوقف — قابلِ شروعِ دوباره", "Stopped — can restart");
                default: return L.T("وضعیت ", "State ") + st;
            }
        }

        /// <summary>
        /// Reads the alarm bits from the high nibble of the flags, in the order high temp, low
        /// temp, high hum, low hum. For example, 0xA0 gives "⚠ High temp، High hum".
        /// </summary>
        public static string AlarmText(byte fl)
        {
            List<string> l = new List<string>();
            if ((fl & 0x80) != 0) l.Add(L.T("دمای بالا", "High temp"));
            if ((fl & 0x40) != 0) l.Add(L.T("دمای پایین", "Low temp"));
            if ((fl & 0x20) != 0) l.Add(L.T("رطوبتِ بالا", "High hum"));
            if ((fl & 0x10) != 0) l.Add(L.T("رطوبتِ پایین", "Low hum"));
            return l.Count > 0 ? "⚠ " + string.Join("، ", l.ToArray()) : L.T("بدونِ آلارم", "No alarm");
        }

        public static string AckText(byte c)
        {
            switch (c)
            {
                case 0x00: return L.T("خطای طولِ داده / ناموفق", "Data length error / failure");
                case 0x01: return L.T("موفق", "Success");
                case 0x02: return L.T("مجاز نیست (دسترسی یا رمز)", "Not allowed (permission/password)");
                case 0x03: return L.T("خطای زمان", "Time error");
                case 0x04: return L.T("در وضعیتِ فعلی دستگاه مجاز نیست", "Not allowed in current state");
                case 0x05: return L.T("خطای منطقهٔ زمانی", "Timezone error");
                case 0x06: return L.T("خطای قالبِ زمان", "Time format error");
                case 0x07: return L.T("خطای زمان", "Time error");
                case 0x08: return L.T("پارامترِ فاصلهٔ ضبط نامعتبر", "Invalid recording interval");
                case 0x09: return L.T("پارامترِ آلارمِ دما نامعتبر", "Invalid temperature alarm");
                case 0x0A: return L.T("پارامترِ آلارمِ رطوبت نامعتبر", "Invalid humidity alarm");
                case 0x0B: return L.T("پارامترِ فاصلهٔ ارسال نامعتبر", "Invalid advertising interval");
                case 0xFF: return L.T("این قابلیت پشتیبانی نمی‌شود", "Function not supported");
                default: return "0x" + c.ToString("X2");
            }
        }

        /// <summary>
        /// Needs at least 14 bytes and returns null for shorter or null input. It reads the
        /// interval, maximum count, days, temperature limits and humidity limits, with an optional
        /// delay at the end.
        /// </summary>
        public static DevParams ParseParams(byte[] d)
        {
            if (d == null || d.Length < 14) return null;
            DevParams p = new DevParams();
            p.Interval = U16(d, 0);
            p.MaxCount = U32(d, 2);
            p.Days = U16(d, 6);
            short hi = S16(d, 8), lo = S16(d, 10);
            // 32767 and -32767 mark a temperature limit as unset, so the field stays null.
            if (hi != 32767 && hi != -32767) p.HiF10 = hi;
            if (lo != 32767 && lo != -32767) p.LoF10 = lo;
            // A humidity byte above 100 means no limit.
            if (d[12] <= 100) p.HiHum = d[12];
            if (d[13] <= 100) p.LoHum = d[13];
            // A 16-byte block carries a two-byte delay and a 15-byte block a one-byte delay. A
            // 14-byte block leaves Delay at 0.
            if (d.Length >= 16) p.Delay = U16(d, 14);
            else if (d.Length >= 15) p.Delay = d[14];
            return p;
        }

        /// <summary>
        /// These convert between tenths of a degree Fahrenheit and Celsius. For example, 986 is
        /// 98.6 °F, which gives (66.6 × 5 / 9) = 37.0, and CToF10(37) gives 986.
        /// </summary>
        public static double F10ToC(short f10) { return Math.Round((f10 / 10.0 - 32) * 5.0 / 9.0, 1); }
        public static short CToF10(double c) { return (short)Math.Round((c * 9.0 / 5.0 + 32) * 10.0); }

        static readonly System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
        /// <summary>
        /// Formats the date in the Persian calendar with year/month/day and hour:minute. If the
        /// calendar throws for a date out of its range, it falls back to a Gregorian string.
        /// </summary>
        public static string Shamsi(DateTime d)
        {
            try { return pc.GetYear(d).ToString("0000") + "/" + pc.GetMonth(d).ToString("00") + "/" + pc.GetDayOfMonth(d).ToString("00")
                + " " + d.Hour.ToString("00") + ":" + d.Minute.ToString("00"); }
            catch { return d.ToString("yyyy-MM-dd HH:mm"); }
        }
        public static string ShamsiShort(DateTime d)
        {
            try { return pc.GetMonth(d).ToString("00") + "/" + pc.GetDayOfMonth(d).ToString("00")
                + "\n" + d.Hour.ToString("00") + ":" + d.Minute.ToString("00"); }
            catch { return d.ToString("MM/dd HH:mm"); }
        }
        /// <summary>
        /// Persian uses the Persian calendar. English uses year-month-day, and Arabic and Urdu use
        /// day/month/year. The invariant culture keeps the digits and separators the same on every
        /// machine.
        /// </summary>
        public static string Fmt(DateTime d)
        {
            if (L.Cur == Lang.Fa) return Shamsi(d);
            return d.ToString(L.Cur == Lang.En ? "yyyy-MM-dd HH:mm" : "dd/MM/yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        public static string AxisDate(DateTime d)
        {
            if (L.Cur == Lang.Fa) return ShamsiShort(d);
            return d.ToString(L.Cur == Lang.En ? "MM/dd" : "dd/MM", System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + d.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string N(double v) { return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes the low 48 bits as six colon-separated hex pairs, zero-padded on the left. For
        /// example, 1 gives "00:00:00:00:00:01".
        /// </summary>
        public static string MacOf(ulong addr)
        {
            string h = addr.ToString("X12");
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < 12; i += 2) { if (i > 0) sb.Append(':'); sb.Append(h, i, 2); }
            return sb.ToString();
        }
    }

    // ---------- Local storage (plain files, no database) ----------
    class Session
    {
        /// <summary>
        /// The temperature unit defaults to Celsius. Limits stays null until parameters are known.
        /// </summary>
        public string Mac = "", Name = "", Model = "", Unit = "°C";
        public uint Start;
        public int Interval;
        public DevParams Limits;
        public List<Rec> Recs = new List<Rec>();
        /// <summary>
        /// Extra keeps additional key/value pairs in the order they were added, and duplicate keys
        /// are allowed.
        /// </summary>
        public List<KeyValuePair<string, string>> Extra = new List<KeyValuePair<string, string>>();
    }
}
