using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LS25Bruecke
{
    /// <summary>Programmstart: eine Instanz je Benutzer, Datenordner, Deinstallation.</summary>
    internal static class Programm
    {
        /// <summary>Namensanfang der Mutex und der Ereignisse, über die sich Programmstarts verständigen.</summary>
        public static string Kennung
        {
            get { return "LS25-Bruecke-" + Environment.UserName; }
        }

        // LS25_BRUECKE_DATEN ersetzt den Datenordner (z.B. für Tests)
        public static string DatenOrdner
        {
            get
            {
                string ordner = Environment.GetEnvironmentVariable("LS25_BRUECKE_DATEN");
                if (!string.IsNullOrEmpty(ordner)) return ordner;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LS25-Bruecke");
            }
        }

        public static string AppOrdner
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(DatenOrdner);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Array.IndexOf(args, "--deinstallieren") >= 0) { Deinstallieren(); return; }

            bool erste;
            Mutex einmal = new Mutex(true, Kennung, out erste);
            if (!erste)
            {
                // Läuft schon: dort das Fenster zeigen lassen
                try { using (var zeigen = EventWaitHandle.OpenExisting(Kennung + "-Zeigen")) zeigen.Set(); } catch { }
                return;
            }
            Application.Run(new Hauptfenster(Array.IndexOf(args, "--hintergrund") >= 0));
            einmal.ReleaseMutex();
        }

        // Nur eine installierte Kopie (mit Markierungsdatei) wird entfernt; der Datenordner bleibt
        private static void Deinstallieren()
        {
            if (!File.Exists(Path.Combine(AppOrdner, "ls25-bruecke-installation.txt"))) return;
            if (MessageBox.Show("LS25-Brücke von diesem PC entfernen?\n\nEinstellungen und Protokoll bleiben im Datenordner erhalten:\n" + DatenOrdner,
                "LS25-Brücke", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Eine laufende Brücke beenden und warten, bis sie ihre Mutex freigibt
            try { using (var beenden = EventWaitHandle.OpenExisting(Kennung + "-Beenden")) beenden.Set(); } catch { }
            try
            {
                using (var einmal = new Mutex(false, Kennung))
                {
                    try { if (einmal.WaitOne(15000)) einmal.ReleaseMutex(); }
                    catch (AbandonedMutexException) { einmal.ReleaseMutex(); }
                }
            }
            catch { }
            try { Hauptfenster.AutostartSetzen(false); } catch { }

            // Die laufende exe lässt sich unter Windows nicht löschen: alles andere so weit wie möglich
            foreach (string datei in Directory.GetFiles(AppOrdner, "*", SearchOption.AllDirectories))
                try { File.Delete(datei); } catch { }
            try { Directory.Delete(AppOrdner, true); } catch { }
            MessageBox.Show("LS25-Brücke wurde deinstalliert.", "LS25-Brücke", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Beschreibt, wohin eine Adresse in der Leitstelle führt. warnung ist true, wenn die Zeile
        /// als Warnung (gelb) erscheinen soll.
        /// </summary>
        public static string LeitstelleBeschreibung(string adresse, out bool warnung)
        {
            warnung = true;
            adresse = (adresse ?? "").Trim();
            if (adresse == "") return "";
            Uri ziel;
            if (!Uri.TryCreate(adresse, UriKind.Absolute, out ziel) || (ziel.Scheme != "http" && ziel.Scheme != "https"))
                return "Keine gültige Adresse – sie muss mit https:// beginnen";
            var m = Regex.Match(ziel.AbsolutePath, "^/l/([^/]+)");
            if (!m.Success) return "Führt zur Startseite von " + ziel.Host + ", nicht zu einer bestimmten Leitstelle";
            warnung = false;
            return "Leitstelle \"" + Uri.UnescapeDataString(m.Groups[1].Value) + "\" auf " + ziel.Host;
        }
    }
}
