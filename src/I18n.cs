/*
 * Translates an English interface string into Arabic or Urdu using one lookup routine and two
 * static tables keyed by the exact English text. The caller picks a table, Ar or Ur, and passes it
 * to Get together with the English string. Get first tries the whole string. If that fails, it
 * tries the string with outer spaces and newlines removed and puts any match back between the
 * removed characters. Both tables are built once, when the class is first used, and are then
 * shared by every caller. Get keeps no state of its own, so calls need no particular order.
 */
using System.Collections.Generic;

namespace MiviVo
{
    // Arabic ("عربي") + Urdu ("اُردو") translations of the English UI texts.
    internal static class I18n
    {
        // exact English key → translation; unknown keys stay English
        public static string Get(Dictionary<string, string> d, string en)
        {
            // Receives the translation from either TryGetValue call below; it is only read after a
            // call has returned true.
            string t;
            // The exact key is tried first because some keys carry their own trailing space, such
            // as "Connected to " and "Records: ". These keys can only be reached here, since the
            // trimmed lookup below removes that space before searching. For example, "Connected to
            // " matches at once, and its translation keeps its own trailing space for whatever
            // text follows. Matching uses the dictionary's default string comparer, which is
            // case-sensitive and character-exact. So "ok" misses "OK", and "Downloading..." with
            // three dots misses the key written with the single ellipsis character. A null en
            // throws ArgumentNullException from TryGetValue.
            if (d.TryGetValue(en, out t)) return t;
            // Only ' ' and '\n' are stripped, and only from the two ends. A tab or '\r' stops the
            // trimming at that end. For example, "Scan stopped\r\n" loses the '\n' but keeps the
            // '\r', so core is "Scan stopped\r" and the lookup misses. Line breaks inside the text
            // are never touched, so keys with inner "\n\n" must still match exactly. Trimming can
            // also remove a space that belongs to a key. "Records: \n" trims to "Records:", which
            // matches neither "Records: " nor "Records", so it stays English.
            string core = en.Trim(new[] {' ', '\n'});
            // Two guards apply here. core.Length > 0 stops a string made only of spaces and
            // newlines, which trims to empty, from being looked up as the empty key. core != en
            // skips a second, identical search when nothing was trimmed. For example, "Unlisted"
            // has nothing to trim and goes straight to the English fallback. "  Recording\n" trims
            // to "Recording", which is a key in both tables, so the splice below runs.
            if (core.Length > 0 && core != en && d.TryGetValue(core, out t))
            {
                // Finds where core starts inside en. Core was cut from en by trimming only spaces
                // and newlines, and it begins with neither. So its first occurrence is right after
                // the leading run that was removed, and i equals that run's length. For example,
                // in "\nScan stopped " the leading run is the single '\n', so i is 1.
                int i = en.IndexOf(core);
                // Rebuilds the string as the leading whitespace, then the translation, then the
                // trailing whitespace, so the layout around the text survives. Worked through for
                // "\nScan stopped ": i is 1 and core.Length is 12. Substring(0, 1) is "\n", and
                // Substring(13) is the final " ". The result is "\n" + translation + " ". The
                // translation is inserted as it is in the table, and only the characters taken
                // from en are added around it.
                return en.Substring(0, i) + t + en.Substring(i + core.Length);
            }
            // Covers every miss: no exact key, nothing to trim, an empty core, or a trimmed core
            // that is still unknown. The English input comes back unchanged, whitespace included.
            // So a text missing from a table still shows in English, and only in that table's
            // language.
            return en;
        }

        /// <summary>
        /// Arabic table, built with a collection initializer that calls Add for each pair. A
        /// duplicate key would therefore throw ArgumentException while the class initializes, and
        /// the first use of I18n would fail with TypeInitializationException. Keys must match the
        /// English text character for character, including emoji prefixes, "…", "°C" and outer
        /// spaces. Some keys are fragments of longer messages, such as "min)", "(incomplete:", "?
        /// This cannot be undone." and the sentence starting "files.". They only translate when
        /// exactly that fragment is passed to Get. readonly fixes only the reference, not the
        /// entries, and the table is shared by all callers. Concurrent lookups are fine as long as
        /// nothing writes to it.
        /// </summary>
        public static readonly Dictionary<string, string> Ar = new Dictionary<string, string>
        {
            // dialogs / buttons
            {"OK","موافق"},{"Cancel","إلغاء"},
            {"Device parameters","إعدادات الجهاز"},
            {"Recording interval (min)","فاصل التسجيل (دقيقة)"},{"Start delay (min)","تأخير البدء (دقيقة)"},
            {"Recording days","مدة التسجيل (يوم)"},
            {"High temp limit (°C)","الحد الأعلى للحرارة (°م)"},{"Low temp limit (°C)","الحد الأدنى للحرارة (°م)"},
            {"High humidity limit (%)","الحد الأعلى للرطوبة (%)"},{"Low humidity limit (%)","الحد الأدنى للرطوبة (%)"},
            {"Advertising interval (s)","فاصل بث البلوتوث (ثانية)"},{"Temperature unit","وحدة الحرارة"},
            {"Tick = alarm enabled. Changes take effect at the next recording start.","علامة الاختيار = الإنذار مفعّل. تُطبَّق التغييرات عند بدء التسجيل التالي."},
            {"Send to device","إرسال إلى الجهاز"},
            {"Low limit must be below high limit","يجب أن يكون الحد الأدنى أقل من الحد الأعلى"},
            {"Device not reachable","الجهاز غير متاح"},{"Characteristics 1001/1002 not found","لم يتم العثور على القناتين 1001/1002"},
            {"GATT connected","تم اتصال GATT"},{"Temperature & Humidity Logger","مسجّل الحرارة والرطوبة"},
            // tab / button / column headers
            {"1  Nearby devices","١  الأجهزة القريبة"},{"2  Device & data","٢  الجهاز والبيانات"},{"3  USB","٣  USB"},{"4  Link log","٤  سجل الاتصال"},
            {"🔗 Connect to selected","🔗 الاتصال بالجهاز المحدد"},{"Show all BLE devices (debug)","عرض جميع أجهزة البلوتوث (تشخيص)"},
            {"Loggers broadcast temperature/humidity/battery without connecting. Double-click a device to read history and configure it. Nothing listed? Press the logger's button to wake it and make sure Windows Bluetooth is on.",
             "تبث المسجّلات الحرارة والرطوبة والبطارية دون اتصال. انقر نقرًا مزدوجًا على جهاز لقراءة السجل وضبطه. لا يظهر شيء؟ اضغط زر الجهاز لإيقاظه وتأكد من تشغيل بلوتوث ويندوز."},
            {"Name","الاسم"},{"Model","الطراز"},{"Temp","الحرارة"},{"Hum","الرطوبة"},{"Battery","البطارية"},{"Status","الحالة"},{"Alarm","الإنذار"},
            {"Recording since","بدء التسجيل"},{"FW","البرنامج الثابت"},{"Last seen","آخر إشارة"},{"Raw","بيانات خام"},
            {"⬇ Download new data","⬇ تنزيل البيانات الجديدة"},{"Downloading…","جارٍ التنزيل…"},{"⟲ Download all again","⟲ إعادة تنزيل الكل"},
            {"▶ Start recording","▶ بدء التسجيل"},{"■ Stop recording","■ إيقاف التسجيل"},{"⚙ Parameters","⚙ الإعدادات"},
            {"🕒 Sync clock","🕒 ضبط الساعة"},{"✎ Rename","✎ تغيير الاسم"},{"🔒 Password","🔒 كلمة المرور"},{"✕ Disconnect","✕ قطع الاتصال"},
            {"📂 Open file","📂 فتح ملف"},{"💾 Export CSV/Excel","💾 تصدير CSV/Excel"},{"📄 Printable report","📄 تقرير للطباعة"},
            {"🔍 Reset zoom","🔍 إعادة التكبير"},{"Auto download","تنزيل تلقائي"},{"Humidity","الرطوبة"},{"Temperature","الحرارة"},{"Time","الوقت"},{"Humidity %","الرطوبة %"},
            {"⟳ Refresh","⟳ تحديث"},{"📊 Show in chart","📊 عرض في الرسم البياني"},{"↗ Open file","↗ فتح الملف"},{"📁 Open drive","📁 فتح القرص"},
            {"File","الملف"},{"Drive","القرص"},{"Size","الحجم"},{"Modified","التاريخ"},{"Clear","مسح"},{"Copy","نسخ"},
            // dynamic statuses
            {"Connected to ","متصل بـ "},{"Scanning Bluetooth…","جارٍ البحث عن أجهزة البلوتوث…"},{"Scan stopped","البحث متوقف"},
            {"Talking to device…","جارٍ الإرسال إلى الجهاز…"},{"no response (timeout)","لا يوجد رد (انتهت المهلة)"},
            {"Bluetooth unavailable: ","البلوتوث غير متاح: "},{"⏸ Stop scan","⏸ إيقاف البحث"},{"▶ Start scan","▶ بدء البحث"},
            {"Password must be 4 digits","يجب أن تتكون كلمة المرور من ٤ أرقام"},{"Select a device first","اختر جهازًا أولًا"},
            {"Device password","كلمة مرور الجهاز"},
            {"This device is password-protected. Enter the 4-digit password:","هذا الجهاز محمي بكلمة مرور. أدخل كلمة المرور المكوّنة من ٤ أرقام:"},
            {"Connecting to ","جارٍ الاتصال بـ "},
            {"Wrong or missing password. Enter the 4-digit password:","كلمة المرور خاطئة أو مفقودة. أدخل كلمة المرور المكوّنة من ٤ أرقام:"},
            {"Device refused keep-alive: ","رفض الجهاز الاتصال: "},{"Connection failed: ","فشل الاتصال: "},{"Disconnecting…","جارٍ قطع الاتصال…"},
            {"Bluetooth connection to the device was lost","انقطع اتصال البلوتوث بالجهاز"},{"Fetching new data…","جارٍ جلب البيانات الجديدة…"},
            {"Could not read device parameters","تعذرت قراءة إعدادات الجهاز"},{"Downloading: ","جارٍ التنزيل: "},{"No new data","لا توجد بيانات جديدة"},
            {"No response to history request","لم يرد الجهاز على طلب السجل"},{"new records received","سجلًا جديدًا تم استلامه"},{"(incomplete:","(غير مكتمل:"},
            {"Not all records arrived. Press “Download new data” again to fetch the rest.","لم تصل جميع السجلات. اضغط «تنزيل البيانات الجديدة» مرة أخرى لجلب الباقي."},
            {"Sync clock","ضبط الساعة"},{"Device clock synced","تم ضبط ساعة الجهاز"},
            {"The device is already recording.","الجهاز يسجّل بالفعل."},
            {"Start recording? The device clock will be synced too. The previous session will be replaced (the copy saved on this PC is kept).",
             "بدء التسجيل؟ سيتم ضبط ساعة الجهاز أيضًا. ستُستبدل الجلسة السابقة (تبقى النسخة المحفوظة على هذا الحاسوب)."},
            {"Start recording","بدء التسجيل"},{"Recording started","بدأ التسجيل"},{"Stop recording?","إيقاف التسجيل؟"},
            {"⚠ This model is single-use; after stopping it cannot record again.","⚠ هذا الطراز للاستخدام مرة واحدة؛ بعد الإيقاف لا يمكنه التسجيل مجددًا."},
            {"Stop recording","إيقاف التسجيل"},{"Recording stopped","توقف التسجيل"},
            {"Parameters","الإعدادات"},{"Parameters saved (apply from next recording start)","تم حفظ الإعدادات (تُطبَّق من بدء التسجيل التالي)"},
            {"Rename","تغيير الاسم"},{"New name (max 16, English letters/digits only):","الاسم الجديد (حتى ١٦ حرفًا، أحرف إنجليزية وأرقام فقط):"},
            {"English letters, digits, symbols only; max 16","أحرف إنجليزية وأرقام ورموز فقط؛ حتى ١٦"},
            {"New 4-digit password (empty = remove):","كلمة مرور جديدة من ٤ أرقام (فارغ = إزالة):"},{"Password","كلمة المرور"},
            {"Password removed","تمت إزالة كلمة المرور"},{"Password set — write it down","تم تعيين كلمة المرور — دوّنها"},
            {"State","الحالة"},{"Not connected","غير متصل"},{"Link","الاتصال"},{"● Connected","● متصل"},{"○ Disconnected","○ غير متصل"},
            {"Firmware","البرنامج الثابت"},{"Set","مفعّلة"},{"None","لا يوجد"},{"Alarm count","عدد الإنذارات"},{"min)","دقيقة)"},
            {"Interval","فاصل التسجيل"},{"min","دقيقة"},{"days","يوم"},{"Capacity","السعة"},{"records","سجل"},{"Start delay","تأخير البدء"},
            {"Temp limits","حدود الحرارة"},{"Hum limits","حدود الرطوبة"},
            {"No data. Connect to a device or open a file.","لا توجد بيانات. اتصل بجهاز أو افتح ملفًا."},
            {"Records: ","السجلات: "},{"Temp ","الحرارة "},{"avg","المتوسط"},{"Hum ","الرطوبة "},
            {"Out of range: ","خارج النطاق: "},{"Opened: ","تم فتح: "},{"Nothing to export","لا توجد بيانات للتصدير"},{"Saved: ","تم الحفظ: "},
            {"Nothing to report","لا توجد بيانات للتقرير"},{"Device","الجهاز"},{"Recording start","بدء التسجيل"},
            {"Report created (Ctrl+P in browser to save as PDF)","تم إنشاء التقرير (Ctrl+P في المتصفح للحفظ كـ PDF)"},
            {"No USB storage connected. Plug the logger in with its cable — these loggers usually mount like a flash drive with a PDF/CSV report, which will be listed here.",
             "لا يوجد جهاز تخزين USB متصل. وصّل المسجّل بالكابل — يظهر عادةً كذاكرة فلاش تحتوي تقرير PDF/CSV وسيُعرض هنا."},
            {"USB drive found: ","تم العثور على قرص USB: "},
            {"files. Double-click a CSV to chart it; PDFs open in the default viewer. A dated copy of every report is archived to Documents › RendaLix Logger › usb-reports (the logger overwrites it on every stop).",
             "ملفات. انقر نقرًا مزدوجًا على CSV لعرضه في الرسم البياني؛ تُفتح ملفات PDF في العارض الافتراضي. تُحفظ نسخة مؤرخة من كل تقرير في Documents › RendaLix Logger › usb-reports (يستبدل المسجّل التقرير عند كل إيقاف)."},
            {"Select a file","اختر ملفًا"},
            {"On, not recording","يعمل، لا يسجّل"},{"Recording","يسجّل"},{"Delayed start (waiting)","بدء مؤجل (بانتظار البدء)"},
            {"Stopped — end of life (single-use)","متوقف — نهاية العمر (استخدام واحد)"},{"Stopped — can restart","متوقف — يمكن إعادة التشغيل"},
            {"State ","الحالة "},{"High temp","حرارة مرتفعة"},{"Low temp","حرارة منخفضة"},{"High hum","رطوبة مرتفعة"},{"Low hum","رطوبة منخفضة"},
            {"No alarm","لا يوجد إنذار"},{"Data length error / failure","خطأ في طول البيانات / فشل"},{"Success","نجاح"},
            {"Not allowed (permission/password)","غير مسموح (صلاحية/كلمة مرور)"},{"Time error","خطأ في الوقت"},
            {"Not allowed in current state","غير مسموح في الحالة الحالية"},{"Timezone error","خطأ في المنطقة الزمنية"},
            {"Time format error","خطأ في تنسيق الوقت"},{"Invalid recording interval","فاصل تسجيل غير صالح"},
            {"Invalid temperature alarm","إنذار حرارة غير صالح"},{"Invalid humidity alarm","إنذار رطوبة غير صالح"},
            {"Invalid advertising interval","فاصل بث غير صالح"},{"Function not supported","الوظيفة غير مدعومة"},
            {"This USB report contains no records (Data Points: 0). Recording was probably stopped before the start delay elapsed.",
             "لا يحتوي تقرير USB هذا على أي سجلات (Data Points: 0). على الأرجح أُوقف التسجيل قبل انتهاء تأخير البدء."},
            {"File is empty","الملف فارغ"},{"No temperature column found","لم يتم العثور على عمود الحرارة"},
            {"Data logger report","تقرير مسجّل البيانات"},{"Temperature & humidity report","تقرير الحرارة والرطوبة"},
            {"Report generated","تاريخ إعداد التقرير"},{"Records","السجلات"},{"Min temp","أدنى حرارة"},{"Max temp","أعلى حرارة"},
            {"Avg temp","متوسط الحرارة"},{"Mean kinetic temp (MKT)","متوسط الحرارة الحركية (MKT)"},{"Humidity range","نطاق الرطوبة"},
            {"Avg humidity","متوسط الرطوبة"},{"Out of range","خارج النطاق"},{"Device information","معلومات الجهاز"},
            {"Brand","العلامة التجارية"},
            {"Open","فتح"},{"Exit","خروج"},{"Still running near the clock — it opens when a logger is plugged in. Exit: right-click the icon.",
             "يبقى البرنامج قيد التشغيل بجانب الساعة — ويفتح عند توصيل المسجّل. للخروج: انقر بزر الماوس الأيمن على الأيقونة."},
            {"RendaLix 60B connected via USB","تم توصيل RendaLix 60B عبر USB"},{"Serial:","الرقم التسلسلي:"},
            {"Open report","فتح التقرير"},{"Later","لاحقًا"},
            {"📥 Prepare device for customer","📥 تجهيز الجهاز للعميل"},
            {"No logger is connected by USB","لا يوجد مسجّل متصل عبر USB"},
            {"Recording stop","نهاية التسجيل"},{"Recording time","مدة التسجيل"},
            {"High temp alarms","إنذارات الحرارة المرتفعة"},{"Low temp alarms","إنذارات الحرارة المنخفضة"},
            {"High hum alarms","إنذارات الرطوبة المرتفعة"},{"Low hum alarms","إنذارات الرطوبة المنخفضة"},
            {"USB report loaded:","تم تحميل تقرير USB:"},
            {"● Connected (Bluetooth)","● متصل (بلوتوث)"},{"🔌 USB connected","🔌 متصل عبر USB"},
            {"Bluetooth is off or not available on this PC — connect the logger with its USB cable","البلوتوث مطفأ أو غير متوفر في هذا الحاسوب — وصّل المسجّل بكابل USB"},
            {"🗑 Reset device (erase memory)","🗑 إعادة ضبط الجهاز (مسح الذاكرة)"},
            {"Reset device","إعادة ضبط الجهاز"},{"Device reset","تمت إعادة ضبط الجهاز"},
            {"Downloading the data before the reset failed. Continue without a backup?","فشل تنزيل البيانات قبل إعادة الضبط. المتابعة بدون نسخة احتياطية؟"},
            {"Final confirmation: erase the memory of device","التأكيد النهائي: مسح ذاكرة الجهاز"},
            {"? This cannot be undone.","؟ لا يمكن التراجع عن ذلك."},
            {"This device does not support reset from the app (0xFF).","هذا الجهاز لا يدعم إعادة الضبط من البرنامج (0xFF)."},
            {"Reset device:\n\n• all records inside the device are erased\n• settings (interval, limits, delay, password) return to factory defaults\n• the device powers off; press its button to turn it on\n\nNew data is downloaded and kept on this PC first. Continue?",
             "إعادة ضبط الجهاز:\n\n• تُمسح جميع السجلات داخل الجهاز\n• تعود الإعدادات (الفاصل، الحدود، التأخير، كلمة المرور) إلى إعدادات المصنع\n• ينطفئ الجهاز؛ اضغط زره لتشغيله\n\nتُنزَّل البيانات الجديدة وتُحفظ على هذا الحاسوب أولًا. متابعة؟"},
            {"The device was reset: memory erased, factory settings restored. The previous data is archived on this PC.\n\nThe device is now off — press its button to turn it on, then set Parameters and press Start recording.",
             "تمت إعادة ضبط الجهاز: مُسحت الذاكرة وأُعيدت إعدادات المصنع. البيانات السابقة محفوظة على هذا الحاسوب.\n\nالجهاز مطفأ الآن — اضغط زره لتشغيله، ثم اضبط الإعدادات واضغط «بدء التسجيل»."},
            {"Active devices:","الأجهزة النشطة:"},{"📊 Excel (with chart)","📊 Excel (مع رسم بياني)"},{"PDF report saved:","تم حفظ تقرير PDF:"},
            {"Data period","فترة البيانات"},{"Humidity limits","حدود الرطوبة"},{"Summary","الملخص"},{"Chart","الرسم البياني"},{"Page","صفحة"},
            {"Generated","تاريخ الإعداد"},{"High limit","الحد الأعلى"},{"Low limit","الحد الأدنى"},{"📄 Get report (PDF)","📄 تقرير (PDF)"},
            {"Connected devices:","الأجهزة المتصلة:"},{"No device connected — 🔗 connect in tab 1","لا يوجد جهاز متصل — 🔗 اتصل من التبويب ١"},
            {"+ Add device","+ إضافة جهاز"},{"Live","مباشر"},{"readings since","قراءة منذ"},
            {"No stored history yet (not recording, or still in its start delay)","لا يوجد سجل محفوظ بعد (لا يسجّل أو ما زال في تأخير البدء)"},
            {"Temp (live)","الحرارة (مباشر)"},{"Humidity (live)","الرطوبة (مباشر)"},{"Waiting for signal…","بانتظار الإشارة…"},
            {"The device did not accept Start: it is probably already recording or waiting for its start delay (an earlier press may have worked). To start again, press Stop first.",
             "لم يقبل الجهاز أمر البدء: على الأرجح أنه يسجّل بالفعل أو ينتظر انتهاء تأخير البدء (ربما نجح الضغط السابق). لإعادة البدء اضغط «إيقاف التسجيل» أولًا."},
            {"Recording started. The first record is taken after the start delay","بدأ التسجيل. يُسجَّل أول قياس بعد انتهاء تأخير البدء"},
            {"Unknown","غير محدد"},{"✎ Edit name","✎ تعديل الاسم"},{"Edit name","تعديل الاسم"},{"🔗 Connect","🔗 اتصال"},
            {"Name for this device (in this app only) — serial","اسم هذا الجهاز (في هذا البرنامج فقط) — الرقم التسلسلي"},
            {"Max 40 characters","الحد الأقصى ٤٠ حرفًا"},{"Devices","الأجهزة"},
            {"Connected","متصل"},{"In range","ضمن النطاق"},{"No device found yet","لم يتم العثور على أي جهاز بعد"},
            {"Serial No.","الرقم التسلسلي"},{"Live readings","القراءات المباشرة"}
        };

        /// <summary>
        /// Urdu table, keyed by the same English texts and grouped the same way as Ar, and built by
        /// the same Add-based initializer, so duplicate keys fail in the same way. Ar's tab labels
        /// use Arabic-Indic digits, while the Urdu ones use the Extended Arabic-Indic forms. These
        /// are different characters, so values should not be copied between the two tables. A key
        /// present in only one table translates only in that language; in the other, Get returns
        /// the English text unchanged.
        /// </summary>
        public static readonly Dictionary<string, string> Ur = new Dictionary<string, string>
        {
            // dialogs / buttons
            {"OK","ٹھیک ہے"},{"Cancel","منسوخ"},
            {"Device parameters","ڈیوائس کی ترتیبات"},
            {"Recording interval (min)","ریکارڈنگ وقفہ (منٹ)"},{"Start delay (min)","آغاز میں تاخیر (منٹ)"},
            {"Recording days","ریکارڈنگ کی مدت (دن)"},
            {"High temp limit (°C)","درجہ حرارت کی بالائی حد (°C)"},{"Low temp limit (°C)","درجہ حرارت کی نچلی حد (°C)"},
            {"High humidity limit (%)","نمی کی بالائی حد (%)"},{"Low humidity limit (%)","نمی کی نچلی حد (%)"},
            {"Advertising interval (s)","بلوٹوتھ نشریاتی وقفہ (سیکنڈ)"},{"Temperature unit","درجہ حرارت کی اکائی"},
            {"Tick = alarm enabled. Changes take effect at the next recording start.",
             "نشان = الارم فعال۔ تبدیلیاں اگلی ریکارڈنگ کے آغاز سے لاگو ہوں گی۔"},
            {"Send to device","ڈیوائس کو بھیجیں"},{"Low limit must be below high limit","نچلی حد بالائی حد سے کم ہونی چاہیے"},
            {"Device not reachable","ڈیوائس دستیاب نہیں"},{"Characteristics 1001/1002 not found","چینل 1001/1002 نہیں ملے"},
            {"GATT connected","GATT سے رابطہ ہو گیا"},{"Temperature & Humidity Logger","درجہ حرارت و نمی لاگر"},
            // tab / button / column headers
            {"1  Nearby devices","۱  قریبی ڈیوائسز"},{"2  Device & data","۲  ڈیوائس اور ڈیٹا"},{"3  USB","۳  USB"},{"4  Link log","۴  رابطہ لاگ"},
            {"🔗 Connect to selected","🔗 منتخب ڈیوائس سے جڑیں"},{"Show all BLE devices (debug)","تمام بلوٹوتھ ڈیوائسز دکھائیں (خرابی تلاش)"},
            {"Loggers broadcast temperature/humidity/battery without connecting. Double-click a device to read history and configure it. Nothing listed? Press the logger's button to wake it and make sure Windows Bluetooth is on.",
             "لاگر جڑے بغیر درجہ حرارت، نمی اور بیٹری نشر کرتے ہیں۔ تاریخچہ پڑھنے اور ترتیب دینے کے لیے ڈیوائس پر ڈبل کلک کریں۔ کچھ نظر نہیں آ رہا؟ لاگر کا بٹن دبا کر اسے جگائیں اور ونڈوز بلوٹوتھ آن رکھیں۔"},
            {"Name","نام"},{"Model","ماڈل"},{"Temp","درجہ حرارت"},{"Hum","نمی"},{"Battery","بیٹری"},{"Status","حالت"},{"Alarm","الارم"},
            {"Recording since","ریکارڈنگ کا آغاز"},{"FW","فرم ویئر"},{"Last seen","آخری سگنل"},{"Raw","خام ڈیٹا"},
            {"⬇ Download new data","⬇ نیا ڈیٹا ڈاؤن لوڈ کریں"},{"Downloading…","ڈاؤن لوڈ ہو رہا ہے…"},{"⟲ Download all again","⟲ سب دوبارہ ڈاؤن لوڈ کریں"},
            {"▶ Start recording","▶ ریکارڈنگ شروع کریں"},{"■ Stop recording","■ ریکارڈنگ روکیں"},{"⚙ Parameters","⚙ ترتیبات"},
            {"🕒 Sync clock","🕒 گھڑی ملائیں"},{"✎ Rename","✎ نام بدلیں"},{"🔒 Password","🔒 پاس ورڈ"},{"✕ Disconnect","✕ رابطہ منقطع کریں"},
            {"📂 Open file","📂 فائل کھولیں"},{"💾 Export CSV/Excel","💾 CSV/Excel برآمد کریں"},{"📄 Printable report","📄 قابلِ طباعت رپورٹ"},
            {"🔍 Reset zoom","🔍 زوم ری سیٹ"},{"Auto download","خودکار ڈاؤن لوڈ"},{"Humidity","نمی"},{"Temperature","درجہ حرارت"},{"Time","وقت"},{"Humidity %","نمی %"},
            {"⟳ Refresh","⟳ تازہ کریں"},{"📊 Show in chart","📊 چارٹ میں دکھائیں"},{"↗ Open file","↗ فائل کھولیں"},{"📁 Open drive","📁 ڈرائیو کھولیں"},
            {"File","فائل"},{"Drive","ڈرائیو"},{"Size","سائز"},{"Modified","تاریخ"},{"Clear","صاف کریں"},{"Copy","کاپی"},
            // dynamic statuses
            {"Connected to ","منسلک: "},{"Scanning Bluetooth…","بلوٹوتھ تلاش ہو رہی ہے…"},{"Scan stopped","تلاش رکی ہوئی ہے"},
            {"Talking to device…","ڈیوائس سے رابطہ ہو رہا ہے…"},{"no response (timeout)","کوئی جواب نہیں (وقت ختم)"},
            {"Bluetooth unavailable: ","بلوٹوتھ دستیاب نہیں: "},{"⏸ Stop scan","⏸ تلاش روکیں"},{"▶ Start scan","▶ تلاش شروع کریں"},
            {"Password must be 4 digits","پاس ورڈ ۴ ہندسوں کا ہونا چاہیے"},{"Select a device first","پہلے ایک ڈیوائس منتخب کریں"},
            {"Device password","ڈیوائس پاس ورڈ"},
            {"This device is password-protected. Enter the 4-digit password:","یہ ڈیوائس پاس ورڈ سے محفوظ ہے۔ ۴ ہندسوں کا پاس ورڈ درج کریں:"},
            {"Connecting to ","رابطہ ہو رہا ہے: "},
            {"Wrong or missing password. Enter the 4-digit password:","پاس ورڈ غلط یا موجود نہیں۔ ۴ ہندسوں کا پاس ورڈ درج کریں:"},
            {"Device refused keep-alive: ","ڈیوائس نے رابطہ قبول نہیں کیا: "},{"Connection failed: ","رابطہ ناکام: "},{"Disconnecting…","رابطہ منقطع ہو رہا ہے…"},
            {"Bluetooth connection to the device was lost","ڈیوائس سے بلوٹوتھ رابطہ ٹوٹ گیا"},{"Fetching new data…","نیا ڈیٹا حاصل ہو رہا ہے…"},
            {"Could not read device parameters","ڈیوائس کی ترتیبات نہیں پڑھی جا سکیں"},{"Downloading: ","ڈاؤن لوڈ: "},{"No new data","کوئی نیا ڈیٹا نہیں"},
            {"No response to history request","تاریخچہ کی درخواست کا جواب نہیں ملا"},{"new records received","نئے ریکارڈ موصول ہوئے"},{"(incomplete:","(نامکمل:"},
            {"Not all records arrived. Press “Download new data” again to fetch the rest.","تمام ریکارڈ نہیں پہنچے۔ باقی کے لیے «نیا ڈیٹا ڈاؤن لوڈ کریں» دوبارہ دبائیں۔"},
            {"Sync clock","گھڑی ملائیں"},{"Device clock synced","ڈیوائس کی گھڑی ملا دی گئی"},
            {"The device is already recording.","ڈیوائس پہلے ہی ریکارڈ کر رہی ہے۔"},
            {"Start recording? The device clock will be synced too. The previous session will be replaced (the copy saved on this PC is kept).",
             "ریکارڈنگ شروع کریں؟ ڈیوائس کی گھڑی بھی ملائی جائے گی۔ پچھلا سیشن بدل دیا جائے گا (اس کمپیوٹر پر محفوظ کاپی باقی رہے گی)۔"},
            {"Start recording","ریکارڈنگ شروع کریں"},{"Recording started","ریکارڈنگ شروع ہو گئی"},{"Stop recording?","ریکارڈنگ روکیں؟"},
            {"⚠ This model is single-use; after stopping it cannot record again.","⚠ یہ ماڈل ایک بار استعمال کا ہے؛ روکنے کے بعد دوبارہ ریکارڈ نہیں کر سکتا۔"},
            {"Stop recording","ریکارڈنگ روکیں"},{"Recording stopped","ریکارڈنگ رک گئی"},
            {"Parameters","ترتیبات"},{"Parameters saved (apply from next recording start)","ترتیبات محفوظ ہو گئیں (اگلی ریکارڈنگ سے لاگو)"},
            {"Rename","نام بدلیں"},{"New name (max 16, English letters/digits only):","نیا نام (زیادہ سے زیادہ ۱۶، صرف انگریزی حروف/ہندسے):"},
            {"English letters, digits, symbols only; max 16","صرف انگریزی حروف، ہندسے اور علامات؛ زیادہ سے زیادہ ۱۶"},
            {"New 4-digit password (empty = remove):","نیا ۴ ہندسوں کا پاس ورڈ (خالی = ہٹائیں):"},{"Password","پاس ورڈ"},
            {"Password removed","پاس ورڈ ہٹا دیا گیا"},{"Password set — write it down","پاس ورڈ مقرر ہو گیا — اسے لکھ لیں"},
            {"State","حالت"},{"Not connected","منسلک نہیں"},{"Link","رابطہ"},{"● Connected","● منسلک"},{"○ Disconnected","○ منقطع"},
            {"Firmware","فرم ویئر"},{"Set","مقرر"},{"None","کوئی نہیں"},{"Alarm count","الارم کی تعداد"},{"min)","منٹ)"},
            {"Interval","وقفہ"},{"min","منٹ"},{"days","دن"},{"Capacity","گنجائش"},{"records","ریکارڈ"},{"Start delay","آغاز میں تاخیر"},
            {"Temp limits","درجہ حرارت کی حدود"},{"Hum limits","نمی کی حدود"},
            {"No data. Connect to a device or open a file.","کوئی ڈیٹا نہیں۔ ڈیوائس سے جڑیں یا فائل کھولیں۔"},
            {"Records: ","ریکارڈ: "},{"Temp ","درجہ حرارت "},{"avg","اوسط"},{"Hum ","نمی "},
            {"Out of range: ","حد سے باہر: "},{"Opened: ","کھولی گئی: "},{"Nothing to export","برآمد کے لیے کچھ نہیں"},{"Saved: ","محفوظ: "},
            {"Nothing to report","رپورٹ کے لیے کچھ نہیں"},{"Device","ڈیوائس"},{"Recording start","ریکارڈنگ کا آغاز"},
            {"Report created (Ctrl+P in browser to save as PDF)","رپورٹ بن گئی (براؤزر میں Ctrl+P سے PDF محفوظ کریں)"},
            {"No USB storage connected. Plug the logger in with its cable — these loggers usually mount like a flash drive with a PDF/CSV report, which will be listed here.",
             "کوئی USB اسٹوریج منسلک نہیں۔ لاگر کو کیبل سے لگائیں — یہ عموماً فلیش ڈرائیو کی طرح PDF/CSV رپورٹ کے ساتھ ظاہر ہوتا ہے جو یہاں دکھائی دے گی۔"},
            {"USB drive found: ","USB ڈرائیو ملی: "},
            {"files. Double-click a CSV to chart it; PDFs open in the default viewer. A dated copy of every report is archived to Documents › RendaLix Logger › usb-reports (the logger overwrites it on every stop).",
             "فائلیں۔ CSV کو چارٹ میں دیکھنے کے لیے ڈبل کلک کریں؛ PDF ڈیفالٹ ویوور میں کھلتی ہے۔ ہر رپورٹ کی تاریخ وار کاپی Documents › RendaLix Logger › usb-reports میں محفوظ ہوتی ہے (لاگر ہر بار رکنے پر رپورٹ بدل دیتا ہے)۔"},
            {"Select a file","فائل منتخب کریں"},
            {"On, not recording","آن، ریکارڈنگ نہیں"},{"Recording","ریکارڈنگ جاری"},{"Delayed start (waiting)","مؤخر آغاز (منتظر)"},
            {"Stopped — end of life (single-use)","رکا ہوا — عمر ختم (ایک بار استعمال)"},{"Stopped — can restart","رکا ہوا — دوبارہ شروع ہو سکتا ہے"},
            {"State ","حالت "},{"High temp","زیادہ درجہ حرارت"},{"Low temp","کم درجہ حرارت"},{"High hum","زیادہ نمی"},{"Low hum","کم نمی"},
            {"No alarm","کوئی الارم نہیں"},{"Data length error / failure","ڈیٹا کی لمبائی میں خرابی / ناکامی"},{"Success","کامیاب"},
            {"Not allowed (permission/password)","اجازت نہیں (رسائی/پاس ورڈ)"},{"Time error","وقت کی خرابی"},
            {"Not allowed in current state","موجودہ حالت میں اجازت نہیں"},{"Timezone error","ٹائم زون کی خرابی"},
            {"Time format error","وقت کے فارمیٹ کی خرابی"},{"Invalid recording interval","ریکارڈنگ وقفہ غلط ہے"},
            {"Invalid temperature alarm","درجہ حرارت الارم غلط ہے"},{"Invalid humidity alarm","نمی الارم غلط ہے"},
            {"Invalid advertising interval","نشریاتی وقفہ غلط ہے"},{"Function not supported","یہ سہولت دستیاب نہیں"},
            {"This USB report contains no records (Data Points: 0). Recording was probably stopped before the start delay elapsed.",
             "اس USB رپورٹ میں کوئی ریکارڈ نہیں (Data Points: 0)۔ غالباً ریکارڈنگ آغاز کی تاخیر ختم ہونے سے پہلے روک دی گئی۔"},
            {"File is empty","فائل خالی ہے"},{"No temperature column found","درجہ حرارت کا کالم نہیں ملا"},
            {"Data logger report","ڈیٹا لاگر رپورٹ"},{"Temperature & humidity report","درجہ حرارت و نمی رپورٹ"},
            {"Report generated","رپورٹ کی تاریخ"},{"Records","ریکارڈ"},{"Min temp","کم ترین درجہ حرارت"},{"Max temp","زیادہ ترین درجہ حرارت"},
            {"Avg temp","اوسط درجہ حرارت"},{"Mean kinetic temp (MKT)","اوسط حرکی درجہ حرارت (MKT)"},{"Humidity range","نمی کی حد"},
            {"Avg humidity","اوسط نمی"},{"Out of range","حد سے باہر"},{"Device information","ڈیوائس کی معلومات"},
            {"Brand","برانڈ"},
            {"Open","کھولیں"},{"Exit","باہر نکلیں"},{"Still running near the clock — it opens when a logger is plugged in. Exit: right-click the icon.",
             "پروگرام گھڑی کے پاس چلتا رہے گا — لاگر لگانے پر کھل جائے گا۔ باہر نکلنے کے لیے آئیکن پر رائٹ کلک کریں۔"},
            {"RendaLix 60B connected via USB","RendaLix 60B USB سے منسلک"},{"Serial:","سیریل:"},
            {"Open report","رپورٹ کھولیں"},{"Later","بعد میں"},
            {"📥 Prepare device for customer","📥 گاہک کے لیے ڈیوائس تیار کریں"},
            {"No logger is connected by USB","کوئی لاگر USB سے منسلک نہیں"},
            {"Recording stop","ریکارڈنگ کا اختتام"},{"Recording time","ریکارڈنگ کی مدت"},
            {"High temp alarms","زیادہ درجہ حرارت الارم"},{"Low temp alarms","کم درجہ حرارت الارم"},
            {"High hum alarms","زیادہ نمی الارم"},{"Low hum alarms","کم نمی الارم"},
            {"USB report loaded:","USB رپورٹ لوڈ ہو گئی:"},
            {"● Connected (Bluetooth)","● منسلک (بلوٹوتھ)"},{"🔌 USB connected","🔌 USB سے منسلک"},
            {"Bluetooth is off or not available on this PC — connect the logger with its USB cable","بلوٹوتھ بند ہے یا اس کمپیوٹر میں نہیں — لاگر کو USB کیبل سے جوڑیں"},
            {"🗑 Reset device (erase memory)","🗑 ڈیوائس ری سیٹ (میموری صاف)"},
            {"Reset device","ڈیوائس ری سیٹ"},{"Device reset","ڈیوائس ری سیٹ ہو گئی"},
            {"Downloading the data before the reset failed. Continue without a backup?","ری سیٹ سے پہلے ڈیٹا ڈاؤن لوڈ ناکام رہا۔ بیک اپ کے بغیر جاری رکھیں؟"},
            {"Final confirmation: erase the memory of device","آخری تصدیق: ڈیوائس کی میموری صاف کریں"},
            {"? This cannot be undone.","؟ یہ واپس نہیں ہو سکتا۔"},
            {"This device does not support reset from the app (0xFF).","یہ ڈیوائس پروگرام سے ری سیٹ کی حمایت نہیں کرتی (0xFF)۔"},
            {"Reset device:\n\n• all records inside the device are erased\n• settings (interval, limits, delay, password) return to factory defaults\n• the device powers off; press its button to turn it on\n\nNew data is downloaded and kept on this PC first. Continue?",
             "ڈیوائس ری سیٹ:\n\n• ڈیوائس کے تمام ریکارڈ مٹ جائیں گے\n• ترتیبات (وقفہ، حدود، تاخیر، پاس ورڈ) فیکٹری پر واپس\n• ڈیوائس بند ہو جائے گی؛ آن کرنے کے لیے بٹن دبائیں\n\nپہلے نیا ڈیٹا ڈاؤن لوڈ ہو کر اس کمپیوٹر پر محفوظ ہوگا۔ جاری رکھیں؟"},
            {"The device was reset: memory erased, factory settings restored. The previous data is archived on this PC.\n\nThe device is now off — press its button to turn it on, then set Parameters and press Start recording.",
             "ڈیوائس ری سیٹ ہو گئی: میموری صاف اور فیکٹری ترتیبات بحال۔ پچھلا ڈیٹا اس کمپیوٹر پر محفوظ ہے۔\n\nڈیوائس اب بند ہے — بٹن دبا کر آن کریں، پھر ترتیبات دیں اور «ریکارڈنگ شروع» دبائیں۔"},
            {"Active devices:","فعال ڈیوائسز:"},{"📊 Excel (with chart)","📊 Excel (چارٹ کے ساتھ)"},{"PDF report saved:","PDF رپورٹ محفوظ:"},
            {"Data period","ڈیٹا کی مدت"},{"Humidity limits","نمی کی حدود"},{"Summary","خلاصہ"},{"Chart","چارٹ"},{"Page","صفحہ"},
            {"Generated","تاریخ"},{"High limit","بالائی حد"},{"Low limit","نچلی حد"},{"📄 Get report (PDF)","📄 رپورٹ (PDF)"},
            {"Connected devices:","منسلک ڈیوائسز:"},{"No device connected — 🔗 connect in tab 1","کوئی ڈیوائس منسلک نہیں — 🔗 ٹیب ۱ سے جڑیں"},
            {"+ Add device","+ ڈیوائس شامل کریں"},{"Live","براہِ راست"},{"readings since","ریڈنگز، آغاز"},
            {"No stored history yet (not recording, or still in its start delay)","ابھی محفوظ تاریخچہ نہیں (ریکارڈنگ نہیں یا آغاز کی تاخیر جاری ہے)"},
            {"Temp (live)","درجہ حرارت (براہِ راست)"},{"Humidity (live)","نمی (براہِ راست)"},{"Waiting for signal…","سگنل کا انتظار…"},
            {"The device did not accept Start: it is probably already recording or waiting for its start delay (an earlier press may have worked). To start again, press Stop first.",
             "ڈیوائس نے آغاز قبول نہیں کیا: غالباً پہلے ہی ریکارڈ کر رہی ہے یا آغاز کی تاخیر کا انتظار کر رہی ہے (شاید پچھلی بار کام کر گیا)۔ دوبارہ شروع کرنے کے لیے پہلے «ریکارڈنگ روکیں» دبائیں۔"},
            {"Recording started. The first record is taken after the start delay","ریکارڈنگ شروع ہو گئی۔ پہلا ریکارڈ آغاز کی تاخیر کے بعد ہوگا"},
            {"Unknown","نامعلوم"},{"✎ Edit name","✎ نام میں ترمیم"},{"Edit name","نام میں ترمیم"},{"🔗 Connect","🔗 جڑیں"},
            {"Name for this device (in this app only) — serial","اس ڈیوائس کا نام (صرف اس پروگرام میں) — سیریل"},
            {"Max 40 characters","زیادہ سے زیادہ ۴۰ حروف"},{"Devices","ڈیوائسز"},
            {"Connected","منسلک"},{"In range","رینج میں"},{"No device found yet","ابھی کوئی ڈیوائس نہیں ملی"},
            {"Serial No.","سیریل نمبر"},{"Live readings","براہِ راست ریڈنگ"}
        };
    }
}
