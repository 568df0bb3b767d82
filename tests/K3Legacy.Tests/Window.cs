// Test harness: the launcher's own window (LegacyForm) hosting an EngineSession on an STA thread,
// and an answerer that clicks the buttons of open K3Dialogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace K3Unified.Tests
{
    internal sealed class Window : IDisposable
    {
        public EngineSession E;
        public LegacyForm Form;
        public readonly string Data;
        // Labels clicked in an open K3Dialog, the first one present wins; "" closes it (its Esc answer).
        public volatile string[] Click = { "ตกลง" };
        // Texts for the dialog's text boxes, in order.
        public volatile string[] Fill = new string[0];
        // Every answered dialog: its title and texts.
        public readonly List<string> Said = new List<string>();
        readonly System.Threading.Timer answerer;
        readonly Thread ui;

        public Window(string server, string iniExtra)
        {
            Data = Kit.UseDataDir(server);
            if (iniExtra != null) File.AppendAllText(Path.Combine(Data, LegacyProfile.INI), iniExtra + "\n");
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(delegate ()
            {
                Form = new LegacyForm(LegacyProfile.Legacy(),
                    delegate (ServerProfile p, IEngineHost h) { E = new EngineSession(p, h, ""); return E; },
                    new ShellSettings(Path.Combine(Program.DataDir, LegacyProfile.INI)), "test");
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            if (!shown.WaitOne(30000)) throw new TimeoutException("window not shown");
            answerer = new System.Threading.Timer(delegate { try { Form.BeginInvoke(new Action(Answer)); } catch { } }, null, 150, 150);
        }

        public string Cfg(string key) { return LegacyProfile.Settings().Get(key, ""); }
        public void Do(Action a) { Form.Invoke(a); }
        public T Get<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public bool Until(Func<EngineSession, bool> cond, int ms) { return Kit.Wait(delegate { return Get(delegate { return cond(E); }); }, ms); }
        public string SaidAll { get { lock (Said) return string.Join("\n", Said.ToArray()); } }

        // The K3Dialogs open on this window's thread (hidden too: a minimized owner hides them).
        static List<K3Dialog> Dialogs()
        {
            List<K3Dialog> open = new List<K3Dialog>();
            foreach (Form f in Application.OpenForms)
                if (f is K3Dialog && !f.InvokeRequired) open.Add((K3Dialog)f);
            return open;
        }

        void Answer()
        {
            foreach (K3Dialog d in Dialogs())
            {
                string text = d.Text;
                List<TextBox> boxes = new List<TextBox>();
                Dictionary<string, K3Button> buttons = new Dictionary<string, K3Button>();
                foreach (Control c in d.Controls)
                {
                    if (c is Label) text += "\n" + c.Text;
                    if (c is TextBox) boxes.Add((TextBox)c);
                    if (c is K3Button && c.Enabled) buttons[c.Text] = (K3Button)c;
                }
                foreach (string label in Click)
                {
                    if (label.Length > 0 && !buttons.ContainsKey(label)) continue;
                    lock (Said) Said.Add(text);
                    for (int i = 0; i < boxes.Count && i < Fill.Length; i++) boxes[i].Text = Fill[i];
                    if (label.Length == 0) d.Close(); else buttons[label].PerformClick();
                    return;
                }
            }
        }

        public void Dispose()
        {
            answerer.Dispose();
            // A dialog a failed test left open is closed with its window.
            try { Do(delegate { foreach (K3Dialog d in Dialogs()) d.Close(); Form.Close(); }); } catch { }
            ui.Join(10000);
        }
    }
}
