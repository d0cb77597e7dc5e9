using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LS25Bruecke.Tests
{
    /// <summary>Startet das Programm wie ein Benutzer: Programm.Main (oder dessen Application.Run) auf dem UI-Thread der Tests.</summary>
    internal sealed class Lauf : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        public Hauptfenster Fenster;

        // Ein einziger UI-Thread für alle Läufe: Mono-WinForms verliert nach dem Ende des ersten
        // UI-Threads mitunter das Ende der Nachrichtenschleife eines späteren (nach einer Meldung).
        private static readonly BlockingCollection<Action> auftraege = new BlockingCollection<Action>();
        private static Thread ui;
        private readonly ManualResetEvent fertig = new ManualResetEvent(false);
        private Exception fehler;

        /// <summary>Wie Programm.Main es tut: Application.Run(new Hauptfenster(hintergrund)).</summary>
        public Lauf(bool hintergrund = false)
        {
            Starten(() => { Fenster = new Hauptfenster(hintergrund); Application.Run(Fenster); });
            Warten(() => (Fenster != null && Fenster.IsHandleCreated) || Beendet, "Hauptfenster");
            Assert.Null(fehler);
        }

        /// <summary>Programm.Main selbst; das Fenster ist erst zu finden, wenn es sichtbar ist.</summary>
        public Lauf(string[] args)
        {
            // Die Mutex eines früheren Programm.Main im selben Prozess besteht, bis der GC sie einsammelt
            Warten(() => { GC.Collect(); GC.WaitForPendingFinalizers(); bool frei; using (new Mutex(false, Programm.Kennung, out frei)) return frei; }, "Mutex frei");
            Starten(() => Programm.Main(args));
        }

        private void Starten(Action lauf)
        {
            lock (auftraege)
            {
                if (ui == null)
                {
                    ui = new Thread(() => { foreach (Action auftrag in auftraege.GetConsumingEnumerable()) auftrag(); }) { IsBackground = true };
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                }
            }
            auftraege.Add(() =>
            {
                try { lauf(); }
                catch (Exception e) { fehler = e; }
                finally { fertig.Set(); }
            });
        }

        public bool Beendet
        {
            get { return fertig.WaitOne(0); }
        }

        public bool Sichtbar()
        {
            Fenster = Fenster ?? Application.OpenForms.OfType<Hauptfenster>().FirstOrDefault();
            return Fenster != null && Im(() => Fenster.Visible);
        }

        /// <summary>Ein neuer leerer Datenordner, über LS25_BRUECKE_DATEN eingestellt, mit Einstellungen (JSON) oder ohne.</summary>
        public static string Daten(string json)
        {
            string ordner = Path.Combine(Path.GetTempPath(), "ls25-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            if (json != null) File.WriteAllText(Path.Combine(ordner, "bruecke.json"), json);
            Environment.SetEnvironmentVariable("LS25_BRUECKE_DATEN", ordner);
            Environment.SetEnvironmentVariable("LS25_BRUECKE_ALT_SUCHE", "0");
            Environment.SetEnvironmentVariable("LS25_BRUECKE_TESTSEITE", null);
            Environment.SetEnvironmentVariable("STUB_PROTOKOLL", Path.Combine(ordner, "stubs.txt"));
            return ordner;
        }

        public static void Warten(Func<bool> bedingung, string was, int sekunden = 20)
        {
            var ende = DateTime.Now.AddSeconds(sekunden);
            while (DateTime.Now < ende)
            {
                try { if (bedingung()) return; } catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            Assert.Fail("Nicht eingetreten: " + was);
        }

        public T Im<T>(Func<T> f)
        {
            return (T)Fenster.Invoke(f);
        }

        public void Im(Action a)
        {
            Fenster.Invoke(a);
        }

        public object Feld(string name)
        {
            return Im(() => typeof(Hauptfenster).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fenster));
        }

        public T Element<T>(string name) where T : Control
        {
            return (T)Feld(name);
        }

        public object Aufruf(string name, params object[] werte)
        {
            return Im(() => typeof(Hauptfenster).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Fenster, werte));
        }

        /// <summary>Wert und Unterzeile einer Statuskarte.</summary>
        public string Karte(string name)
        {
            object karte = Feld(name);
            Func<string, string> lesen = n => (string)typeof(Karte).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(karte);
            return Im(() => lesen("wert") + " | " + lesen("unter"));
        }

        public void Klicken(Control element)
        {
            Im(() =>
            {
                var link = element as LinkLabel;
                if (link == null) ((Button)element).PerformClick();
                else typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            });
        }

        public void Menue(string text)
        {
            var tray = (NotifyIcon)Feld("tray");
            Im(() => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
        }

        public bool Laeuft
        {
            get { return Feld("kind") != null; }
        }

        /// <summary>Der Node-Prozess der Brücke, sobald er seine bruecke.pid geschrieben hat.</summary>
        public int BrueckePid()
        {
            string datei = Path.Combine(Programm.DatenOrdner, "bruecke.pid");
            Warten(() => File.Exists(datei) && File.ReadAllText(datei).Trim() != "", "bruecke.pid");
            return int.Parse(File.ReadAllText(datei).Trim());
        }

        /// <summary>Beantwortet den nächsten Dialog (Meldung oder eigenes Fenster) mit der Aktion.</summary>
        public static void Dialog(Func<Form, bool> welcher, Action<Form> aktion)
        {
            Form dialog = null;
            // Erst wenn der Dialog modal läuft, schließt ihn ein DialogResult
            Warten(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => welcher(f) && f.Visible && f.Modal)) != null, "Dialog");
            dialog.Invoke(new Action(() => aktion(dialog)));
        }

        public static bool IstMeldung(Form f)
        {
            return f.GetType().Name == "MessageBoxForm";
        }

        public static string StubProtokoll()
        {
            string datei = Environment.GetEnvironmentVariable("STUB_PROTOKOLL");
            return File.Exists(datei) ? File.ReadAllText(datei) : "";
        }

        // In der Domäne der Kopie: Programm.Main("--deinstallieren"), jede Meldung mit Ja/OK beantwortet
        public static void DeinstallierenMitJa()
        {
            var antworten = new System.Windows.Forms.Timer { Interval = 200 };
            antworten.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => IstMeldung(f) && f.Visible && f.Modal).ToArray())
                    f.DialogResult = DialogResult.Yes;
            };
            antworten.Start();
            Programm.Main(new[] { "--deinstallieren" });
            antworten.Dispose();
        }

        /// <summary>
        /// Nach einem Ende ohne Beenden-Signal (Menü "Beenden") wartet der Horcher des Fensters
        /// noch auf die benannten Ereignisse; ein Signal beendet ihn, sonst nähme er späteren
        /// Tests ihr Signal ab.
        /// </summary>
        public static void HorcherBeenden()
        {
            using (var beenden = EventWaitHandle.OpenExisting(Programm.Kennung + "-Beenden")) beenden.Set();
            Thread.Sleep(500);
        }

        // Andere Programmstarts (und die Deinstallation) beenden das Programm über dieses Ereignis
        public void Dispose()
        {
            if (Beendet) return;
            using (var beenden = EventWaitHandle.OpenExisting(Programm.Kennung + "-Beenden")) beenden.Set();
            Assert.True(fertig.WaitOne(20000), "Programm endet nicht");
        }
    }

    /// <summary>Der Stand-in der Leitstelle aus stubs/leitstelle auf einem freien Port.</summary>
    internal sealed class Leitstelle : IDisposable
    {
        public readonly int Port;
        private readonly Process node;

        public Leitstelle(string schluessel, int port = 0)
        {
            if (port == 0)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            }
            Port = port;
            node = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Lauf.Stubs, "leitstelle", "leitstelle.js") + "\" " + port + " " + schluessel)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            Assert.Contains("127.0.0.1:" + port, node.StandardOutput.ReadLine());
        }

        public string Adresse
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public void Dispose()
        {
            node.Kill();
            node.WaitForExit();
        }
    }
}
