// RendaLix Logger — persistence & report generation
// Store.cs
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace MiviVo
{
    /// <summary>
    /// Reads and writes logger sessions as files under a per-user documents folder, imports three
    /// input formats into Session objects, and renders a session as a standalone HTML page with an
    /// inline SVG chart. All numbers and dates are written and parsed with the invariant culture
    /// held in IC.
    /// </summary>
    internal static class Store
    {
        public static string Root
        {
            get
            {
                // Every read of Root repeats these checks and the CreateDirectory call, so callers
                // always get an existing folder and can write into it straight away.
                var docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                var dir = Path.Combine(docs, "RendaLix Logger");
                var old = Path.Combine(docs, "MM Data Logger");
                // The folder under the older name is renamed only when the new one does not exist
                // yet; if the move fails, the older folder is used as it is, so its sessions stay.
                if (!Directory.Exists(dir) && Directory.Exists(old))
                {
                    try { Directory.Move(old, dir); } catch { return old; }
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string DevDir
        {
            // Sits under Root, so reading DevDir also runs Root's folder migration and creation.
            get { var d = Path.Combine(Root, "devices"); Directory.CreateDirectory(d); return d; }
        }
        /// <summary>
        /// Colons are removed so the MAC string is a valid file name, e.g. "AA:BB:CC:DD:EE:FF"
        /// becomes "AABBCCDDEEFF.csv" inside DevDir.
        /// </summary>
        public static string DevFile(string mac) { return Path.Combine(DevDir, mac.Replace(":", "") + ".csv"); }

        //=========================================================================
        // CSV I/O  (own format, with # metadata header)
        //=========================================================================
        public static void Save(string path, Session s)
        {
            // The first metadata line is the marker LoadOwn tests for, so it must stay identical
            // in both methods. Limits are stored in degrees Celsius, converted from the F10
            // fields, and humidity -1 is written as an empty field. The Shamsi column is written
            // for readers of the file, but LoadOwn never reads it back.
            var sb = new StringBuilder();
            sb.AppendLine("# MM Data Logger");
            sb.AppendLine("# mac=" + s.Mac);
            sb.AppendLine("# name=" + s.Name);
            sb.AppendLine("# model=" + s.Model);
            sb.AppendLine("# start=" + s.Start);
            sb.AppendLine("# interval=" + s.Interval);
            sb.AppendLine("# unit=" + s.Unit);
            var lim = s.Limits;
            if (lim != null)
                sb.AppendLine("# limits=" + (lim.LoF10 != null ? Proto.N(Proto.F10ToC(lim.LoF10.Value)) : "") + ";" + (lim.HiF10 != null ? Proto.N(Proto.F10ToC(lim.HiF10.Value)) : "") + ";" + (lim.LoHum != null ? lim.LoHum.Value.ToString(IC) : "") + ";" + (lim.HiHum != null ? lim.HiHum.Value.ToString(IC) : ""));
            sb.AppendLine("Index,DateTime,Shamsi,Temperature,Humidity");
            foreach (var r in s.Recs) sb.Append(r.Index).Append(',').Append(r.Time.ToString("yyyy-MM-dd HH:mm:ss", IC)).Append(',').Append(Proto.Shamsi(r.Time)).Append(',').Append(r.Temp.ToString("0.0", IC)).Append(',').Append(r.Hum >= 0 ? r.Hum.ToString(IC) : "").AppendLine();
            // The UTF8Encoding(true) writes a byte order mark, so spreadsheet programs can detect
            // UTF-8 and non-ASCII names survive.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        // Returns null if the file is not an own-format file
        public static Session LoadOwn(string path)
        {
            // A missing file or a first line without the marker returns null, which lets Import
            // fall through to the other formats instead of failing.
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || !lines[0].StartsWith("# MM Data Logger")) return null;
            var s = new Session();
            foreach (var ln in lines)
            {
                if (ln.StartsWith("#"))
                {
                    int i = ln.IndexOf('=');
                    if (i < 0) continue;
                    // The key starts at index 2, which skips the "# " prefix, and the value keeps
                    // everything after the first '=', so a name that contains '=' survives intact.
                    var k = ln.Substring(2, i - 2).Trim(); var v = ln.Substring(i + 1);
                    if (k == "mac") s.Mac = v;
                    else if (k == "name") s.Name = v;
                    else if (k == "model") s.Model = v;
                    else if (k == "start") uint.TryParse(v, out s.Start);
                    else if (k == "interval") int.TryParse(v, out s.Interval);
                    else if (k == "unit") s.Unit = v;
                    else if (k == "limits")
                    {
                        var p = v.Split(';');
                        // Limits go back through Dbl and MakeLimits, so the Celsius text written
                        // by Save is converted to the F10 fields again, and empty slots stay null.
                        if (p.Length == 4) s.Limits = MakeLimits(Dbl(p[0]), Dbl(p[1]), Dbl(p[2]), Dbl(p[3]));
                    }
                    continue;
                }
                var f = ln.Split(',');
                // Skips the column header and any row with fewer than four fields. Column 2
                // (Shamsi) is ignored, and time, temperature and humidity are read from columns 1,
                // 3 and 4.
                if (f.Length < 4 || f[0] == "Index") continue;
                var r = new Rec();
                int.TryParse(f[0], out r.Index);
                DateTime.TryParse(f[1], IC, DateTimeStyles.None, out r.Time);
                double.TryParse(f[3], NumberStyles.Float, IC, out r.Temp);
                // An empty or non-numeric humidity field, or a missing fifth column, becomes -1,
                // the same "no humidity" value that Save writes as empty.
                int h; r.Hum = f.Length > 4 && int.TryParse(f[4], out h) ? h : -1;
                s.Recs.Add(r);
            }
            return s;
        }
        /// <summary>
        /// Takes the first signed decimal number found anywhere in the text, so units and labels
        /// around it are ignored: "2.5°C" gives 2.5 and "-10 C" gives -10. Null input, or text with
        /// no digits, gives null.
        /// </summary>
        private static double? Dbl(string s)
        {
            if (s == null) return null;
            var mt = Regex.Match(s, @"-?\d+(\.\d+)?"); double v;
            return mt.Success && double.TryParse(mt.Value, NumberStyles.Float, IC, out v) ? (double?)v : null;
        }
        /// <summary>
        /// Returns null when all four values are missing, so a session without limits stores no
        /// limits line. Humidity limits are rounded with Math.Round's default to-even rule, so 44.5
        /// becomes 44 and 45.5 becomes 46.
        /// </summary>
        public static DevParams MakeLimits(double? lo, double? hi, double? lh, double? hh)
        {
            if (lo == null && hi == null && lh == null && hh == null) return null;
            var p = new DevParams();
            if (lo != null) p.LoF10 = Proto.CToF10(lo.Value);
            if (hi != null) p.HiF10 = Proto.CToF10(hi.Value);
            if (lh != null) p.LoHum = (int)Math.Round(lh.Value);
            if (hh != null) p.HiHum = (int)Math.Round(hh.Value);
            return p;
        }

        //=========================================================================
        // USB-mode "Data report" CSV (structured, not a column table)
        // Template:
        //   DATA REPORT<CRLF>  Device Model,...<CRLF>  S/N,xxxx...<CRLF>  Start Time,...<CRLF> ...
        //   Low Temperature Limit,2<CRLF>High Temperature Limit ...
        //   Date,Time,Temperature(°C),Humidity(%RH),...   +  rows
        // The date order (DMY, MDY or YMD) is detected from the rows and the "Start Time" field;
        // DMY is assumed when nothing decides it.
        //=========================================================================
        private static string Field(string[] lines, string key)
        {
            // Searches every comma segment of every line, case-insensitively, and the first match
            // wins. The value is the rest of that same segment after the key, with leading colons
            // and spaces removed, so "Log Interval: 60s" gives "60s"; when that is empty, it is the
            // next segment, as in the template's "S/N,xxxx". Null means the key was not found.
            foreach (var l in lines)
            {
                var segs = l.Split(',');
                for (int j = 0; j < segs.Length; j++)
                {
                    int i = segs[j].IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    if (i < 0) continue;
                    var v = segs[j].Substring(i + key.Length).TrimStart(':', ' ').Trim();
                    return v.Length == 0 && j + 1 < segs.Length ? segs[j + 1].Trim() : v;
                }
            }
            return null;
        }
        /// <summary>
        /// Fills a Session from a USB data report. Metadata comes from Field, the date order is
        /// detected, and then the table rows after the "Date,Time" header become records. Extra
        /// display pairs for the report are collected along the way.
        /// </summary>
        private static Session ImportDataReport(string[] lines)
        {
            var s = new Session();
            var sn = Field(lines, "S/N") ?? "";
            ulong mac;
            // A 12-digit hexadecimal serial number is read as a 64-bit number and passed to
            // Proto.MacOf to set Mac. Any other serial leaves Mac unset.
            if (Regex.IsMatch(sn, @"^[0-9a-fA-F]{12}$")) { mac = Convert.ToUInt64(sn, 16); s.Mac = Proto.MacOf(mac); }
            s.Model = Field(lines, "Device Model") ?? ""; s.Name = s.Model + (sn.Length > 0 ? " " + sn : "");
            // The interval is the first number in the field, truncated to an int. A temperature
            // unit containing "F" switches Unit to "°F".
            var iv = Dbl(Field(lines, "Log Interval")); if (iv != null) s.Interval = (int)iv;
            var unit = Field(lines, "Temperature Unit"); if (unit != null && unit.Contains("F")) s.Unit = "°F";
            s.Limits = MakeLimits(Dbl(Field(lines, "Low Temperature Limit")), Dbl(Field(lines, "High Temperature Limit")), Dbl(Field(lines, "Low Humidity Limit")), Dbl(Field(lines, "High Humidity Limit")));

            int hdr = Array.FindIndex(lines, x => x.StartsWith("Date,Time", StringComparison.OrdinalIgnoreCase));
            var rows = new List<string[]>();
            // Only lines after the header with at least three fields and a '/' in the first field
            // count as data rows. If there is no header, there are no rows.
            if (hdr >= 0) for (int i = hdr + 1; i < lines.Length; i++) { var f = lines[i].Split(','); if (f.Length >= 3 && f[0].Contains("/")) rows.Add(f); }

            string order = "DMY"; // DMY | MDY | YMD
            // The rows are checked first and the start-time date last; the first decisive value
            // wins. A four-digit first part means YMD, a second part above 12 means MDY, and a
            // first part above 12 means DMY. For example "03/25/24" gives MDY and "25/03/24" gives
            // DMY. If no value decides, DMY stays.
            foreach (var f in rows.Concat(new[] { new[] { (Field(lines, "Start Time") ?? "").Split(' ')[0] } }))
            {
                var seg = f[0].Trim().Split('/');
                if (seg.Length != 3) continue;
                if (seg[0].Length == 4) { order = "YMD"; break; }
                int first, second; if (int.TryParse(seg[1], out second) && second > 12) { order = "MDY"; break; }
                if (int.TryParse(seg[0], out first) && first > 12) { order = "DMY"; break; }
            }
            // Parses a date and time using the detected order. A two-digit year gets 2000 added,
            // so "24" becomes 2024. A time that does not parse leaves midnight. Impossible dates
            // such as month 13 throw inside new DateTime, and the catch turns that into null.
            Func<string, string, DateTime?> parseDate = (d, t) =>
            {
                var seg = d.Trim().Split('/'); if (seg.Length != 3) return null;
                int yr, mo, da;
                try
                {
                    if (order == "YMD") { yr = int.Parse(seg[0]); mo = int.Parse(seg[1]); da = int.Parse(seg[2]); }
                    else if (order == "MDY") { mo = int.Parse(seg[0]); da = int.Parse(seg[1]); yr = int.Parse(seg[2]); }
                    else { da = int.Parse(seg[0]); mo = int.Parse(seg[1]); yr = int.Parse(seg[2]); }
                    if (yr < 100) yr += 2000;
                    TimeSpan ts; TimeSpan.TryParse((t ?? "").Trim(), IC, out ts);   // allow seconds
                    return new DateTime(yr, mo, da).Add(ts);
                }
                catch { return null; }
            };

            var st = Field(lines, "Start Time");
            // Start becomes Unix seconds. The parsed time has an unspecified kind, so
            // ToUniversalTime treats it as local time before the epoch is subtracted. If no time
            // follows the date, "0:00" is used.
            if (st != null) { var p = st.Split(' '); var a = parseDate(p[0], p.Length > 1 ? p[1] : "0:00"); if (a != null) s.Start = (uint)(a.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
            // Adds a pair to Extra only when the value is present, so fields missing from the
            // report leave no empty rows.
            Action<string, string> addExtra = (k, v) => { if (!string.IsNullOrEmpty(v)) s.Extra.Add(new KeyValuePair<string, string>(k, v)); };
            addExtra(L.T("شروعِ ضبط", "Recording start"), Field(lines, "Start Time"));
            addExtra(L.T("پایانِ ضبط", "Recording stop"), Field(lines, "Stop Time"));
            addExtra(L.T("مدتِ ضبط", "Recording time"), Field(lines, "Recording time"));
            addExtra(L.T("تعدادِ رکورد", "Records"), Field(lines, "Data Points"));
            foreach (var l in lines)
            {
                var f = l.Split(','); if (f.Length < 2) continue;
                // Rows such as "High Temp Alarm,3,..." become Extra pairs labelled by their
                // prefix. Any other alarm row falls to the low-humidity label. A non-empty third
                // field is added in parentheses.
                if (f[0].EndsWith("Alarm", StringComparison.OrdinalIgnoreCase) && f[0] != "Alarm Type")
                {
                    var k = f[0].StartsWith("High Temp") ? L.T("آلارمِ دمای بالا", "High temp alarms") : f[0].StartsWith("Low Temp") ? L.T("آلارمِ دمای پایین", "Low temp alarms")
                          : f[0].StartsWith("High Hum") ? L.T("آلارمِ رطوبتِ بالا", "High hum alarms") : L.T("آلارمِ رطوبتِ پایین", "Low hum alarms");
                    addExtra(k, f[1].Trim() + (f.Length > 2 && f[2].Trim().Length > 0 ? "  (" + f[2].Trim() + ")" : ""));
                }
            }
            foreach (var f in rows)
            {
                // Rows whose temperature or date cannot be parsed are skipped. Index is taken from
                // the running record count, so the indexes stay consecutive even after skipped
                // rows.
                var v = Dbl(f[2]); var t = parseDate(f[0], f[1]);
                if (v == null || t == null) continue;
                var hh = f.Length > 3 ? Dbl(f[3]) : null;
                s.Recs.Add(new Rec { Index = s.Recs.Count, Time = t.Value, Temp = v.Value, Hum = hh != null ? (int)Math.Round(hh.Value) : -1 });
            }
            return s;
        }
        /// <summary>
        /// Takes the mean of exp(-C/T) over all readings, where T is the reading plus 273.15, and
        /// returns -C/ln(mean) minus 273.15. When every reading is 25, the mean is exp(-C/298.15),
        /// so the result is 25 again. Warmer readings weigh more than in a plain average. An empty
        /// list gives 0/0, which is NaN, so Report calls this only when there are records.
        /// Fahrenheit readings are turned into Celsius first and the result back into Fahrenheit.
        /// </summary>
        public static double Mkt(IList<Rec> recs, bool fahr = false)
        {
            // C is ΔH/R: an activation energy of 83144 J/mol over the gas constant 8.3144 J/(mol·K).
            double sum = 0; foreach (var r in recs) sum += Math.Exp(-83144 / 8.3144 / ((fahr ? (r.Temp - 32) * 5 / 9 : r.Temp) + 273.15));
            double c = 83144 / 8.3144 / -Math.Log(sum / recs.Count) - 273.15;
            return fahr ? c * 9 / 5 + 32 : c;
        }
        // returns null if the file is not a USB "DATA REPORT"
        public static Session ReadDataReport(string path)
        {
            // The "DATA REPORT" marker must appear within the first 10 lines. Read errors and
            // parse errors both return null rather than throwing.
            try
            {
                var all = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                if (!all.Take(10).Any(x => x.StartsWith("DATA REPORT", StringComparison.OrdinalIgnoreCase))) return null;
                return ImportDataReport(all);
            }
            catch { return null; }
        }

        // generic import (own CSV, USB data report or a generic delimited export)
        public static Session Import(string path)
        {
            // Formats are tried in a fixed order: own format first, then the USB report, then a
            // generic delimited file. A path that does not exist passes LoadOwn as null, and
            // ReadAllLines then throws FileNotFoundException.
            var s0 = LoadOwn(path); if (s0 != null) return s0;
            var lines0 = File.ReadAllLines(path, Encoding.UTF8);
            if (lines0.Take(10).Any(x => x.StartsWith("DATA REPORT", StringComparison.OrdinalIgnoreCase)))
            {
                var rep = ImportDataReport(lines0);
                // An empty USB report throws with a readable message instead of returning a
                // session with no records.
                if (rep.Recs.Count == 0) throw new Exception(L.T(
                    "این گزارشِ USB هیچ رکوردی ندارد (Data Points: 0). احتمالاً ضبط قبل از پایانِ تأخیرِ شروع متوقف شده است.",
                    "This USB report contains no records (Data Points: 0). Recording was probably stopped before the start delay elapsed."));
                return rep;
            }
            var lines = lines0.Where(x => x.Trim().Length > 0).ToArray();
            if (lines.Length < 2) throw new Exception(L.T("فایل خالی است", "File is empty"));
            // Picks whichever of comma, semicolon or tab occurs most often in the first 20
            // non-blank lines. OrderByDescending is stable, so a tie goes to the earlier
            // character, comma first.
            char sep = new[] { ',', ';', '\t' }.OrderByDescending(ch => lines.Take(20).Sum(x => x.Count(y => y == ch))).First();
            int headerRow = -1, ti = -1, te = -1, th = -1, da = -1;
            // Looks for a header in the first 40 lines. Each column is tested for temperature,
            // then humidity, time and date, and `continue` stops one column from taking two roles,
            // so "DateTime" becomes the time column. A line counts as the header only if it has a
            // temperature column; otherwise the other matches are reset before the next line is
            // tried.
            for (int r = 0; r < Math.Min(40, lines.Length) && headerRow < 0; r++)
            {
                var cols = lines[r].Split(sep).Select(x => x.Trim().Trim('"').ToLowerInvariant()).ToArray();
                for (int c = 0; c < cols.Length; c++)
                {
                    string x = cols[c];
                    if (te < 0 && (x.Contains("temp") || x.Contains("°c") || x.Contains("°f") || x.Contains("دما"))) { te = c; continue; }
                    if (th < 0 && (x.Contains("hum") || x == "rh" || x.Contains("%rh") || x.Contains("رطوبت"))) { th = c; continue; }
                    if (ti < 0 && (x.Contains("time") || x.Contains("زمان"))) { ti = c; continue; }
                    if (da < 0 && (x.Contains("date") || x.Contains("تاریخ"))) da = c;
                }
                if (te >= 0) headerRow = r; else { th = ti = da = -1; }
            }
            // With no header found, every line is data and the columns are taken as time,
            // temperature and humidity, in that order.
            if (headerRow < 0) { headerRow = -1; ti = 0; te = 1; th = 2; }
            // A file with only a date column uses it as the time source, and da is cleared so the
            // date is not prefixed twice.
            if (ti < 0) { ti = da; da = -1; }
            var s = new Session { Name = Path.GetFileName(path) };
            for (int r = headerRow + 1; r < lines.Length; r++)
            {
                var fields = lines[r].Split(sep).Select(x => x.Trim().Trim('"')).ToArray();
                if (te >= fields.Length) continue;
                double t;
                // Degree suffixes are stripped before parsing. Rows whose temperature does not
                // parse, including leftover text lines, are skipped.
                if (!double.TryParse(fields[te].Replace("°C", "").Replace("°F", "").Trim(), NumberStyles.Float, IC, out t)) continue;
                var row = new Rec { Index = s.Recs.Count, Temp = t, Hum = -1 };
                var ds = ti >= 0 && ti < fields.Length ? fields[ti] : "";
                // Separate date and time columns are joined as "date time" before parsing.
                if (da >= 0 && da < fields.Length && da != ti) ds = fields[da] + " " + ds;
                DateTime dt;
                // Parsing tries the invariant culture first, then the current culture. If both
                // fail, the time becomes today's midnight plus one minute per record already read,
                // so the third record gets 00:02.
                if (DateTime.TryParse(ds, IC, DateTimeStyles.None, out dt) || DateTime.TryParse(ds, out dt)) row.Time = dt; else row.Time = DateTime.Today.AddMinutes(s.Recs.Count);
                double h; if (th >= 0 && th < fields.Length && double.TryParse(fields[th].Replace("%", ""), NumberStyles.Float, IC, out h)) row.Hum = (int)Math.Round(h);
                s.Recs.Add(row);
            }
            // Finding no usable rows counts as having no temperature column, even when a header
            // was matched.
            if (s.Recs.Count == 0) throw new Exception(L.T("ستونِ دما در فایل پیدا نشد", "No temperature column found"));
            return s;
        }

        //=========================================================================
        // HTML report (inline SVG chart, RendaLix brand header)
        //=========================================================================
        private static string E(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// Builds one self-contained HTML page: inline CSS, the logo as a data URI, the device
        /// information pairs, statistics tiles, the SVG chart and the reading table. Language code
        /// and text direction come from L, so the same markup serves right-to-left and
        /// left-to-right layouts. All text is passed through E.
        /// </summary>
        public static string Report(Session s, DevParams p, IList<KeyValuePair<string, string>> info)
        {
            var recs = s.Recs;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang='").Append(L.Code).Append("' dir='").Append(L.Rtl ? "rtl" : "ltr").Append("'><head><meta charset='utf-8'>");
            sb.Append("<meta name='viewport' content='width=device-width,initial-scale=1'><title>").Append(E(L.T("گزارش دیتالاگر", "Data logger report"))).Append("</title><style>");
            sb.Append(":root{--red:#c8161e;--ink:#1c1c1e;--muted:#6c7076;--soft:#f3f4f6;--line:#dee0e4}");
            sb.Append("body{font-family:'Segoe UI',Tahoma,sans-serif;margin:0;padding:24px 16px;background:#fff;color:var(--ink)}main{max-width:1000px;margin:auto}");
            sb.Append(".head{display:flex;align-items:center;justify-content:space-between;gap:16px;border-bottom:3px solid var(--red);padding-bottom:12px}");
            sb.Append(".head img{height:52px}.head .t{text-align:end}.head h1{margin:0;font-size:26px;color:var(--red);letter-spacing:.5px}.head small{color:var(--muted)}");
            sb.Append("h2{font-size:15px;background:var(--soft);margin:18px 0 8px;padding:6px 10px}");
            sb.Append("table{width:100%;border-collapse:collapse;font-size:13px}td,th{padding:5px 8px;border-bottom:1px solid var(--line);text-align:start}th{background:var(--soft)}");
            sb.Append(".kv td:first-child{color:var(--muted);width:40%}.stats{display:grid;grid-template-columns:repeat(auto-fit,minmax(140px,1fr));gap:8px}");
            sb.Append(".st{border:1px solid var(--line);border-top:3px solid var(--red);padding:10px;text-align:center}.st b{display:block;font-size:20px}.st span{font-size:12px;color:var(--muted)}");
            sb.Append(".over{color:var(--red);font-weight:bold}svg{width:100%;height:auto}.foot{margin-top:24px;border-top:1px solid var(--ink);padding-top:8px;display:flex;justify-content:space-between;color:var(--muted);font-size:12px}");
            sb.Append("@media print{body{padding:0}h2{-webkit-print-color-adjust:exact;print-color-adjust:exact}}");
            sb.Append("</style></head><body><main>");

            sb.Append("<div class='head'><img src='").Append(Theme.LogoDataUri).Append("' alt='RendaLix'><div class='t'><h1>DATA REPORT</h1><small>").Append(E(L.T("گزارشِ دما و رطوبت", "Temperature & humidity report"))).Append(" — ").Append(E(s.Name)).Append("</small></div></div>");

            sb.Append("<h2>").Append(E(L.T("اطلاعاتِ دستگاه", "Device information"))).Append("</h2>");
            sb.Append("<div><table class='kv'>");
            // The caller's info pairs are listed first, followed by the generation time taken from
            // the clock when the page is built.
            foreach (var kv in info) sb.Append("<tr><td>").Append(E(kv.Key)).Append("</td><td>").Append(E(kv.Value)).Append("</td></tr>");
            sb.Append("<tr><td>").Append(E(L.T("تاریخِ تهیهٔ گزارش", "Report generated"))).Append("</td><td>").Append(E(Proto.Fmt(DateTime.Now))).Append("</td></tr>");
            sb.Append("</table></div>");

            // The whole readings section is skipped when there are no records. Min, Max, Average
            // and Svg would fail on an empty list.
            if (recs.Count > 0)
            {
                // Limits are converted from the F10 fields to the session's unit, and each one may
                // be missing on its own.
                bool fahr = s.Unit.Contains("F");
                double? hiC = p != null && p.HiF10 != null ? (double?)p.InUnit(p.HiF10.Value, fahr) : null;
                double? loC = p != null && p.LoF10 != null ? (double?)p.InUnit(p.LoF10.Value, fahr) : null;
                // DevParams.Temp, as in the grid: a reading is out of range only when it lies
                // strictly beyond a limit, so one equal to the limit is in range. The table below
                // uses the same test per row.
                int viol = recs.Count(r => p != null && p.Temp(r.Temp, fahr).Outside);
                // Humidity statistics use only readings with a value (Hum >= 0), so missing
                // humidity does not drag the range or the average toward -1.
                var hums = recs.Where(r => r.Hum >= 0).Select(r => (double)r.Hum).ToList();
                sb.Append("<h2>").Append(E(L.T("تعدادِ رکورد", "Records"))).Append("</h2><div class='stats'>");
                Stat(sb, recs.Count.ToString("N0", IC), L.T("تعدادِ رکورد", "Records"));
                Stat(sb, Proto.N(recs.Min(r => r.Temp)) + s.Unit, L.T("کمینهٔ دما", "Min temp"));
                Stat(sb, Proto.N(recs.Max(r => r.Temp)) + s.Unit, L.T("بیشینهٔ دما", "Max temp"));
                Stat(sb, Proto.N(recs.Average(r => r.Temp)) + s.Unit, L.T("میانگینِ دما", "Avg temp"));
                Stat(sb, Proto.N(Mkt(recs, fahr)) + s.Unit, L.T("دمای جنبشیِ میانگین (MKT)", "Mean kinetic temp (MKT)"));
                if (hums.Count > 0) { Stat(sb, hums.Min() + "–" + hums.Max() + "%", L.T("بازهٔ رطوبت", "Humidity range")); Stat(sb, Proto.N(hums.Average()) + "%", L.T("میانگینِ رطوبت", "Avg humidity")); }
                // The out-of-range tile appears only when at least one limit is set.
                if (hiC != null || loC != null) Stat(sb, viol.ToString("N0", IC), L.T("خارج از محدوده", "Out of range"));
                sb.Append("</div>");

                sb.Append("<div style='margin-top:12px'>").Append(Svg(recs, hiC, loC, s.Unit)).Append("</div>");

                sb.Append("<h2>").Append(E(L.T("زمان", "Time"))).Append(" · ").Append(E(L.T("دما", "Temp"))).Append(" · ").Append(E(L.T("رطوبت", "Humidity"))).Append("</h2><div><table><tr><th>#</th><th>").Append(E(L.T("زمان", "Time"))).Append("</th><th>").Append(E(L.T("دما", "Temp"))).Append(" (").Append(E(s.Unit)).Append(")</th><th>").Append(E(L.T("رطوبت", "Humidity"))).Append(" %</th></tr>");
                foreach (var r in recs)
                {
                    bool o = p != null && p.Temp(r.Temp, fahr).Outside;
                    // Row numbers are Index + 1. Temperature cells beyond a limit get the 'over'
                    // class, and missing humidity shows as a dash.
                    sb.Append("<tr><td>").Append(r.Index + 1).Append("</td><td>").Append(E(Proto.Fmt(r.Time))).Append("</td><td").Append(o ? " class='over'" : "").Append(">").Append(Proto.N(r.Temp)).Append("</td><td>").Append(r.Hum >= 0 ? r.Hum.ToString(IC) : "—").Append("</td></tr>");
                }
                sb.Append("</table></div>");
            }

            sb.Append("<div class='foot'><span>🌐 www.logger.example &nbsp; ✉ info@logger.example</span><span>").Append("RendaLix Logger").Append(" v").Append("2.1").Append("</span></div></main></body></html>");
            return sb.ToString();
        }
        /// <summary>
        /// Writes one statistics tile, HTML-encoding both the value and its caption.
        /// </summary>
        private static void Stat(StringBuilder sb, string v, string k) { sb.Append("<div class='st'><b>").Append(E(v)).Append("</b><span>").Append(E(k)).Append("</span></div>"); }
        /// <summary>
        /// Draws a 960×300 chart. The temperature axis on the left runs from tMin to tMax, and the
        /// humidity axis on the right runs from 0 to 100%. Both scales cover the same pixel band,
        /// so the grid lines serve both.
        /// </summary>
        private static string Svg(List<Rec> recs, double? hi, double? lo, string unit)
        {
            // Plots every step-th reading to limit the number of points: 4500 readings give a step
            // of 3 and 1500 points, while 2999 readings still give a step of 1.
            int step = Math.Max(1, recs.Count / 1500);
            double tMin = recs.Min(r => r.Temp), tMax = recs.Max(r => r.Temp);
            // The range is widened to include the limits so their dashed lines stay inside the
            // plot. A span under 1 degree is opened to 1, so all readings at 20.0 give 19.5 to
            // 20.5. Then 8% padding is added on each side, giving 19.42 to 20.58.
            if (hi != null) tMax = Math.Max(tMax, hi.Value);
            if (lo != null) tMin = Math.Min(tMin, lo.Value);
            if (tMax - tMin < 1) { tMax += 0.5; tMin -= 0.5; }
            double pad = (tMax - tMin) * 0.08; tMax += pad; tMin -= pad;
            // x1 is kept at least one tick after x0, which avoids dividing by zero when there is a
            // single reading or all timestamps are equal.
            long x0 = recs[0].Time.Ticks, x1 = Math.Max(recs[recs.Count - 1].Time.Ticks, x0 + 1);
            // plot area: x in [50,916], y [14,264] (leaving two axes)
            Func<DateTime, double> X = d => 50 + (d.Ticks - x0) / (double)(x1 - x0) * 866;
            Func<double, double> Yt = v => 14 + (tMax - v) / (tMax - tMin) * 250;
            // Humidity maps 100% to y=14 and 0% to y=264, the same pixel band as the temperature
            // scale.
            Func<double, double> Yh = v => 14 + (100 - v) / 100.0 * 250;
            var sb = new StringBuilder();
            sb.Append("<svg viewBox='0 0 ").Append(960).Append(" ").Append(300).Append("' xmlns='http://www.w3.org/2000/svg' font-size='11' font-family='Tahoma,sans-serif' direction='ltr'>");
            // grid & axes
            for (int k = 0; k <= 4; k++)
            {
                // Five grid lines sit at quarters of the temperature range. The right-hand labels
                // 100, 75, 50, 25 and 0% land on the same lines.
                double v = tMin + (tMax - tMin) * k / 4.0; double y = Yt(v);
                sb.Append("<line x1='").Append(50).Append("' x2='").Append(916).Append("' y1='").Append(y.ToString("0.#", IC)).Append("' y2='").Append(y.ToString("0.#", IC)).Append("' stroke='#eceff3'/>");
                sb.Append("<text x='").Append(44).Append("' y='").Append((y + 4).ToString("0.#", IC)).Append("' text-anchor='end' fill='#1c1c1e'>").Append(v.ToString("0.0", IC)).Append("</text>");
                sb.Append("<text x='").Append(922).Append("' y='").Append((Yh(100 - k * 25) + 4).ToString("0.#", IC)).Append("' fill='#285cc8'>").Append(100 - k * 25).Append("%</text>");
            }
            // time axis: simple segments
            for (int k = 0; k <= 4; k++)
            {
                // The five time labels are evenly spaced in time between the first and last
                // reading. Line breaks from AxisDate are flattened because SVG text does not wrap.
                var d = new DateTime(x0 + (x1 - x0) * k / 4); double x = X(d);
                sb.Append("<text x='").Append(x.ToString("0.#", IC)).Append("' y='").Append(288).Append("' text-anchor='middle' fill='#667'>").Append(E(Proto.AxisDate(d).Replace("\n", " "))).Append("</text>");
            }
            // alarm lines
            Action<double?, string> limitLine = (v, c) => { if (v != null) { string y = Yt(v.Value).ToString("0.#", IC); sb.Append("<line x1='").Append(50).Append("' x2='").Append(916).Append("' y1='").Append(y).Append("' y2='").Append(y).Append("' stroke='").Append(c).Append("' stroke-dasharray='6 4'/>"); } };
            // Both limits are drawn as dashed lines in the same red; a missing limit draws
            // nothing.
            limitLine(hi, "#c8161e"); limitLine(lo, "#c8161e");
            // temperature polyline
            var tPts = new StringBuilder(); var hPts = new StringBuilder();
            for (int i = 0; i < recs.Count; i += step)
            {
                var r = recs[i]; double x = X(r.Time);
                tPts.Append(x.ToString("0.#", IC)).Append(',').Append(Yt(r.Temp).ToString("0.#", IC)).Append(' ');
                // Humidity points are added only for readings that have a value, so gaps are
                // bridged by straight segments.
                if (r.Hum >= 0) hPts.Append(x.ToString("0.#", IC)).Append(',').Append(Yh(r.Hum).ToString("0.#", IC)).Append(' ');
            }
            // The humidity line is drawn before the temperature line so the temperature line lies
            // on top.
            if (hPts.Length > 0) sb.Append("<polyline fill='none' stroke='#285cc8' stroke-width='1.4' opacity='.8' points='").Append(hPts).Append("'/>");
            sb.Append("<polyline fill='none' stroke='#1c1c1e' stroke-width='1.8' points='").Append(tPts).Append("'/>");
            sb.Append("<text x='").Append(50).Append("' y='10' fill='#1c1c1e'>").Append(E(L.T("دما", "Temp"))).Append(" ").Append(E(unit)).Append("</text>");
            sb.Append("<text x='").Append(916).Append("' y='10' text-anchor='end' fill='#285cc8'>").Append(E(L.T("رطوبت", "Humidity"))).Append(" %</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal point in CSV files and SVG coordinates
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }
}
