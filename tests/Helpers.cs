using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PclInstaller;
using Xunit;

// The tests share the program's ini file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PclInstaller.Tests
{
    static class Stub
    {
        // Address of the stand-in server, from tests/run.sh.
        public static readonly string Url = Environment.GetEnvironmentVariable("PCL_STUB") ?? "http://127.0.0.1:8765";
        public const string ShareId = "5f3a9c2e7b10";

        // Points the program at the stand-in server; the named hosts answer 503.
        public static void Point(string failing = null)
        {
            File.Delete(Core.ConfigPath());
            // With failing "a" the override becomes Url + "/fail:a"; with null it is Url alone.
            Core.SetConfig("HostOverride", Url + (failing != null ? "/fail:" + failing : ""));
        }

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new folder.
            string d = Path.Combine(Path.GetTempPath(), "t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string StandInLog()
        {
            string p = Environment.GetEnvironmentVariable("STANDIN_LOG");
            // If STANDIN_LOG is unset, p is null, File.Exists returns false and the result is an
            // empty string.
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }
    }

    // Runs a body on an STA thread and answers every form that it opens through a callback.
    static class Ui
    {
        public static List<string> Run(Action body, Action<Form> answer)
        {
            List<string> seen = new List<string>();
            Exception error = null;
            Thread t = new Thread(delegate()
            {
                HashSet<Form> done = new HashSet<Form>();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 150;
                // Ticks fire only while the body runs a message loop on this thread, such as a
                // modal dialog; done keeps a form that stays open from being answered twice.
                timer.Tick += delegate
                {
                    // OpenForms is copied first because answer may open or close forms during the
                    // loop.
                    foreach (Form f in ToList(Application.OpenForms))
                        if (f.Visible && done.Add(f)) { seen.Add(f.GetType().Name); answer(f); }
                };
                timer.Start();
                try { body(); } catch (Exception ex) { error = ex; }
                timer.Stop();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(60000), "the forms were not answered in time: " + string.Join(", ", seen));
            if (error != null) throw new Exception("body failed", error);
            return seen;
        }

        static List<Form> ToList(FormCollection c)
        {
            List<Form> l = new List<Form>();
            foreach (Form f in c) l.Add(f);
            return l;
        }

        public static void Click(Control parent, string text)
        {
            Button b = Find<Button>(parent, x => x.Text == text);
            if (b == null) throw new Exception("no button " + text + " on " + parent.GetType().Name);
            b.PerformClick();
        }

        // Closes a form a few seconds later, once the worker that asked has finished.
        public static void CloseLater(Form f)
        {
            System.Windows.Forms.Timer later = new System.Windows.Forms.Timer { Interval = 3000 };
            // Stopping first makes the close happen once.
            later.Tick += delegate { later.Stop(); f.Close(); };
            later.Start();
        }

        public static T Find<T>(Control parent, Predicate<T> match) where T : Control
        {
            // Only direct children are searched, so a button inside a nested panel is not found.
            foreach (Control c in parent.Controls)
                if (c is T && match((T)c)) return (T)c;
            return null;
        }
    }
}
