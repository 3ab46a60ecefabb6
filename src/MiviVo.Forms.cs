/*
 * Custom-painted WinForms controls and dialog helpers that share one look and switch between
 * right-to-left and left-to-right drawing. DeviceView scales an embedded device picture to fit and
 * paints the latest reading, the alarm mark and a glowing LED over it at fixed fractions of the
 * picture. InfoRows and DeviceRows keep their rows in public lists that are painted in
 * fixed-height bands, and DeviceRows turns clicks into address events by mapping the click's Y to
 * a row index. Callers push new data through Show or Set, or fill Items and invalidate, and the
 * next paint redraws everything from the stored state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiviVo
{
    /// <summary>The live logger as drawn on device: LCD plus status LEDs.</summary>
    internal class DeviceView : Control
    {
        /// <summary>
        /// Loaded at most once per process and shared by every DeviceView; if the resource is
        /// missing it stays null and the lookup is retried on each access.
        /// </summary>
        private static Image pic;
        public bool Live;
        public double Temp;
        public bool Fahr;
        public bool Alarm;
        /// <summary>
        /// -1 marks a missing humidity, which OnPaint shows as "--" instead of a percentage.
        /// </summary>
        public int Hum = -1;

        /// <summary>
        /// These rectangles and points are fractions of the drawn picture's width and height, not
        /// pixels, and the scale delegate in OnPaint converts them.
        /// </summary>
        static readonly RectangleF Digits = new RectangleF(0.42f, 0.428f, 0.465f, 0.195f);
        static readonly RectangleF Check = new RectangleF(0.13f, 0.435f, 0.19f, 0.095f);
        static readonly PointF LedOk = new PointF(0.126f, 0.347f);
        static readonly PointF LedAlarm = new PointF(0.259f, 0.347f);
        static readonly Color LcdBg = Color.FromArgb(65, 66, 69);
        static readonly Color LcdInk = Color.FromArgb(22, 22, 24);

        static Image Pic
        {
            get
            {
                if (pic == null)
                {
                    // The resource is looked up by its exact manifest name, so a renamed or
                    // differently namespaced resource yields a null stream and only the blank
                    // background is drawn.
                    System.IO.Stream s = System.Reflection.Assembly
                        .GetExecutingAssembly().GetManifestResourceStream("device.png");
                    if (s != null) pic = Image.FromStream(s);
                }
                return pic;
            }
        }

        public DeviceView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void Show(AdvInfo a, bool alarm)
        {
            // When the argument is null, not a logger, or has no data, the previous Temp, Hum and
            // Alarm values are kept but not drawn, because OnPaint stops after the picture when
            // Live is false.
            Live = a != null && a.IsLogger && a.HasData;
            if (Live)
            {
                Temp = a.Temp;
                Fahr = a.Fahr;
                Hum = a.Hum;
                Alarm = alarm;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Image img = Pic;
            if (img == null) return;
            // Fits the picture inside the control with a 4-pixel margin on each side while keeping
            // its aspect ratio; for a 408x208 control and a 400x200 picture, sc = min(400/400,
            // 200/200) = 1, and then x0 = 4 and y0 = 4 centre the picture.
            float sc = Math.Min((Width - 8f) / img.Width, (Height - 8f) / img.Height);
            float w = img.Width * sc, h = img.Height * sc;
            float x0 = (Width - w) / 2f, y0 = (Height - h) / 2f;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(img, x0, y0, w, h);
            if (!Live) return;

            // Maps a fractional rectangle onto the drawn picture; with the numbers above, Digits
            // becomes x = 4 + 0.42*400 = 172, y = 4 + 0.428*200 = 89.6, width 186 and height 39.
            Func<RectangleF, RectangleF> scale = delegate(RectangleF f)
                { return new RectangleF(x0 + f.X * w, y0 + f.Y * h, f.Width * w, f.Height * h); };

            RectangleF lcd = scale(Digits);
            // Painting the LCD background first hides the digits printed in the picture, so only
            // the live values show.
            using (SolidBrush bg = new SolidBrush(LcdBg)) g.FillRectangle(bg, lcd);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush ink = new SolidBrush(LcdInk))
            {
                // Font sizes follow the LCD height in pixels but have a floor; a 39-pixel LCD
                // gives a big font of 14.04 px, and very small controls fall back to the 8, 7 and
                // 6 px minimums.
                using (Font big = new Font("Bahnschrift", Math.Max(8f, lcd.Height * 0.36f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font small = new Font("Bahnschrift", Math.Max(7f, lcd.Height * 0.25f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font unit = new Font("Bahnschrift", Math.Max(6f, lcd.Height * 0.13f), FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    StringFormat far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                    // The right 12% of the LCD holds the unit letter, so the temperature is
                    // right-aligned just left of it, and the humidity line gives up only 40% of
                    // that strip.
                    float unitW = lcd.Width * 0.12f;
                    RectangleF tempR = new RectangleF(lcd.X, lcd.Y, lcd.Width - unitW, lcd.Height * 0.55f);
                    // Invariant culture keeps a dot as the decimal separator whatever the user's
                    // regional settings are.
                    g.DrawString(Temp.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), big, ink, tempR, far);
                    g.DrawString(Fahr ? "F" : "C", unit, ink, new RectangleF(lcd.Right - unitW, lcd.Y + lcd.Height * 0.08f, unitW, lcd.Height * 0.2f), new StringFormat { Alignment = StringAlignment.Center });

                    RectangleF humR = new RectangleF(lcd.X, lcd.Y + lcd.Height * 0.55f, lcd.Width - unitW * 0.4f, lcd.Height * 0.42f);
                    g.DrawString(Hum >= 0 ? Hum + " %" : "--", small, ink, humR, far);
                }
            }

            if (Alarm)
            {
                RectangleF ch = scale(Check);
                using (SolidBrush bg = new SolidBrush(LcdBg)) g.FillRectangle(bg, ch);
                using (Font head = new Font("Segoe UI", Math.Max(8f, ch.Height * 0.8f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush ink = new SolidBrush(LcdInk))
                    g.DrawString("!", head, ink, ch, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            }

            // Only one LED glows: red at the alarm position when Alarm is set, otherwise green at
            // the OK position.
            PointF led = Alarm ? LedAlarm : LedOk;
            Color lit = Alarm ? Color.FromArgb(255, 40, 40) : Color.FromArgb(40, 230, 60);
            // The glow radius is 5% of the drawn picture width with a 4-pixel minimum, so a
            // 400-pixel-wide picture gets a radius of 20.
            float lx = x0 + led.X * w, ly = y0 + led.Y * h, d = Math.Max(4f, w * 0.05f);
            using (System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath())
            {
                p.AddEllipse(lx - d, ly - d, 2 * d, 2 * d);
                using (System.Drawing.Drawing2D.PathGradientBrush b = new System.Drawing.Drawing2D.PathGradientBrush(p))
                {
                    // The path gradient fades from a semi-transparent centre to fully transparent
                    // edges, giving a soft glow.
                    b.CenterColor = Color.FromArgb(170, lit);
                    b.SurroundColors = new Color[] { Color.FromArgb(0, lit) };
                    g.FillPath(b, p);
                }
            }
        }
    }

    /// <summary>Two-column read-only rows (label right, value left) in RTL.</summary>
    internal class InfoRows : Control
    {
        /// <summary>
        /// Each entry is one row; index 0 is the label and index 1 is the value, so every row needs
        /// at least two strings or OnPaint throws.
        /// </summary>
        public readonly List<string[]> Rows = new List<string[]>();
        const int RowH = 36;

        public InfoRows()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void Set(params string[][] rows)
        {
            Rows.Clear();
            Rows.AddRange(rows);
            // The control resizes itself to fit its rows, for example 3 rows give 36*3 + 2 = 110
            // pixels, and the extra 2 pixels leave room for the last separator.
            Height = RowH * rows.Length + 2;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (Font lf = new Font("Segoe UI", 10.5f))
            using (Font vf = new Font("Segoe UI Semibold", 13f))
            using (SolidBrush lb = new SolidBrush(Theme.Muted))
            using (SolidBrush vb = new SolidBrush(Theme.Ink))
            using (Pen line = new Pen(Theme.Line))
            {
                // In a right-to-left build each line must run right-to-left
                // (the form's RightToLeft alone leaves a left-aligned line).
                StringFormat labelFormat = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Near };
                StringFormat valueFormat = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far };
                if (L.Rtl)
                {
                    labelFormat.FormatFlags = StringFormatFlags.DirectionRightToLeft;
                    valueFormat.FormatFlags = StringFormatFlags.DirectionRightToLeft;
                }
                for (int i = 0; i < Rows.Count; i++)
                {
                    RectangleF r = new RectangleF(8, i * RowH, Width - 16, RowH);
                    // Both strings are drawn in the same full-width rectangle; with opposite
                    // alignments the label sits at the reading-start side and the value at the
                    // reading-end side.
                    g.DrawString(Rows[i][0], lf, lb, r, labelFormat);
                    g.DrawString(Rows[i][1], vf, vb, r, valueFormat);
                    // The separator sits on the last pixel row of each band, just above the next
                    // row.
                    g.DrawLine(line, 4, (i + 1) * RowH - 1, Width - 4, (i + 1) * RowH - 1);
                }
            }
        }
    }

    /// <summary>Detected-devices picker: clickable rows, double-click opens.</summary>
    internal class DeviceRows : Control
    {
        public class Item
        {
            public ulong Addr;
            public int No;
            public string Name, Serial;
            /// <summary>
            /// Connected, Usb, Live and Fresh decide the status text and colours in OnPaint, and
            /// Selected adds the highlighted background.
            /// </summary>
            public bool Connected, Live, Fresh, Selected, Usb;
        }

        /// <summary>
        /// Callers fill and change this list directly, so they must call Invalidate to see the
        /// change and keep it unchanged while a paint or a click is running.
        /// </summary>
        public readonly List<Item> Items = new List<Item>();
        const int RowH = 46;
        public event Action<ulong> Picked;   // single click
        public event Action<ulong> Opened;   // double click
        public event Action<ulong> Edit;     // right click -> edit

        public DeviceRows()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Row index is the integer quotient of Y by the row height, so Y = 95 gives row 2; a click
        /// below the last row returns -1 and is ignored.
        /// </summary>
        int Hit(Point p)
        {
            int i = p.Y / RowH;
            return (i >= 0 && i < Items.Count) ? i : -1;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            if (i < 0) return;
            // A right click never falls back to Picked, even when no Edit handler is attached.
            if (e.Button == MouseButtons.Right && Edit != null) Edit(Items[i].Addr);
            else if (e.Button != MouseButtons.Right && Picked != null) Picked(Items[i].Addr);
        }

        /// <summary>
        /// In WinForms the first click of a double click has already raised MouseClick, so Picked
        /// fires before Opened.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int i = Hit(e.Location);
            if (i >= 0 && Opened != null) Opened(Items[i].Addr);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Both alignments are relative to the reading direction, so one row
            // renders correctly for a Farsi (RTL) and English (LTR) build alike.
            StringFormat left = new StringFormat { Alignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            StringFormat right = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap };
            if (L.Rtl) { left.FormatFlags |= StringFormatFlags.DirectionRightToLeft; right.FormatFlags |= StringFormatFlags.DirectionRightToLeft; }
            using (Font st = new Font("Segoe UI Semibold", 9.5f))
            using (Font sl = new Font("Segoe UI", 8.5f))
            using (SolidBrush ink = new SolidBrush(Theme.Ink))
            using (SolidBrush muted = new SolidBrush(Theme.Muted))
            using (SolidBrush green = new SolidBrush(Theme.Green))
            using (SolidBrush red = new SolidBrush(Theme.RedSoft))
            {
                // An empty list shows a single muted hint line instead of rows.
                if (Items.Count == 0)
                {
                    g.DrawString(L.T("هنوز دستگاهی پیدا نشده", "No device found yet"), sl, muted,
                        new RectangleF(8, 8, Width - 16, 30), left);
                    return;
                }
                for (int n = 0; n < Items.Count; n++)
                {
                    Item it = Items[n];
                    float y = n * RowH;
                    if (it.Selected)
                        g.FillRectangle(red, 0, y, Width, RowH - 3);

                    RectangleF r1 = new RectangleF(8, y + 4, Width - 16, 20);
                    RectangleF r2 = new RectangleF(8, y + 23, Width - 16, 18);
                    // Status precedence is Connected, then USB, then Live, then In range, then Out
                    // of range, so a connected device never shows as USB or Live.
                    string status = it.Connected ? ("● " + L.T("متصل", "Connected"))
                                  : it.Usb ? "🔌 USB"
                                  : it.Live ? ("● " + L.T("زنده", "Live"))
                                  : it.Fresh ? L.T("در محدوده", "In range")
                                  : L.T("خارج از دسترس", "Out of range");
                    // The serial line is dark only for devices that are in range or connected, and
                    // all others are muted.
                    g.DrawString(it.No + ".  " + it.Serial, st, it.Fresh || it.Connected ? ink : muted, r1, left);
                    g.DrawString(it.Name, sl, muted, r2, left);
                    g.DrawString(status, sl, it.Connected || it.Live || it.Usb ? green : muted, r2, right);
                    // Active devices (connected, live or USB) get a 4-pixel green bar along the
                    // bottom of their row, and the rest get a thin separator line.
                    if (it.Connected || it.Live || it.Usb) g.FillRectangle(green, 0, y + RowH - 5, Width, 4);
                    else using (Pen line = new Pen(Theme.Line)) g.DrawLine(line, 4, y + RowH - 2, Width - 4, y + RowH - 2);
                }
            }
        }
    }

    /// <summary>Small WinForms helpers so the forms share one look.</summary>
    internal static class Ui
    {
        public static void Rtl(Form f)
        {
            f.RightToLeft = L.Rtl ? RightToLeft.Yes : RightToLeft.No;
            // RightToLeftLayout mirrors the form's layout only together with RightToLeft.Yes, so
            // both are set from the same flag.
            f.RightToLeftLayout = L.Rtl;
            f.Font = new Font("Segoe UI", 10f);
        }

        /// <summary>A plain single-line prompt. Returns the typed text, or null on cancel.
        /// <c>validate</c> may refuse a value; the dialog stays open until it is valid.</summary>
        public static string Prompt(IWin32Window owner, string title, string label, string def, Func<string, string> validate)
        {
            using (Form f = new Form())
            {
                Rtl(f);
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(420, 150);
                f.ShowInTaskbar = false;

                Label lab = new Label { Text = label, Left = 14, Top = 12, Width = 392, Height = 40 };
                TextBox tb = new TextBox { Text = def ?? "", Left = 14, Top = 56, Width = 392 };
                Button ok = new Button { Text = L.T("تأیید", "OK"), Left = 230, Top = 100, Width = 84, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = L.T("انصراف", "Cancel"), Left = 322, Top = 100, Width = 84, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { lab, tb, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.FormClosing += delegate (object s, FormClosingEventArgs e)
                {
                    // Only an OK close is validated; Cancel, Esc or the close box shut the dialog
                    // without calling validate.
                    if (f.DialogResult != DialogResult.OK || validate == null) return;
                    // A null return accepts the text, and any other string is shown to the user as
                    // the reason for refusing it.
                    string msg = validate(tb.Text);
                    // Cancelling the close keeps the modal loop running, so ShowDialog does not
                    // return and the user can correct the text.
                    if (msg != null) { MessageBox.Show(f, msg, title); e.Cancel = true; }
                };
                // The text is read while still inside the using block, before the form and its
                // TextBox are disposed.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
