/*
 * Allows only one running instance through a named mutex. A second launch sets a named show event,
 * unless it was started with --tray, and then exits. The first instance builds the main form and
 * creates the show and exit events. A background thread waits on both events and uses BeginInvoke
 * to run ShowMain or ExitApp on the UI thread. Theme holds shared colours and embedded images, and
 * NavTabs keeps parallel lists of pages and buttons so selecting a page shows only that page and
 * highlights its button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MiviVo
{
    internal static class Program
    {
        public const string ShowEvent = "GalroDex.Show";
        public const string ExitEvent = "GalroDex.Exit";

        [STAThread]
        static void Main(string[] args)
        {
            // The --tray flag is matched without regard to case. It is passed to MainForm, and it
            // also stops a second instance from signalling the first.
            bool tray = Array.Exists(args, a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
            bool isNew;
            var mutex = new Mutex(true, "GalroDex.Single", out isNew);
            if (!isNew)
            {
                // If opening the show event throws, the error is ignored and the second launch
                // still returns.
                if (!tray)
                    try { EventWaitHandle.OpenExisting(ShowEvent).Set(); }
                    catch (Exception) { }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) =>
                MessageBox.Show(e.Exception.ToString(), "RendaLix Logger");

            var form = new MainForm(tray);
            // AutoReset means each Set wakes the listener exactly once. A repeated launch
            // therefore raises one ShowMain per signal.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
            var exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEvent);
            // IsBackground lets the process end when Application.Run returns, even while this
            // thread is still blocked in WaitAny.
            var listener = new Thread(() =>
            {
                var handles = new WaitHandle[] { show, exit };
                while (true)
                {
                    // WaitAny returns the index of the signalled handle: 0 is show and 1 is exit.
                    int i = WaitHandle.WaitAny(handles);
                    try
                    {
                        // The exit signal queues ExitApp and ends the loop. If BeginInvoke throws,
                        // as before the form's handle exists, that signal is dropped and the loop
                        // goes on waiting for later ones.
                        if (i == 0) form.BeginInvoke((Action)form.ShowMain);
                        else { form.BeginInvoke((Action)form.ExitApp); break; }
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true };
            listener.Start();

            Application.Run(form);
            // The mutex stays reachable until Run returns, so collection cannot release it while
            // the form is open.
            GC.KeepAlive(mutex);
        }
    }

    static class Theme
    {
        public static readonly Color Red = Color.FromArgb(200, 22, 30);
        public static readonly Color RedDark = Color.FromArgb(160, 16, 24);
        public static readonly Color RedSoft = Color.FromArgb(253, 234, 235);
        public static readonly Color Ink = Color.FromArgb(28, 28, 30);
        public static readonly Color Muted = Color.FromArgb(108, 112, 118);
        public static readonly Color Soft = Color.FromArgb(243, 244, 246);
        public static readonly Color Line = Color.FromArgb(222, 224, 228);
        public static readonly Color Blue = Color.FromArgb(40, 92, 200);
        public static readonly Color Purple = Color.FromArgb(150, 60, 200);
        public static readonly Color Green = Color.FromArgb(30, 140, 80);

        private static Image logo;
        private static Image stripes;
        private static Image Res(string name)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Returns null when no resource has that name.
            return s != null ? Image.FromStream(s) : null;
        }
        /// <summary>
        /// A non-null image is cached after the first access. A null result is not cached, so a
        /// missing resource is looked up again on every access.
        /// </summary>
        public static Image Logo { get { return logo ?? (logo = Res("logo.png")); } }
        public static Image Stripes { get { return stripes ?? (stripes = Res("stripes.png")); } }
        // Embedded logo as a base64 data URI.
        public static string LogoDataUri
        {
            get
            {
                // This re-reads the resource on every access and returns an empty string when it
                // is absent.
                var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
                if (s == null) return "";
                using (s)
                using (var ms = new System.IO.MemoryStream())
                {
                    s.CopyTo(ms);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }

    // Tab strip built from buttons: Add(title) returns a page panel that is
    // docked and shown only while its tab is selected.
    class NavTabs : Panel
    {
        private readonly FlowLayoutPanel bar;
        private readonly Panel host;
        /// <summary>
        /// pages and btns are parallel: the button at index i selects the page at index i.
        /// </summary>
        private readonly List<Panel> pages = new List<Panel>();
        private readonly List<Button> btns = new List<Button>();
        private Panel sel;

        public NavTabs()
        {
            Dock = DockStyle.Fill;
            host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 12, 14, 10) };
            bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = Theme.Soft,
                Padding = new Padding(12, 6, 12, 0),
                WrapContents = false
            };
            var accent = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = Theme.Red };
            // The control added last docks first, so bar sits at the top, accent sits under it,
            // and host fills the remaining space.
            Controls.Add(host);
            Controls.Add(accent);
            Controls.Add(bar);
        }

        public Panel Add(string title)
        {
            var p = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.White };
            host.Controls.Add(p);

            var b = new Button
            {
                Text = title.Replace("&", "&&"),
                AutoSize = true,
                Height = 36,
                Margin = new Padding(0, 0, 4, 0),
                Padding = new Padding(16, 2, 16, 2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            // Each handler captures its own panel p, so each button selects its own page.
            b.Click += (s, e) => SelectedTab = p;
            bar.Controls.Add(b);

            pages.Add(p);
            btns.Add(b);
            // The first page added becomes selected automatically.
            if (sel == null) SelectedTab = p;
            return p;
        }

        public Panel SelectedTab
        {
            get { return sel; }
            set
            {
                // A value that is not in pages, including null, hides every page and leaves no
                // button highlighted.
                sel = value;
                for (int i = 0; i < pages.Count; i++)
                {
                    bool on = pages[i] == value;
                    pages[i].Visible = on;
                    btns[i].BackColor = on ? Theme.Red : Theme.Soft;
                    btns[i].ForeColor = on ? Color.White : Theme.Ink;
                    btns[i].FlatAppearance.MouseOverBackColor = on ? Theme.Red : Color.FromArgb(232, 233, 236);
                }
            }
        }

        public int SelectedIndex
        {
            // An index outside 0 to Count - 1 is ignored, so the selection does not change.
            set { if (value >= 0 && value < pages.Count) SelectedTab = pages[value]; }
        }
    }
}
