/*
 * Shows a modal dialog that edits a recording device's parameters and turns the edited values into
 * a byte payload. Each control is seeded from a DevParams, or from defaults when it is null. The
 * constructor builds every control and places it with Row in a three-column table. Clicking the
 * send button runs Build, which checks the temperature limits, fills Result and only then closes
 * the dialog with OK. Cancel closes without touching Result, so callers must check DialogResult
 * before reading it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiviVo
{
    // Device parameter editor.
    class ParamsForm : Form
    {
        /// <summary>
        /// Temperature limits are always edited in °C, whatever the unit combo shows; Build
        /// converts them with Proto.CToF10 when it writes the payload.
        /// </summary>
        NumericUpDown nInt, nDelay, nHi, nLo, nHH, nLH, nAdv;
        CheckBox cHi, cLo, cHH, cLH;
        ComboBox cbDays, cbUnit;
        /// <summary>
        /// Only these day counts can be chosen; a stored value that is not in the list falls back
        /// to 90 in the constructor.
        /// </summary>
        static readonly int[] DayOpts = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 30, 60, 90, 120, 180, 240, 360 };

        public byte[] Result;   // SetParams payload, valid after DialogResult == OK

        public ParamsForm(DevParams p, bool fahr, bool hasHum)
        {
            Ui.Rtl(this);
            Text = L.T("تنظیمِ پارامترهای دستگاه", "Device parameters");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            // Three-column layout (label, optional checkbox, control) so every checkbox lines up
            // under the matching row's checkbox above it.
            var t = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // A missing or zero stored interval falls back to 5 minutes, because the control's
            // minimum is 1.
            nInt = Num(1, 1440, 0, p != null && p.Interval > 0 ? p.Interval : 5);
            Row(t, L.T("فاصلهٔ ضبط (دقیقه)", "Recording interval (min)"), null, nInt);
            nDelay = Num(0, 1440, 0, p != null ? p.Delay : 0);
            Row(t, L.T("تأخیرِ شروعِ ضبط (دقیقه)", "Start delay (min)"), null, nDelay);
            cbDays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            foreach (int d in DayOpts) cbDays.Items.Add(d);
            // IndexOf returns -1 when p.Days is not in DayOpts (for example 45), so the combo
            // selects 90 instead, which is index 12.
            int di = p != null ? Array.IndexOf(DayOpts, p.Days) : -1;
            cbDays.SelectedIndex = di >= 0 ? di : Array.IndexOf(DayOpts, 90);
            Row(t, L.T("مدتِ ضبط (روز)", "Recording days"), null, cbDays);

            cHi = new CheckBox { AutoSize = true, Checked = p != null && p.HiF10.HasValue };
            nHi = Num(-60, 120, 1, p != null && p.HiF10.HasValue ? (decimal)Proto.F10ToC(p.HiF10.Value) : 8);
            Row(t, L.T("حدِ بالای دما (°C)", "High temp limit (°C)"), cHi, nHi);
            cLo = new CheckBox { AutoSize = true, Checked = p != null && p.LoF10.HasValue };
            nLo = Num(-60, 120, 1, p != null && p.LoF10.HasValue ? (decimal)Proto.F10ToC(p.LoF10.Value) : 2);
            Row(t, L.T("حدِ پایینِ دما (°C)", "Low temp limit (°C)"), cLo, nLo);
            // When hasHum is false, both humidity checkboxes start unchecked and are disabled, so
            // Build always writes 0xFF for them; the numeric boxes stay editable but their values
            // are ignored.
            cHH = new CheckBox { AutoSize = true, Checked = hasHum && p != null && p.HiHum.HasValue, Enabled = hasHum };
            nHH = Num(0, 100, 0, p != null && p.HiHum.HasValue ? p.HiHum.Value : 80);
            Row(t, L.T("حدِ بالای رطوبت (%)", "High humidity limit (%)"), cHH, nHH);
            cLH = new CheckBox { AutoSize = true, Checked = hasHum && p != null && p.LoHum.HasValue, Enabled = hasHum };
            nLH = Num(0, 100, 0, p != null && p.LoHum.HasValue ? p.LoHum.Value : 20);
            Row(t, L.T("حدِ پایینِ رطوبت (%)", "Low humidity limit (%)"), cLH, nLH);
            // The advertising interval always starts at 1 and is never read from p.
            nAdv = Num(1, 10, 0, 1);
            Row(t, L.T("فاصلهٔ ارسالِ بلوتوث (ثانیه)", "Advertising interval (s)"), null, nAdv);
            cbUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            cbUnit.Items.AddRange(new object[] { "°C", "°F" });
            cbUnit.SelectedIndex = fahr ? 1 : 0;
            Row(t, L.T("واحدِ نمایشِ دما", "Temperature unit"), null, cbUnit);

            var note = new Label { AutoSize = true, MaximumSize = new Size(460, 0),
                ForeColor = Color.DimGray, Text = L.T("تیک = آلارم فعال. تغییرات از شروعِ ضبطِ بعدی اعمال می\u200Cشود.", "Tick = alarm enabled. Changes take effect at the next recording start.") };
            t.Controls.Add(note, 0, t.RowCount); t.SetColumnSpan(note, 3); t.RowCount++;

            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Anchor = AnchorStyles.Right };
            var send = new Button { Text = L.T("ارسال به دستگاه", "Send to device"), AutoSize = true };
            var cancel = new Button { Text = L.T("انصراف", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            // When Build fails, DialogResult stays unset, so the dialog stays open and the user
            // can correct the limits.
            send.Click += (s, e) => { if (Build()) DialogResult = DialogResult.OK; };
            buttons.Controls.Add(send); buttons.Controls.Add(cancel);
            t.Controls.Add(buttons, 0, t.RowCount); t.SetColumnSpan(buttons, 3); t.RowCount++;

            Controls.Add(t);
            CancelButton = cancel;
        }

        /// <summary>
        /// Value is clamped before it is assigned, because NumericUpDown throws when Value lies
        /// outside Minimum..Maximum; for example, a stored high limit of 150 °C is shown as 120.
        /// Controls with decimal places step by 0.5, the others by 1.
        /// </summary>
        static NumericUpDown Num(decimal min, decimal max, int dec, decimal val)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = dec,
                Increment = dec > 0 ? 0.5m : 1, Value = Math.Max(min, Math.Min(max, val)), Width = 110 };
        }

        // Appends "label [checkbox?] control" as one aligned row of the table.
        static void Row(TableLayoutPanel t, string label, CheckBox cb, Control c)
        {
            int row = t.RowCount;
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(0, 6, 0, 0) }, 0, row);
            if (cb != null) t.Controls.Add(cb, 1, row);
            t.Controls.Add(c, 2, row);
            // RowCount is raised after the controls are added, so the next Row call, the note and
            // the button row each land below this row.
            t.RowCount = row + 1;
        }

        bool Build()
        {
            // The order check runs only when both temperature alarms are ticked, and equal limits
            // are rejected too, for example low 5.0 with high 5.0.
            if (cHi.Checked && cLo.Checked && nLo.Value >= nHi.Value)
            { MessageBox.Show(this, L.T("حدِ پایین باید کمتر از حدِ بالا باشد", "Low limit must be below high limit"), Text); return false; }

            // The field order is fixed: interval, delay, days, then the high and low temperature
            // through Proto.Put16, then one byte each for high humidity, low humidity, advertising
            // interval and unit.
            var b = new List<byte>();
            Proto.Put16(b, (int)nInt.Value);
            Proto.Put16(b, (int)nDelay.Value);
            Proto.Put16(b, (int)cbDays.SelectedItem);
            // A disabled temperature limit is sent as a fixed value instead of a converted
            // temperature: 32767 for the high limit and -32767 for the low limit, the values
            // ParseParams reads as unset.
            Proto.Put16(b, cHi.Checked ? Proto.CToF10((double)nHi.Value) : 32767);
            Proto.Put16(b, cLo.Checked ? Proto.CToF10((double)nLo.Value) : -32767);
            b.Add(cHH.Checked ? (byte)nHH.Value : (byte)0xFF);
            b.Add(cLH.Checked ? (byte)nLH.Value : (byte)0xFF);
            b.Add((byte)nAdv.Value);
            // The unit byte is the combo index: 0 for °C and 1 for °F.
            b.Add((byte)cbUnit.SelectedIndex);
            Result = b.ToArray();
            return true;
        }
    }
}
