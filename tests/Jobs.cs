using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LS25Bruecke.Tests
{
    /// <summary>Je Aufgabe des Programms (../shared/jobs.md) ein kurzer Test, so wie ein Benutzer es startet.</summary>
    public class Jobs
    {
        private static string Einstellungen(string adresse, string schluessel, string mehr = "")
        {
            return "{\"leitstelle\":\"" + adresse + "\",\"schluessel\":\"" + schluessel + "\"" + mehr + "}";
        }

        [Fact]
        public void J01_Start_zeigt_Uebersicht_mit_Karten_Knoepfen_Protokoll_und_Symbol()
        {
            Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                Lauf.Warten(() => lauf.Laeuft && lauf.Karte("karteBruecke").StartsWith("Läuft"), "Brücke läuft");
                Assert.True(lauf.Im(() => lauf.Fenster.Visible && lauf.Element<Panel>("seiteUebersicht").Visible));
                Assert.Equal("■  Brücke stoppen", lauf.Im(() => lauf.Element<Button>("knopfStartStopp").Text));
                Assert.True(lauf.Im(() => ((NotifyIcon)lauf.Feld("tray")).Visible));
                Lauf.Warten(() => lauf.Im(() => lauf.Element<TextBox>("protokoll").Text).Contains("Mod-Ordner: "), "Protokoll");
            }
        }

        [Fact]
        public void J02_Erster_Start_fragt_Adresse_und_Schluessel()
        {
            string daten = Lauf.Daten(null);
            using (var lauf = new Lauf())
            {
                // Ohne Schlüssel bleibt der Dialog mit dem Grund offen
                Lauf.Dialog(f => f is Willkommenfenster, f => ((Button)f.AcceptButton).PerformClick());
                Lauf.Dialog(f => f is Willkommenfenster, f =>
                {
                    Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "✖  Brücken-Schlüssel fehlt");
                    var felder = f.Controls.OfType<TextBox>().ToArray();
                    felder[0].Text = "http://127.0.0.1:9/l/wache";
                    felder[1].Text = "geheim";
                    ((Button)f.AcceptButton).PerformClick();
                });
                Lauf.Warten(() => lauf.Laeuft, "Brücke startet");
                Assert.Equal("geheim", Konfig.Laden(Path.Combine(daten, "bruecke.json")).Hole("schluessel"));
            }
            // Abbrechen öffnet die Einstellungen
            Lauf.Daten(null);
            using (var lauf = new Lauf())
            {
                Lauf.Dialog(f => f is Willkommenfenster, f => ((Button)f.CancelButton).PerformClick());
                Lauf.Warten(() => lauf.Im(() => lauf.Element<Panel>("seiteEinstellungen").Visible), "Einstellungen");
                Assert.False(lauf.Laeuft);
            }
        }

        [Fact]
        public void J03_Hintergrundstart_bleibt_verborgen()
        {
            Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf(true))
            {
                lauf.BrueckePid();
                Assert.True(lauf.Laeuft);
                Assert.False(lauf.Im(() => lauf.Fenster.Visible));
            }
            // Noch nicht eingerichtet: nur ein Eintrag im Protokoll, kein Dialog
            Lauf.Daten(null);
            using (var lauf = new Lauf(true))
            {
                Lauf.Warten(() => lauf.Im(() => lauf.Element<TextBox>("protokoll").Text).Contains("Noch nicht eingerichtet"), "Hinweis");
                Assert.False(lauf.Laeuft);
                Assert.False(lauf.Im(() => lauf.Fenster.Visible));
            }
        }

        [Fact]
        public void J04_Einstellungen_laden_beschreiben_pruefen_und_speichern()
        {
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9/l/wache%201", "k1", ",\"name\":\"PC Büro\",\"farbe\":\"rot\""));
            Environment.SetEnvironmentVariable("LS25_BRUECKE_TESTSEITE", "einstellungen");
            using (var lauf = new Lauf())
            {
                int vorher = lauf.BrueckePid();
                Lauf.Warten(() => lauf.Im(() => lauf.Element<Panel>("seiteEinstellungen").Visible), "Einstellungen");
                Assert.Equal("k1", lauf.Im(() => lauf.Element<TextBox>("feldSchluessel").Text));
                Assert.Equal("PC Büro", lauf.Im(() => lauf.Element<TextBox>("feldName").Text));
                Assert.Equal("→  Leitstelle \"wache 1\" auf 127.0.0.1", lauf.Im(() => lauf.Element<Label>("zielAdresse").Text));

                lauf.Im(() => lauf.Element<TextBox>("feldSchluessel").Text = "");
                lauf.Aufruf("EinstellungenSpeichern");
                Assert.Equal("✖  Brücken-Schlüssel fehlt", lauf.Im(() => lauf.Element<Label>("speicherStatus").Text));
                Assert.Equal("k1", Konfig.Laden(Path.Combine(daten, "bruecke.json")).Hole("schluessel"));

                lauf.Im(() => lauf.Element<TextBox>("feldSchluessel").Text = "k2");
                lauf.Aufruf("EinstellungenSpeichern");
                var k = Konfig.Laden(Path.Combine(daten, "bruecke.json"));
                Assert.Equal("k2", k.Hole("schluessel"));
                Assert.Equal("rot", k.Hole("farbe"));
                Lauf.Warten(() => File.Exists(Path.Combine(daten, "bruecke.pid")) && lauf.BrueckePid() != vorher, "Neustart der Brücke");
            }
        }

        [Fact]
        public void J05_Autostart_mit_Windows()
        {
            // Nur ohne LS25_BRUECKE_DATEN wird der Run-Eintrag geschrieben: eigener Anwendungsdaten-Ordner
            string daten = Lauf.Daten(null);
            Environment.SetEnvironmentVariable("LS25_BRUECKE_DATEN", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", daten);
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Programm.DatenOrdner).FullName, "bruecke.json"), Einstellungen("http://127.0.0.1:9", "k"));
            try
            {
                using (var lauf = new Lauf())
                {
                    lauf.Im(() => { lauf.Aufruf("SeiteZeigen", true); lauf.Element<CheckBox>("hakenAutostart").Checked = true; });
                    lauf.Aufruf("EinstellungenSpeichern");
                    Assert.EndsWith("\" --hintergrund", Run());
                    lauf.Im(() => { lauf.Aufruf("SeiteZeigen", true); lauf.Element<CheckBox>("hakenAutostart").Checked = false; });
                    lauf.Aufruf("EinstellungenSpeichern");
                    Assert.Null(Run());
                }
                // Mit LS25_BRUECKE_DATEN bleibt der Eintrag unberührt
                Environment.SetEnvironmentVariable("LS25_BRUECKE_DATEN", daten);
                Hauptfenster.AutostartSetzen(true);
                Assert.Null(Run());
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
        }

        private static string Run()
        {
            using (var lauf = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                return lauf == null ? null : (string)lauf.GetValue("LS25-Bruecke");
        }

        [Fact]
        public void J06_Karte_erlauben()
        {
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                foreach (bool an in new[] { true, false })
                {
                    lauf.Im(() => { lauf.Aufruf("SeiteZeigen", true); lauf.Element<CheckBox>("hakenKarte").Checked = an; });
                    lauf.Aufruf("EinstellungenSpeichern");
                    string text = File.ReadAllText(Path.Combine(daten, "bruecke-karte.json"));
                    Assert.Contains("\"erlaubt\": " + (an ? "true" : "false"), text);
                    Assert.Contains("\"am\": \"" + DateTime.UtcNow.ToString("yyyy-MM-dd"), text);
                }
            }
        }

        [Fact]
        public void J07_Infobereich_Schliessen_Oeffnen_Beenden()
        {
            Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                int pid = lauf.BrueckePid();
                lauf.Im(() => lauf.Fenster.Close());
                Assert.False(lauf.Im(() => lauf.Fenster.Visible));
                Assert.True((bool)lauf.Feld("balloonGezeigt"));
                Assert.True(lauf.Laeuft);
                lauf.Menue("Öffnen");
                Assert.True(lauf.Im(() => lauf.Fenster.Visible));
                lauf.Menue("Beenden");
                Lauf.Warten(() => lauf.Fenster.IsDisposed, "Programmende");
                Lauf.Warten(() => { try { return System.Diagnostics.Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }, "Ende der Brücke");
                Lauf.HorcherBeenden();
            }
        }

        [Fact]
        public void J08_Bruecke_starten_und_stoppen()
        {
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                lauf.BrueckePid();
                var knopf = lauf.Element<Button>("knopfStartStopp");
                lauf.Klicken(knopf);
                Assert.False(lauf.Laeuft);
                Assert.StartsWith("BEENDET", File.ReadAllText(Path.Combine(daten, "bruecke-status.txt")));
                Assert.Equal("▶  Brücke starten", lauf.Im(() => knopf.Text));
                lauf.Menue("Brücke starten");
                lauf.BrueckePid();
                Assert.True(lauf.Laeuft);
                // Ohne Einstellungen öffnet der Knopf die Einstellungen
                lauf.Klicken(knopf);
                File.Delete(Path.Combine(daten, "bruecke.json"));
                lauf.Klicken(knopf);
                Assert.False(lauf.Laeuft);
                Assert.True(lauf.Im(() => lauf.Element<Panel>("seiteEinstellungen").Visible));
            }
        }

        [Fact]
        public void J09_Statuskarten_Verbunden_Spiel_Bereitschaft_Keine_Verbindung()
        {
            string daten = Lauf.Daten(null);
            string mod = Directory.CreateDirectory(Path.Combine(daten, "mod")).FullName;
            File.WriteAllText(Path.Combine(mod, "anlagen.xml"), "<anlagen/>");
            // Eine andere Brücke hat sich zuerst gemeldet: diese steht in Bereitschaft
            var leitstelle = new Leitstelle("k");
            int port = leitstelle.Port;
            using (var web = new System.Net.WebClient())
                web.UploadString(leitstelle.Adresse + "/api/bruecke", "{\"name\":\"PC B\",\"schluessel\":\"k\"}");
            File.WriteAllText(Path.Combine(daten, "bruecke.json"), Einstellungen(leitstelle.Adresse, "k", ",\"name\":\"PC A\",\"ordner\":\"" + mod + "\""));
            using (var lauf = new Lauf())
            {
                Lauf.Warten(() => lauf.Karte("karteLeitstelle") == "Bereitschaft | Aktiv ist gerade: PC B", "Bereitschaft");

                // Eine neue Leitstelle: diese Brücke meldet sich als erste
                leitstelle.Dispose();
                leitstelle = new Leitstelle("k", port);
                Lauf.Warten(() => lauf.Karte("karteLeitstelle") == "Verbunden | " + leitstelle.Adresse, "Verbunden");
                Lauf.Warten(() => lauf.Karte("karteSpiel").StartsWith("Spiel läuft"), "Spiel läuft");
                Assert.Equal("LS25-Brücke – verbunden · LS25 läuft", lauf.Im(() => ((NotifyIcon)lauf.Feld("tray")).Text));

                leitstelle.Dispose();
                Lauf.Warten(() => lauf.Karte("karteLeitstelle") == "Keine Verbindung | Leitstelle nicht erreichbar – Internet/Adresse prüfen", "Keine Verbindung");
            }
        }

        [Fact]
        public void J10_Absturz_startet_neu_falscher_Schluessel_bleibt_gestoppt()
        {
            using (var leitstelle = new Leitstelle("richtig"))
            {
                Lauf.Daten(Einstellungen(leitstelle.Adresse, "falsch"));
                using (var lauf = new Lauf())
                {
                    Lauf.Warten(() => lauf.Karte("karteBruecke").StartsWith("Gestoppt | Brücken-Schlüssel abgelehnt (HTTP 401)"), "Schlüssel abgelehnt");
                    Assert.False(lauf.Laeuft);
                    Assert.False(lauf.Im(() => ((System.Windows.Forms.Timer)lauf.Feld("neustartTimer")).Enabled));
                }
                Lauf.Daten(Einstellungen(leitstelle.Adresse, "richtig"));
                using (var lauf = new Lauf())
                {
                    int pid = lauf.BrueckePid();
                    System.Diagnostics.Process.GetProcessById(pid).Kill();
                    Lauf.Warten(() => lauf.Karte("karteBruecke") == "Gestoppt | Die Brücke wurde unerwartet beendet – Neustart in 10 Sekunden.", "Absturz erkannt");
                    Lauf.Warten(() => lauf.Laeuft && lauf.BrueckePid() != pid, "Neustart", 15);
                }
            }
        }

        [Fact]
        public void J11_Protokoll_Bildschirm_Datei_und_Knopf()
        {
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            string log = Path.Combine(daten, "bruecke.log");
            using (var lauf = new Lauf())
            {
                lauf.Klicken(lauf.Element<Button>("knopfStartStopp"));
                File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));
                for (int i = 1; i <= 401; i++) lauf.Aufruf("Protokoll", "Zeile " + i);
                string[] zeilen = lauf.Im(() => lauf.Element<TextBox>("protokoll").Lines);
                Assert.Equal(400, zeilen.Length);
                Assert.Equal("Zeile 401", zeilen[399]);
                Assert.True(new FileInfo(log + ".alt").Length > 2 * 1024 * 1024);
                Assert.EndsWith(" Zeile 401\r\n", File.ReadAllText(log));

                lauf.Klicken(lauf.Element<Button>("knopfOrdner"));
                Lauf.Warten(() => Lauf.StubProtokoll().Contains("notepad.exe: " + log), "notepad");
                File.Delete(log);
                lauf.Klicken(lauf.Element<Button>("knopfOrdner"));
                Lauf.Warten(() => Lauf.StubProtokoll().Contains("explorer.exe: " + daten), "explorer");
            }
        }

        [Fact]
        public void J12_Leitstelle_oeffnen_nur_http()
        {
            // Mono 6.8 öffnet keine Adresse (Process.Start(url) scheitert in der Laufzeit, bevor
            // xdg-open läuft); prüfbar bleibt, dass nur http(s) an Process.Start geht: ein
            // Programmname aus dem Suchpfad als Adresse wird nicht gestartet.
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                File.WriteAllText(Path.Combine(daten, "bruecke.json"), Einstellungen("notepad.exe", "k"));
                lauf.Klicken(lauf.Element<Button>("knopfLeitstelle"));
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("", Lauf.StubProtokoll());
            }
        }

        [Fact]
        public void J13_Aus_alter_bruecke_json_uebernehmen()
        {
            string alt = Lauf.Daten(Einstellungen("http://127.0.0.1:9/l/alt", "altschluessel", ",\"name\":\"PC Alt\",\"ordner\":\"\""));
            File.WriteAllText(Path.Combine(alt, "bruecke-id.txt"), "id-42");
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k", ",\"ordner\":\"/irgendwo\""));
            using (var lauf = new Lauf())
            {
                int pid = lauf.BrueckePid();
                Assert.True((bool)lauf.Aufruf("AusAlterBrueckeUebernehmen", alt, false));
                var k = Konfig.Laden(Path.Combine(daten, "bruecke.json"));
                Assert.Equal("altschluessel|PC Alt|", k.Hole("schluessel") + "|" + k.Hole("name") + "|" + k.Hole("ordner"));
                Assert.Equal("id-42", File.ReadAllText(Path.Combine(daten, "bruecke-id.txt")));
                Lauf.Warten(() => File.Exists(Path.Combine(daten, "bruecke.pid")) && lauf.BrueckePid() != pid, "Neustart");

                // Unvollständige Datei: Meldung, nichts übernommen
                File.WriteAllText(Path.Combine(alt, "bruecke.json"), "{\"leitstelle\":\"http://x\"}");
                lauf.Fenster.BeginInvoke(new Action(() => lauf.Aufruf("AusAlterBrueckeUebernehmen", alt, false)));
                Lauf.Dialog(Lauf.IstMeldung, f => f.DialogResult = DialogResult.OK);
                Assert.Equal("altschluessel", Konfig.Laden(Path.Combine(daten, "bruecke.json")).Hole("schluessel"));
            }
        }

        [Fact]
        public void J14_Alte_Skript_Bruecke_umstellen()
        {
            string alt = Lauf.Daten(Einstellungen("http://127.0.0.1:9/l/alt", "altschluessel"));
            var altNode = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("node", "-e \"setInterval(() => {}, 1000)\"") { UseShellExecute = false });
            File.WriteAllText(Path.Combine(alt, "bruecke.pid"), altNode.Id.ToString());
            string vbs = Path.Combine(alt, "LS25-Bruecke.vbs");
            File.WriteAllText(vbs, "CreateObject(\"WScript.Shell\").Run \"wscript.exe \"\"\"" + Path.Combine(alt, "start.vbs") + "\"\"\"\", 0\r\n");
            string daten = Lauf.Daten(null);
            Environment.SetEnvironmentVariable("LS25_BRUECKE_ALT_SUCHE", null);
            Environment.SetEnvironmentVariable("LS25_BRUECKE_ALT_VBS", vbs);
            try
            {
                using (var lauf = new Lauf())
                {
                    Lauf.Dialog(Lauf.IstMeldung, f => f.DialogResult = DialogResult.Yes);
                    lauf.BrueckePid();
                    Assert.Equal("altschluessel", Konfig.Laden(Path.Combine(daten, "bruecke.json")).Hole("schluessel"));
                    Assert.True(altNode.WaitForExit(5000));
                    Assert.False(File.Exists(vbs));
                }
            }
            finally { Environment.SetEnvironmentVariable("LS25_BRUECKE_ALT_VBS", null); }
        }

        [Fact]
        public void J15_Zweiter_Start_zeigt_das_laufende_Fenster()
        {
            Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var erster = new Lauf(new[] { "--hintergrund" }))
            {
                Lauf.Warten(() => File.Exists(Path.Combine(Programm.DatenOrdner, "bruecke.pid")), "Hintergrundstart");
                Assert.False(erster.Sichtbar());
                Programm.Main(new string[0]);
                Lauf.Warten(erster.Sichtbar, "Fenster gezeigt");
            }
        }

        [Fact]
        public void J17_Datenordner_oeffnen()
        {
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            using (var lauf = new Lauf())
            {
                var link = lauf.Im(() => lauf.Fenster.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<LinkLabel>()).First(l => l.Text.StartsWith("Daten: ")));
                lauf.Klicken(link);
                Lauf.Warten(() => Lauf.StubProtokoll().Contains("explorer.exe: " + daten), "explorer");
            }
        }

        [Fact]
        public void J16_Deinstallieren_beendet_entfernt_Autostart_und_Programmordner()
        {
            // Eine Kopie des Programms in eigener AppDomain: dort ist sie der Programmordner
            string daten = Lauf.Daten(Einstellungen("http://127.0.0.1:9", "k"));
            string kopie = Directory.CreateDirectory(Path.Combine(daten, "programm")).FullName;
            foreach (var datei in new[] { typeof(Programm).Assembly.Location, typeof(Jobs).Assembly.Location })
                File.Copy(datei, Path.Combine(kopie, Path.GetFileName(datei)));
            var domaene = AppDomain.CreateDomain("Kopie", null, new AppDomainSetup { ApplicationBase = kopie });
            Environment.SetEnvironmentVariable("LS25_BRUECKE_DATEN", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", daten);
            File.Copy(Path.Combine(daten, "bruecke.json"), Path.Combine(Directory.CreateDirectory(Programm.DatenOrdner).FullName, "bruecke.json"));
            try
            {
                domaene.DoCallBack(Lauf.DeinstallierenMitJa);
                Assert.True(File.Exists(Path.Combine(kopie, "LS25Bruecke.exe")), "ohne Markierungsdatei bleibt alles");

                File.WriteAllText(Path.Combine(kopie, "ls25-bruecke-installation.txt"), "");
                Hauptfenster.AutostartSetzen(true);
                using (var laufend = new Lauf(new[] { "--hintergrund" }))
                {
                    Lauf.Warten(() => File.Exists(Path.Combine(Programm.DatenOrdner, "bruecke.pid")), "laufende Brücke");
                    domaene.DoCallBack(Lauf.DeinstallierenMitJa);
                    Lauf.Warten(() => laufend.Beendet, "laufendes Programm beendet");
                }
                Assert.Null(Run());
                Assert.False(Directory.Exists(kopie));
            }
            finally
            {
                AppDomain.Unload(domaene);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }
    }
}
