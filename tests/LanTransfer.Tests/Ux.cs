using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanTransfer.Tests
{
    /// <summary>
    /// Test helpers: a fresh settings folder, the main window as Program.Main opens it, calls into
    /// its private members, and a driver that answers the modal dialogs the form opens.
    /// </summary>
    static class Ux
    {
        public static string NewDir(string name = "d")
        {
            string d = Path.Combine(Path.GetTempPath(), "lt_tests", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Points Cfg.Dir at a fresh folder and opens the main window.</summary>
        public static MainForm Open(string cfgDir = null)
        {
            Cfg.Dir = cfgDir ?? NewDir("cfg");
            MainForm f = new MainForm();
            f.Show();
            Pump(300);
            return f;
        }

        public static object Call(object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static void Set(object o, string field, object v)
        {
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, v);
        }

        /// <summary>Runs the message loop for ms milliseconds, or until done() holds.</summary>
        public static bool Pump(int ms, Func<bool> done = null)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (done != null && done()) return true;
                Thread.Sleep(20);
            }
            return done == null;
        }

        /// <summary>
        /// Answers the next modal windows in turn: each step gets the newest visible form other than
        /// the main window, once that is not the one the step before had. Returns the
        /// titles and control texts it saw.
        /// </summary>
        public static List<string> Answer(params Action<Form>[] steps)
        {
            List<string> seen = new List<string>();
            Arm(steps, 0, seen, null);
            return seen;
        }

        // Mono does not tick a timer again while its handler runs, and a step may open a modal box
        // of its own, so each step gets a fresh timer, armed before the step runs.
        static void Arm(Action<Form>[] steps, int i, List<string> seen, Form last)
        {
            if (i >= steps.Length) return;
            var tm = new System.Windows.Forms.Timer { Interval = 150 };
            tm.Tick += (s, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(x => !(x is MainForm) && x.Visible);
                if (top == null || top == last) return;
                tm.Stop();
                tm.Dispose();
                seen.Add(top.Text + "|" + string.Join("|", All<Control>(top).Select(c => c.Text)));
                Arm(steps, i + 1, seen, top);
                steps[i](top);
            };
            tm.Start();
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T x in All<T>(c)) yield return x;
            }
        }

        /// <summary>Clicks the button with this text, whatever kind of button it is.</summary>
        public static void Click(Control root, string text)
        {
            Control b = All<Control>(root).First(c => c.Text == text && (c is IButtonControl));
            ((IButtonControl)b).PerformClick();
        }

        /// <summary>Closes a message box or dialog, as its close box would.</summary>
        public static void Dismiss(Form f)
        {
            f.Close();
        }
    }
}
