// Test helpers: a UI thread per test, message pumping, private members by reflection, answers for
// the program's dialogs, simulated loggers for the Bluetooth stand-in, and a clean app folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiviVo;

namespace MiviVo.Tests
{
    static class Kit
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Docs = Path.Combine(Home, "RendaLix Logger");
        public static readonly string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalroDex");

        // Mono's WinForms posts every synchronization context's work to the thread that made the
        // first one, so all UI tests share one STA thread.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Kit()
        {
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var a in work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs body on the UI thread after wiping the program's folders and language,
        /// and rethrows what it threw.</summary>
        public static void OnUi(Action body)
        {
            foreach (var d in new[] { Docs, Conf }) if (Directory.Exists(d)) Directory.Delete(d, true);
            L.Cur = Lang.En;
            Exception err = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { body(); } catch (Exception e) { err = e; }
                finally
                {
                    if (timer != null) timer.Dispose();
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    done.Set();
                }
            });
            done.Wait();
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static void Until(Func<bool> done, int ms = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + ms + " ms");
                Application.DoEvents(); Thread.Sleep(10);
            }
        }
        public static void Pump(int ms) { var end = DateTime.Now.AddMilliseconds(ms); Until(() => DateTime.Now > end, ms + 1000); }

        public static T F<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            { var f = t.GetField(name, All); if (f != null) return (T)f.GetValue(o); }
            throw new MissingFieldException(name);
        }
        public static void Set(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }

        /// <summary>Calls a private method; a returned Task is pumped to its end.</summary>
        public static object Call(object o, string name, params object[] args)
        {
            var m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            object r;
            try { r = m.Invoke(o, args); } catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            if (r is Task task) { Until(() => task.IsCompleted, 60000); task.GetAwaiter().GetResult(); }
            return r;
        }

        public static T Done<T>(Task<T> t) { Until(() => t.IsCompleted, 60000); return t.Result; }

        public static IEnumerable<Control> Tree(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Tree));
        public static Button Btn(Control root, string text) => Tree(root).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&&", "&").Contains(text))
            ?? throw new InvalidOperationException("no button " + text + " in: " + string.Join("|", Tree(root).OfType<Button>().Select(b => b.Text)));
        /// <summary>Clicks a button and pumps until the form is no longer busy.</summary>
        public static void Click(Form f, string text)
        {
            Btn(f, text).PerformClick();
            Pump(50);
            Until(() => !F<bool>(f, "busy"), 60000);
        }

        /// <summary>Texts of every dialog seen since the last Answer call.</summary>
        public static readonly List<string> Seen = new List<string>();
        static readonly Queue<object> answers = new Queue<object>();
        static System.Windows.Forms.Timer timer;
        /// <summary>Queues answers for the dialogs to come: a button's text for a message box
        /// ("Yes", "No", "OK"), the text to type into a prompt (null cancels), or an action that
        /// handles the dialog form itself. A message box with no queued answer gets its first
        /// button.</summary>
        public static void Answer(params object[] a)
        {
            Seen.Clear(); answers.Clear();
            foreach (var x in a) answers.Enqueue(x);
            if (timer != null) timer.Dispose();
            timer = new System.Windows.Forms.Timer { Interval = 40 };
            timer.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
                if (f == null) return;
                var text = f.GetType().GetField("msgbox_text", All)?.GetValue(f) as string;
                object ans = answers.Count > 0 ? answers.Dequeue() : null;
                if (text != null)
                {
                    Seen.Add(text);
                    var bs = F<Button[]>(f, "buttons").Where(b => b != null).ToList();
                    (bs.FirstOrDefault(b => b.Text.Replace("&", "") == ans as string) ?? bs[0]).PerformClick();
                }
                else if (ans is Action<Form> act) { Seen.Add(f.Text); act(f); }
                else
                {
                    Seen.Add(f.Text);
                    var tb = Tree(f).OfType<TextBox>().First();
                    if (ans == null) { f.DialogResult = DialogResult.Cancel; return; }
                    tb.Text = (string)ans;
                    ((Button)f.AcceptButton).PerformClick();
                }
            };
            timer.Start();
        }

        /// <summary>Points the Bluetooth stand-in at a new file of simulated loggers.</summary>
        public static void Sim(params string[] loggers)
        {
            string p = Path.Combine(Path.GetTempPath(), "ble-sim-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(p, loggers);
            Environment.SetEnvironmentVariable("BLE_SIM", p);
        }

        /// <summary>A shown main window, with the handle the Bluetooth events need.</summary>
        public static MainForm Main()
        {
            var f = new MainForm(false);
            f.Show();
            Pump(100);
            return f;
        }
    }
}
