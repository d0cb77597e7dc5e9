/*
 * Runs the bridge script as a background node.exe process and wraps it in a window with an
 * overview page, a settings page and a notification-area icon. On start-up it first looks for an
 * older script-based bridge to migrate, then either starts the child process or helps the user set
 * it up. The child reports back through redirected output lines and through status, error and pid
 * files in the data folder. A one-second timer reads those files to refresh the three status cards
 * and the tray tooltip. The field kind holds the running process and gewolltGestoppt records
 * whether a stop was intended; together they decide whether an unexpected exit schedules a restart
 * ten seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LS25Bruecke
{
    /// <summary>Das Hauptfenster: Übersicht mit Status und Protokoll sowie die Einstellungen.</summary>
    internal class Hauptfenster : Form
    {
        /// <summary>
        /// True when started with the background flag. Starten then only logs a hint, instead of
        /// showing the welcome dialog, when settings are incomplete.
        /// </summary>
        private readonly bool startImHintergrund;
        /// <summary>
        /// Checked in SetVisibleCore, and only Zeigen sets it back to true, so every path that
        /// should reveal a window started in the background must go through Zeigen.
        /// </summary>
        private bool sichtbarErlaubt;     // Programmstart verbirgt das Fenster, bis es wirklich gezeigt wird

        /// <summary>
        /// Set by the tray menu's Beenden and by a remote quit request, so FormClosing really
        /// closes instead of hiding to the tray.
        /// </summary>
        private bool wirklichBeenden;
        /// <summary>
        /// Limits the tray balloon to the first hide of each program run.
        /// </summary>
        private bool balloonGezeigt;
        /// <summary>
        /// Guards the Load handler so Starten runs only once, even though SetVisibleCore may raise
        /// OnLoad by hand for a hidden start.
        /// </summary>
        private bool geladen;

        // Zustand der Brücke
        private Process kind;
        /// <summary>
        /// Starts true so nothing restarts before Starten decides; while true, an exit of the child
        /// process does not arm the restart timer.
        /// </summary>
        private bool gewolltGestoppt = true;
        /// <summary>
        /// Start time of the current child process, shown on the bridge card.
        /// </summary>
        private DateTime seit;
        /// <summary>
        /// Protocol lines kept in memory, capped at 400 by Protokoll.
        /// </summary>
        private readonly List<string> zeilen = new List<string>();
        /// <summary>
        /// Taken from the child's "Mod-Ordner:" output line and reset on every start; while null,
        /// the game check reports nothing running.
        /// </summary>
        private string modOrdner;
        /// <summary>
        /// Most recent start or exit error, shown on the bridge card while stopped; cleared on each
        /// start.
        /// </summary>
        private string letzterFehler;
        /// <summary>
        /// One-shot timer that Beendet arms after an unexpected exit.
        /// </summary>
        private System.Windows.Forms.Timer neustartTimer;

        // Bedienelemente
        private Kopf kopf;
        private Reiter reiterUebersicht, reiterEinstellungen;
        private Panel seiteUebersicht, seiteEinstellungen;
        private Karte karteLeitstelle, karteSpiel, karteBruecke;
        private Button knopfStartStopp, knopfLeitstelle, knopfOrdner;
        private Label hinweis;
        private TextBox protokoll;
        private TextBox feldAdresse, feldSchluessel, feldName, feldOrdner;
        private Label zielAdresse;
        private CheckBox hakenZeigen, hakenAutostart, hakenInfobereich, hakenKarte;
        private Label speicherStatus;
        private NotifyIcon tray;
        private ToolStripMenuItem menueStartStopp;

        /// <summary>
        /// The build steps must run in this order: Aufbauen creates the controls that TrayAufbauen,
        /// Ereignisse and EinstellungenInFelder wire up or fill, and the status timer uses the tray
        /// icon and menu item made by TrayAufbauen.
        /// </summary>
        public Hauptfenster(bool hintergrund)
        {
            startImHintergrund = hintergrund;
            // A foreground start may become visible immediately; a background start stays hidden
            // until Zeigen is called.
            sichtbarErlaubt = !hintergrund;

            Text = "LS25-Brücke";
            Icon = Stil.ProgrammSymbol(32);
            BackColor = Stil.Bg;
            ForeColor = Stil.Text;
            Font = Stil.Schrift(9.5f);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Stil.S(820), Stil.S(660));
            MinimumSize = new Size(Stil.S(780), Stil.S(600));
            StartPosition = FormStartPosition.CenterScreen;

            Aufbauen();
            TrayAufbauen();
            Ereignisse();
            EinstellungenInFelder();

            // regelmäßig den Status von Brücke und LS25 abfragen
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The timer ticks on the UI thread, so StatusAktualisieren can touch controls
            // directly; each tick re-reads the config and status files.
            timer.Tick += (s, e) => StatusAktualisieren();
            timer.Start();

            // Neustart nach einem Absturz der Brücke
            neustartTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            // The tick stops the timer first, so it fires once per arming. It starts the bridge
            // only if no stop was requested in the meantime and no process was started in between.
            neustartTimer.Tick += (s, e) =>
            {
                neustartTimer.Stop();
                if (!gewolltGestoppt && kind == null) BrueckeStarten();
            };
            // The dark title bar is applied when the window is first shown, and Starten applies it
            // again after the welcome dialog.
            Shown += (s, e) => Stil.DunklerTitel(this);
            Load += (s, e) =>
            {
                // The flag makes this body run once, even if Load is raised again after the manual
                // OnLoad in SetVisibleCore.
                if (geladen) return;
                geladen = true;
                Starten();
                // Testhilfe: LS25_BRUECKE_TESTSEITE=einstellungen öffnet gleich die Einstellungen
                if (Environment.GetEnvironmentVariable("LS25_BRUECKE_TESTSEITE") == "einstellungen")
                    SeiteZeigen(true);
            };
        }

        // Programmstart im Hintergrund: das Fenster bleibt so lange verborgen, bis es bewusst gezeigt wird
        // (geladen wird es trotzdem, damit die Brücke auch im Hintergrund startet)
        protected override void SetVisibleCore(bool value)
        {
            // While hiding is enforced, the handle is created and OnLoad is raised by hand. This
            // lets the Load handlers, including Starten, run so the bridge starts without a
            // visible window.
            if (!sichtbarErlaubt)
            {
                value = false;
                if (!IsHandleCreated) { CreateHandle(); OnLoad(EventArgs.Empty); }
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Lifts the visibility block before calling Show, because otherwise SetVisibleCore would
        /// force the window invisible again. It also restores a minimized window and brings it to
        /// the front.
        /// </summary>
        private void Zeigen()
        {
            sichtbarErlaubt = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        // ====================================================================== Aufbau
        private void Aufbauen()
        {
            // The version in the subtitle is read once here from the bridge script, or shows "?"
            // when it can't be read.
            kopf = new Kopf { Titel = "LS25-Brücke", Untertitel = "Verbindet LS25 mit der Leitstelle  ·  Version " + Version() };
            kopf.Bild = Stil.ProgrammBild();
            reiterUebersicht = new Reiter("Übersicht");
            reiterEinstellungen = new Reiter("Einstellungen");
            kopf.Controls.Add(reiterUebersicht);
            kopf.Controls.Add(reiterEinstellungen);
            // Right-aligns the two tabs in the header: the settings tab sits a fixed margin from
            // the right edge and the overview tab just left of it, both vertically centred. Rerun
            // on every resize and on Load.
            EventHandler kopfLayout = (s, e) =>
            {
                reiterEinstellungen.Location = new Point(kopf.Width - reiterEinstellungen.Width - Stil.S(16), (kopf.Height - reiterEinstellungen.Height) / 2);
                reiterUebersicht.Location = new Point(reiterEinstellungen.Left - reiterUebersicht.Width - Stil.S(4), reiterEinstellungen.Top);
            };
            kopf.Resize += kopfLayout;
            Load += kopfLayout;

            // Fußleiste
            var fuss = new Panel { Dock = DockStyle.Bottom, Height = Stil.S(24), BackColor = Stil.Bg };
            var entwickler = Stil.Beschriftung("Mithilfe von KI erstellt", 7.5f, Color.FromArgb(95, 106, 119));
            entwickler.Location = new Point(Stil.S(10), Stil.S(5));
            fuss.Controls.Add(entwickler);
            var ordnerLink = new LinkLabel
            {
                Text = "Daten: " + Programm.DatenOrdner, AutoSize = true, Font = Stil.Schrift(7.5f),
                LinkColor = Color.FromArgb(95, 106, 119), ActiveLinkColor = Stil.Akzent, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent
            };
            ordnerLink.LinkClicked += (s, e) => OrdnerOeffnen(Programm.DatenOrdner);
            fuss.Controls.Add(ordnerLink);
            // Keeps the data-folder link right-aligned in the footer whenever the footer changes
            // size.
            EventHandler fussLayout = (s, e) => ordnerLink.Location = new Point(fuss.Width - ordnerLink.Width - Stil.S(10), Stil.S(5));
            fuss.Resize += fussLayout;
            Load += fussLayout;

            seiteUebersicht = new Panel { Dock = DockStyle.Fill, BackColor = Stil.Bg, Padding = new Padding(Stil.S(20)) };
            // The settings page starts hidden and scrolls when the window is too small for its
            // content.
            seiteEinstellungen = new Panel { Dock = DockStyle.Fill, BackColor = Stil.Bg, Visible = false, AutoScroll = true };
            Stil.DunkleLeisten(seiteEinstellungen);

            // The fill pages are added before the footer and header. WinForms docks the last added
            // controls first, so the header and footer claim their edges and the pages fill what
            // remains.
            Controls.Add(seiteUebersicht);
            Controls.Add(seiteEinstellungen);
            Controls.Add(fuss);
            Controls.Add(kopf);

            UebersichtAufbauen();
            EinstellungenAufbauen();
        }

        /// <summary>
        /// Cards, buttons, hint and protocol box are positioned by hand in the anordnen handler
        /// rather than by docking.
        /// </summary>
        private void UebersichtAufbauen()
        {
            var p = seiteUebersicht;
            // Status-Karten
            karteLeitstelle = new Karte("Leitstelle");
            karteSpiel = new Karte("LS25");
            karteBruecke = new Karte("Brücke");
            p.Controls.Add(karteLeitstelle);
            p.Controls.Add(karteSpiel);
            p.Controls.Add(karteBruecke);

            // Knöpfe und Hinweis
            knopfStartStopp = Stil.Knopf("■  Brücke stoppen", true);
            knopfStartStopp.Width = Stil.S(170);
            knopfLeitstelle = Stil.Knopf("🌐  Leitstelle öffnen", false);
            knopfLeitstelle.Width = Stil.S(170);
            knopfOrdner = Stil.Knopf("📁  Protokoll-Datei", false);
            knopfOrdner.Width = Stil.S(150);
            p.Controls.Add(knopfStartStopp);
            p.Controls.Add(knopfLeitstelle);
            p.Controls.Add(knopfOrdner);
            // Shows the reason when settings are missing; clicking it opens the settings page, as
            // wired in Ereignisse.
            hinweis = new Label
            {
                AutoSize = false, ForeColor = Stil.Gelb, BackColor = Color.Transparent,
                Font = Stil.Schrift(9.5f, FontStyle.Bold), Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft
            };
            p.Controls.Add(hinweis);

            // Protokoll
            var titel = Stil.Beschriftung("PROTOKOLL", 8.5f, Stil.Dim);
            titel.Font = Stil.Schrift(8.5f, FontStyle.Bold);
            titel.Name = "protokollTitel";
            p.Controls.Add(titel);
            protokoll = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                BackColor = Stil.Panel, ForeColor = Color.FromArgb(205, 213, 222),
                BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9f)
            };
            Stil.DunkleLeisten(protokoll);
            // The panel around the read-only protocol box provides the padding and a one-pixel
            // border drawn in Paint, since the text box itself has no border.
            var rahmen = new Panel { BackColor = Stil.Panel, Padding = new Padding(Stil.S(10), Stil.S(8), Stil.S(4), Stil.S(8)) };
            rahmen.Paint += (s, e) => { using (var f = new Pen(Stil.Rand)) e.Graphics.DrawRectangle(f, 0, 0, rahmen.Width - 1, rahmen.Height - 1); };
            protokoll.Dock = DockStyle.Fill;
            rahmen.Controls.Add(protokoll);
            p.Controls.Add(rahmen);

            // Lays out top to bottom with a running y. The three cards share the width minus two
            // gaps, and the third card takes whatever integer division leaves over. For example,
            // with a width of 780 and a gap of 14, the first two cards get (780 − 28) / 3 = 250
            // and the third gets 780 − 2 × 264 = 252.
            EventHandler anordnen = (s, e) =>
            {
                int rand = Stil.S(20);
                int y = Stil.S(18);
                int breite = p.ClientSize.Width - 2 * rand;
                int abstand = Stil.S(14);
                int kb = (breite - 2 * abstand) / 3;
                karteLeitstelle.SetBounds(rand, y, kb, Stil.S(88));
                karteSpiel.SetBounds(rand + kb + abstand, y, kb, Stil.S(88));
                karteBruecke.SetBounds(rand + 2 * (kb + abstand), y, breite - 2 * (kb + abstand), Stil.S(88));
                y += Stil.S(88) + Stil.S(16);
                knopfStartStopp.Location = new Point(rand, y);
                knopfLeitstelle.Location = new Point(knopfStartStopp.Right + Stil.S(10), y);
                knopfOrdner.Location = new Point(knopfLeitstelle.Right + Stil.S(10), y);
                // The hint fills the space right of the last button up to the right margin, but is
                // never narrower than 10 pixels.
                hinweis.SetBounds(knopfOrdner.Right + Stil.S(16), y, Math.Max(10, rand + breite - knopfOrdner.Right - Stil.S(16)), Stil.S(34));
                y += Stil.S(34) + Stil.S(20);
                titel.Location = new Point(rand, y);
                y += Stil.S(22);
                // The protocol frame takes the remaining height down to a bottom margin, with a
                // minimum height so it stays visible in a small window.
                rahmen.SetBounds(rand, y, breite, Math.Max(Stil.S(60), p.ClientSize.Height - y - Stil.S(14)));
            };
            // Relaid out on resize, visibility change, Load and Shown, so positions are right
            // whenever the page appears.
            p.Resize += anordnen;
            p.VisibleChanged += anordnen;
            Load += anordnen;
            Shown += anordnen;
        }

        /// <summary>
        /// Adds a bold caption at the given position to the panel and returns it.
        /// </summary>
        private Label Feldname(Panel p, string text, int x, int y)
        {
            var l = Stil.Beschriftung(text, 9.5f, Stil.Text);
            l.Font = Stil.Schrift(9.5f, FontStyle.Bold);
            l.Location = new Point(x, y);
            p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Adds a help text of fixed height and the given width. UseMnemonic is off, so an
        /// ampersand in the text is shown as-is.
        /// </summary>
        private Label Erklaerung(Panel p, string text, int x, int y, int breite)
        {
            var l = new Label { Text = text, ForeColor = Stil.Dim, BackColor = Color.Transparent, Font = Stil.Schrift(8.5f), AutoSize = false, Location = new Point(x, y), UseMnemonic = false };
            l.Size = new Size(breite, Stil.S(34));
            p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Builds the settings page top to bottom, advancing y after each row. Check boxes and
        /// buttons to the right of a field reuse that field's y.
        /// </summary>
        private void EinstellungenAufbauen()
        {
            var p = seiteEinstellungen;
            int x = Stil.S(28), breiteVoll = Stil.S(560), y = Stil.S(22);

            Feldname(p, "Adresse (Link) der Leitstelle", x, y); y += Stil.S(24);
            feldAdresse = Stil.Feld();
            feldAdresse.SetBounds(x, y, breiteVoll, Stil.S(28));
            p.Controls.Add(feldAdresse);
            y += Stil.S(30);
            zielAdresse = new Label
            {
                Text = "", BackColor = Color.Transparent, Font = Stil.Schrift(8.5f, FontStyle.Bold),
                AutoSize = false, Location = new Point(x, y), Size = new Size(breiteVoll + Stil.S(100), Stil.S(18)), UseMnemonic = false
            };
            p.Controls.Add(zielAdresse);
            y += Stil.S(22);
            Erklaerung(p, "Am besten die Adresse eurer Leitstelle aus dem Browser kopieren (enthält meist /l/…), damit ihr bei der richtigen landet. Normalerweise https://leitstelle.example.", x, y, breiteVoll + Stil.S(100));
            y += Stil.S(40);
            // The target line under the address updates with every keystroke.
            feldAdresse.TextChanged += (s, e) => ZielAdresseZeigen();

            Feldname(p, "Brücken-Schlüssel", x, y); y += Stil.S(24);
            feldSchluessel = Stil.Feld();
            // The key is masked by default, and the "anzeigen" check box toggles the masking.
            feldSchluessel.UseSystemPasswordChar = true;
            feldSchluessel.AccessibleName = "Brücken-Schlüssel";
            feldSchluessel.SetBounds(x, y, breiteVoll, Stil.S(28));
            p.Controls.Add(feldSchluessel);
            hakenZeigen = Stil.Haken("anzeigen");
            hakenZeigen.Location = new Point(x + breiteVoll + Stil.S(12), y + Stil.S(4));
            p.Controls.Add(hakenZeigen);
            y += Stil.S(32);
            Erklaerung(p, "In der Leitstelle als Admin: ⚙️ Einstellungen → LS25 & Brücke → Brücken-Schlüssel → kopieren und hier einfügen. Wie ein Passwort behandeln!", x, y, breiteVoll + Stil.S(100));
            y += Stil.S(46);

            Feldname(p, "Name dieser Brücke (optional)", x, y); y += Stil.S(24);
            feldName = Stil.Feld();
            feldName.SetBounds(x, y, breiteVoll, Stil.S(28));
            p.Controls.Add(feldName);
            y += Stil.S(32);
            // The machine name is inserted when the page is built, so the text names the PC the
            // program runs on.
            Erklaerung(p, "So erscheint dieser PC in der Leitstelle (z.B. \"PC Büro\"). Leer = Computername (" + Environment.MachineName + ").", x, y, breiteVoll);
            y += Stil.S(36);

            Feldname(p, "Mod-Ordner (optional)", x, y); y += Stil.S(24);
            feldOrdner = Stil.Feld();
            feldOrdner.SetBounds(x, y, breiteVoll, Stil.S(28));
            p.Controls.Add(feldOrdner);
            var durchsuchen = Stil.Knopf("Durchsuchen …", false);
            durchsuchen.Font = Stil.Schrift(9.0f);
            durchsuchen.SetBounds(x + breiteVoll + Stil.S(12), y - Stil.S(3), Stil.S(120), Stil.S(32));
            p.Controls.Add(durchsuchen);
            y += Stil.S(32);
            Erklaerung(p, "Leer lassen – wird automatisch gefunden (Dokumente\\My Games\\FarmingSimulator2025\\modSettings\\FS25_Brandmeldeanlage).", x, y, breiteVoll + Stil.S(100));
            y += Stil.S(42);

            hakenKarte = Stil.Haken("Diese Brücke darf die Karte laden (Kartenbild + Straßennetz)");
            hakenKarte.Location = new Point(x, y);
            hakenKarte.Width = breiteVoll + Stil.S(100);
            p.Controls.Add(hakenKarte);
            y += Stil.S(26);
            Erklaerung(p, "Nur auf einem PC pro Server anhaken. Kartenbild und Straßennetz sind groß und können die Internetverbindung kurz stark belasten – ohne Haken gibt die Leitstelle an diese Brücke keine Kartendaten.", x, y, breiteVoll + Stil.S(100));
            y += Stil.S(44);

            hakenAutostart = Stil.Haken("Mit Windows starten (unsichtbar im Infobereich neben der Uhr)");
            hakenAutostart.Location = new Point(x, y);
            p.Controls.Add(hakenAutostart);
            y += Stil.S(28);
            hakenInfobereich = Stil.Haken("Beim Schließen des Fensters im Infobereich weiterlaufen");
            hakenInfobereich.Location = new Point(x, y);
            p.Controls.Add(hakenInfobereich);
            y += Stil.S(40);

            // The doubled ampersand shows as a single one on the button.
            var speichern = Stil.Knopf("💾  Speichern && Brücke neu starten", true);
            speichern.SetBounds(x, y, Stil.S(270), Stil.S(36));
            p.Controls.Add(speichern);
            var uebernehmen = Stil.Knopf("Aus bruecke.json übernehmen …", false);
            uebernehmen.SetBounds(x + Stil.S(282), y, Stil.S(230), Stil.S(36));
            p.Controls.Add(uebernehmen);
            y += Stil.S(44);
            speicherStatus = Stil.Beschriftung("", 9.5f, Stil.Gruen);
            speicherStatus.Location = new Point(x, y);
            p.Controls.Add(speicherStatus);

            y += Stil.S(40);
            var deinstallieren = new LinkLabel
            {
                Text = "LS25-Brücke deinstallieren …", AutoSize = true, Font = Stil.Schrift(8.5f),
                LinkColor = Stil.Dim, ActiveLinkColor = Stil.Rot, LinkBehavior = LinkBehavior.HoverUnderline,
                Location = new Point(x, y), BackColor = Color.Transparent
            };
            p.Controls.Add(deinstallieren);

            // Platz unten
            var unten = new Label { Location = new Point(x, y + Stil.S(30)), Size = new Size(1, Stil.S(10)) };
            p.Controls.Add(unten);

            // Ereignisse
            hakenZeigen.CheckedChanged += (s, e) => feldSchluessel.UseSystemPasswordChar = !hakenZeigen.Checked;
            durchsuchen.Click += (s, e) =>
            {
                // The folder dialog opens at whatever is in the field, and the field changes only
                // on OK.
                using (var dialog = new FolderBrowserDialog { Description = "Ordner FS25_Brandmeldeanlage in modSettings wählen", SelectedPath = feldOrdner.Text })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) feldOrdner.Text = dialog.SelectedPath;
                }
            };
            speichern.Click += (s, e) => EinstellungenSpeichern();
            uebernehmen.Click += (s, e) =>
            {
                // Only the folder of the chosen file is passed on, and AusAlterBrueckeUebernehmen
                // reads bruecke.json from that folder. Picking another .json file through the
                // second filter therefore still reads that folder's bruecke.json.
                using (var dialog = new OpenFileDialog { Filter = "bruecke.json|bruecke.json|JSON-Dateien|*.json", Title = "bruecke.json der bisherigen Brücke wählen" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        AusAlterBrueckeUebernehmen(Path.GetDirectoryName(dialog.FileName), false);
                }
            };
            deinstallieren.LinkClicked += (s, e) =>
            {
                // The marker file in the program folder decides whether this copy counts as
                // installed. Only then is the program started again with the uninstall argument.
                if (!File.Exists(Path.Combine(Programm.AppOrdner, "ls25-bruecke-installation.txt")))
                {
                    MessageBox.Show(this, "Diese Kopie ist nicht installiert.", "LS25-Brücke"); return;
                }
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--deinstallieren") { UseShellExecute = false });
            };
        }

        private void TrayAufbauen()
        {
            // The bold Öffnen entry is the main action; a left click on the icon does the same,
            // while the menu itself opens on right click.
            var menue = new ContextMenuStrip();
            menue.Items.Add("Öffnen", null, (s, e) => Zeigen()).Font = Stil.Schrift(9f, FontStyle.Bold);
            // Kept in a field so StatusAktualisieren can switch its text between start and stop.
            menueStartStopp = new ToolStripMenuItem("Brücke stoppen", null, (s, e) => StartStopp());
            menue.Items.Add(menueStartStopp);
            menue.Items.Add(new ToolStripSeparator());
            // Sets wirklichBeenden before Close, so the closing handler doesn't just hide the
            // window.
            menue.Items.Add("Beenden", null, (s, e) => { wirklichBeenden = true; Close(); });
            tray = new NotifyIcon
            {
                Icon = Stil.ProgrammSymbol(SystemInformation.SmallIconSize.Width),
                Text = "LS25-Brücke",
                ContextMenuStrip = menue,
                Visible = true
            };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Zeigen(); };
        }

        private void Ereignisse()
        {
            reiterUebersicht.Click += (s, e) => SeiteZeigen(false);
            reiterEinstellungen.Click += (s, e) => SeiteZeigen(true);
            reiterUebersicht.Aktiv = true;

            knopfStartStopp.Click += (s, e) => StartStopp();
            knopfLeitstelle.Click += (s, e) =>
            {
                string ziel = Konfig.Laden(Konfig.Datei).Hole("leitstelle");
                if (!Regex.IsMatch(ziel, "^https?://")) return;
                // Process.Start with an address hands it to the shell, which opens it in the
                // default browser; failures are ignored.
                try { Process.Start(ziel); } catch { }
            };
            knopfOrdner.Click += (s, e) =>
            {
                string protokollDatei = Path.Combine(Programm.DatenOrdner, "bruecke.log");
                // Opens the log in Notepad when it exists, otherwise the data folder.
                if (File.Exists(protokollDatei)) try { Process.Start("notepad.exe", "\"" + protokollDatei + "\""); } catch { }
                else OrdnerOeffnen(Programm.DatenOrdner);
            };
            hinweis.Click += (s, e) => SeiteZeigen(true);

            // A user close with the tray option ticked cancels the close, hides the window and
            // shows the balloon once. Any other close, including Beenden from the tray, a remote
            // quit or a Windows shutdown, stops the bridge and removes the tray icon.
            FormClosing += (s, e) =>
            {
                if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing && hakenInfobereich.Checked)
                {
                    e.Cancel = true;
                    Hide();
                    if (!balloonGezeigt)
                    {
                        balloonGezeigt = true;
                        tray.ShowBalloonTip(4000, "LS25-Brücke", "Die Brücke läuft im Hintergrund weiter. Öffnen oder beenden über das Symbol hier unten.", ToolTipIcon.Info);
                    }
                    return;
                }
                // Set before stopping, so the child's exit doesn't arm the restart timer.
                gewolltGestoppt = true;
                BrueckeStoppen();
                tray.Visible = false;
            };

            // Andere Programmstarts können dieses Fenster zeigen oder das Programm beenden lassen
            var zeigenAuftrag = new EventWaitHandle(false, EventResetMode.AutoReset, Programm.Kennung + "-Zeigen");
            var beendenAuftrag = new EventWaitHandle(false, EventResetMode.AutoReset, Programm.Kennung + "-Beenden");
            // The listener blocks in WaitAny, where index 0 asks to show the window and index 1 to
            // quit. Both actions are posted to the UI thread with BeginInvoke. The loop ends after
            // a quit request, or when BeginInvoke throws, for example because the window handle is
            // gone.
            var zuhaerer = new Thread(() =>
            {
                while (true)
                {
                    int zweck = WaitHandle.WaitAny(new WaitHandle[] { zeigenAuftrag, beendenAuftrag });
                    try
                    {
                        if (zweck == 0) BeginInvoke((MethodInvoker)Zeigen);
                        else { MethodInvoker beenden = () => { wirklichBeenden = true; Close(); }; BeginInvoke(beenden); break; }
                    }
                    catch { break; }
                }
            });
            // As a background thread, the listener doesn't keep the process alive after the main
            // window closes.
            zuhaerer.IsBackground = true;
            zuhaerer.Start();
        }

        // ====================================================================== Seiten
        private void SeiteZeigen(bool einstellungen)
        {
            // Opening settings reloads the fields from the saved config, discarding edits not yet
            // saved. Every page switch clears the save status.
            if (einstellungen) EinstellungenInFelder();
            seiteUebersicht.Visible = !einstellungen;
            seiteEinstellungen.Visible = einstellungen;
            reiterUebersicht.Aktiv = !einstellungen;
            reiterEinstellungen.Aktiv = einstellungen;
            speicherStatus.Text = "";
        }

        private static void OrdnerOeffnen(string ordner)
        {
            // The folder is created first so Explorer has something to open; all errors are
            // ignored.
            try { Directory.CreateDirectory(ordner); Process.Start("explorer.exe", "\"" + ordner + "\""); } catch { }
        }

        // Die Programmversion wird aus dem Kopf der (Laufzeit-)Brücke gelesen
        private static string Version()
        {
            try
            {
                // Extracts the text between the quotes of a const VERSION = '…' line in the bridge
                // script. StatusAktualisieren calls this on every refresh while the bridge runs,
                // so each call reads the file again.
                var m = Regex.Match(File.ReadAllText(Path.Combine(Programm.AppOrdner, "bruecke", "bruecke.js")), @"const VERSION = '([^']+)'");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "?";
        }

        // ---------------------------------------------------------------- Einstellungen
        private void EinstellungenInFelder()
        {
            var k = Konfig.Laden(Konfig.Datei);
            // An empty saved address is shown as the default address.
            feldAdresse.Text = k.Hole("leitstelle") == "" ? "https://leitstelle.example" : k.Hole("leitstelle");
            // Ein Platzhalter-Schlüssel aus der Vorlage wird nicht angezeigt
            string schluessel = k.Hole("schluessel");
            // Any key containing the text HIER counts as such a placeholder and leaves the field
            // empty.
            feldSchluessel.Text = schluessel.Contains("HIER") ? "" : schluessel;
            feldName.Text = k.Hole("name");
            feldOrdner.Text = k.Hole("ordner");
            // The tray option defaults to on when the config has no value for it.
            hakenInfobereich.Checked = k.HoleBool("infobereich", true);
            // Autostart and map permission don't come from the config: they are read from the
            // registry and from bruecke-karte.json.
            hakenAutostart.Checked = AutostartAn();
            hakenKarte.Checked = KarteErlaubtLesen();
            ZielAdresseZeigen();
        }

        // Unter der Adresse steht, wohin sie in der Leitstelle führt
        private void ZielAdresseZeigen()
        {
            // Returns early for calls made before the label has been created.
            if (zielAdresse == null) return;
            bool warnung;
            // LeitstelleBeschreibung returns a readable target and a warning flag. The line is
            // green for a normal target, yellow with the warning, and empty and dim when the text
            // is empty.
            string klar = Programm.LeitstelleBeschreibung(feldAdresse.Text, out warnung);
            zielAdresse.Text = klar == "" ? "" : "→  " + klar;
            zielAdresse.ForeColor = klar == "" ? Stil.Dim : (warnung ? Stil.Gelb : Stil.Gruen);
        }

        /// <summary>
        /// Autostart counts as on when the current user's Run key has a value named LS25-Bruecke,
        /// whatever it contains; any registry error reads as off.
        /// </summary>
        private static bool AutostartAn()
        {
            try
            {
                using (var lauf = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    return lauf != null && lauf.GetValue("LS25-Bruecke") != null;
            }
            catch { return false; }
        }

        // Der Registry-Eintrag zeigt auf dieses Programm
        public static void AutostartSetzen(bool an)
        {
            // Does nothing whenever LS25_BRUECKE_DATEN is set.
            if (Environment.GetEnvironmentVariable("LS25_BRUECKE_DATEN") != null) return;
            using (var lauf = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                // The executable path is quoted so a path with spaces stays one argument, followed
                // by --hintergrund. Deleting with false doesn't throw when the value is already
                // missing.
                if (an) lauf.SetValue("LS25-Bruecke", '"' + Application.ExecutablePath + "\" --hintergrund");
                else lauf.DeleteValue("LS25-Bruecke", false);
            }
        }

        // ---------------------------------------------------------------- Karte erlauben
        private static string KarteDatei
        {
            get { return Path.Combine(Programm.DatenOrdner, "bruecke-karte.json"); }
        }

        // Fehlt die Datei oder ist sie nicht lesbar, gilt: aus
        private static bool KarteErlaubtLesen()
        {
            try
            {
                // A leading byte-order mark is stripped before parsing.
                string text = File.ReadAllText(KarteDatei, Encoding.UTF8).TrimStart('\uFEFF');
                var werte = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                object wert;
                // Only a JSON boolean true enables the map; a missing key, a string "true" or a
                // number all read as off.
                return werte != null && werte.TryGetValue("erlaubt", out wert) && wert is bool && (bool)wert;
            }
            catch { return false; }
        }

        private static void KarteErlaubtSpeichern(bool erlaubt)
        {
            Directory.CreateDirectory(Programm.DatenOrdner);
            // The JSON is built by hand with two properties: the flag and the UTC time of the
            // change in ISO 8601 format, with milliseconds and a Z suffix.
            string text = "{\n  \"erlaubt\": " + (erlaubt ? "true" : "false") + ",\n  \"am\": \"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"\n}\n";
            // The text goes to a .tmp file first, and only then is the old file deleted and the
            // temporary one moved in, so a failed write leaves the previous file in place. The
            // file is UTF-8 without a byte-order mark.
            File.WriteAllText(KarteDatei + ".tmp", text, new UTF8Encoding(false));
            if (File.Exists(KarteDatei)) File.Delete(KarteDatei);
            File.Move(KarteDatei + ".tmp", KarteDatei);
        }

        private void EinstellungenSpeichern()
        {
            var k = Konfig.Laden(Konfig.Datei);
            // All trailing slashes are removed, so "…/l/abc/" is saved as "…/l/abc".
            k.Werte["leitstelle"] = feldAdresse.Text.Trim().TrimEnd('/');
            k.Werte["schluessel"] = feldSchluessel.Text.Trim();
            k.Werte["ordner"] = feldOrdner.Text.Trim();
            // An empty name removes the key instead of saving an empty string.
            if (feldName.Text.Trim() != "") k.Werte["name"] = feldName.Text.Trim(); else k.Werte.Remove("name");
            k.Werte["infobereich"] = hakenInfobereich.Checked;
            // Pruefen returns null for a usable config or a reason text. The reason is shown in
            // red and ends the save before anything is written.
            string grund = k.Pruefen();
            if (grund != null)
            {
                speicherStatus.ForeColor = Stil.Rot;
                speicherStatus.Text = "✖  " + grund;
                return;
            }
            try { k.Speichern(); }
            catch (Exception ex) { speicherStatus.ForeColor = Stil.Rot; speicherStatus.Text = "✖  Konnte nicht gespeichert werden: " + ex.Message; return; }
            // The registry and the map file are touched only when the choice differs from their
            // current state, and errors there don't stop the save.
            if (hakenAutostart.Checked != AutostartAn()) { try { AutostartSetzen(hakenAutostart.Checked); } catch { } }
            if (hakenKarte.Checked != KarteErlaubtLesen()) { try { KarteErlaubtSpeichern(hakenKarte.Checked); } catch { } }
            speicherStatus.ForeColor = Stil.Gruen;
            speicherStatus.Text = "✔  Gespeichert – die Brücke startet neu.";
            Protokoll(Zeit() + " Einstellungen gespeichert – Brücke startet neu.");
            // gewolltGestoppt is set to false first. BrueckeStoppen clears kind before killing, so
            // Beendet ignores the old process's exit and arms no restart.
            gewolltGestoppt = false;
            BrueckeStoppen();
            BrueckeStarten();
            // After 1.2 seconds the overview is shown again; the timer stops and disposes itself
            // on its first tick.
            var t = new System.Windows.Forms.Timer { Interval = 1200 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); SeiteZeigen(false); };
            t.Start();
        }

        // ---------------------------------------------------------------- bisherige Brücke übernehmen
        // Automatisch: ohne Meldung und ohne Neustart; sonst mit Meldung und Neustart der Brücke
        private bool AusAlterBrueckeUebernehmen(string ordner, bool automatisch)
        {
            // Validates the old config first. An incomplete one aborts before anything is written,
            // with a warning only in the manual case.
            var alt = Konfig.Laden(Path.Combine(ordner, "bruecke.json"));
            if (alt.Pruefen() != null)
            {
                if (!automatisch) MessageBox.Show(this, "In dieser bruecke.json ist keine vollständige Einstellung (Adresse + Schlüssel).", "LS25-Brücke", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var neu = Konfig.Laden(Konfig.Datei);
            // Copies address, key, name and mod folder. An empty name or folder in the old file
            // removes the key here as well, while an empty address or key leaves the current value
            // untouched.
            foreach (string name in new[] { "leitstelle", "schluessel", "name", "ordner" })
            {
                if (alt.Hole(name) != "") neu.Werte[name] = alt.Hole(name);
                else if (name != "leitstelle" && name != "schluessel") neu.Werte.Remove(name);
            }
            neu.Speichern();
            // The id and sent-state files overwrite any in the data folder; missing files and copy
            // errors are skipped.
            foreach (string datei in new[] { "bruecke-id.txt", "bruecke-gesendet.json" })
                try { if (File.Exists(Path.Combine(ordner, datei))) File.Copy(Path.Combine(ordner, datei), Path.Combine(Programm.DatenOrdner, datei), true); } catch { }
            Protokoll(Zeit() + " Einstellungen der bisherigen Brücke übernommen (" + ordner + ").");
            EinstellungenInFelder();
            // In the automatic case the caller is AlteBrueckeSuchen inside Starten, and Starten
            // starts the bridge itself afterwards, so no restart happens here.
            if (!automatisch)
            {
                speicherStatus.ForeColor = Stil.Gruen;
                speicherStatus.Text = "✔  Übernommen und gespeichert – die Brücke startet neu.";
                gewolltGestoppt = false;
                BrueckeStoppen();
                BrueckeStarten();
            }
            return true;
        }

        // Erkennt eine eingerichtete bisherige Brücke (Skript-Version) und bietet die Umstellung an:
        // Einstellungen übernehmen, die alte Brücke anhalten, ihren Autostart-Eintrag dieses Windows-Nutzers aus
        private void AlteBrueckeSuchen()
        {
            // The search is switched off when LS25_BRUECKE_ALT_SUCHE is "0".
            if (Environment.GetEnvironmentVariable("LS25_BRUECKE_ALT_SUCHE") == "0") return;
            // Nothing is migrated once this program's own config is complete.
            if (Konfig.Laden(Konfig.Datei).Pruefen() == null) return;   // schon eingerichtet: nichts zu übernehmen

            // LS25_BRUECKE_ALT_VBS can override the startup script's location; otherwise the
            // user's Startup folder is used.
            string vbs = Environment.GetEnvironmentVariable("LS25_BRUECKE_ALT_VBS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "LS25-Bruecke.vbs");
            if (!File.Exists(vbs)) return;

            string ordner = null;
            try
            {
                // Looks in the startup script for a path ending in .vbs with three quote
                // characters before it and two after, and takes that script's folder as the old
                // bridge folder.
                var inhalt = Regex.Match(File.ReadAllText(vbs), @"""""""(.+?\.vbs)""""");
                if (inhalt.Success) ordner = Path.GetDirectoryName(inhalt.Groups[1].Value);
            }
            catch { }
            // If no folder was found, or it holds no bruecke.json, the search ends silently.
            if (ordner == null || !File.Exists(Path.Combine(ordner, "bruecke.json"))) return;
            if (Konfig.Laden(Path.Combine(ordner, "bruecke.json")).Pruefen() != null) return;  // dort ist auch keine vollständige Einstellung

            // The window is shown first so the question box has a visible owner.
            Zeigen();
            var antwort = MessageBox.Show(this,
                "Auf diesem PC ist schon die bisherige Brücke (Skript-Version) eingerichtet:\n" + ordner + "\n\n" +
                "Ihre Einstellungen (Adresse, Schlüssel, Name) übernehmen und die alte Brücke samt ihrem Autostart ausschalten?\n\n" +
                "(Die alten Dateien bleiben liegen und können später gelöscht werden.)",
                "LS25-Brücke", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (antwort != DialogResult.Yes) return;
            if (!AusAlterBrueckeUebernehmen(ordner, true)) return;

            try
            {
                // The old process id comes from bruecke.pid, and that process is killed only if
                // its name is node. Any failure, such as a missing file or a process that has
                // already ended, skips the rest of this block.
                int nummer = int.Parse(File.ReadAllText(Path.Combine(ordner, "bruecke.pid")).Trim());
                Process laufend = Process.GetProcessById(nummer);
                if (laufend.ProcessName.ToLower() == "node") { laufend.Kill(); laufend.WaitForExit(3000); Protokoll(Zeit() + " Bisherige Brücke beendet."); }
                try { File.Delete(Path.Combine(ordner, "bruecke.pid")); } catch { }
            }
            catch { }
            // Deleting the startup script switches off the old autostart; the other old files
            // stay.
            try { File.Delete(vbs); Protokoll(Zeit() + " Autostart der bisherigen Brücke ausgeschaltet."); } catch { }
            // This program's autostart is switched on only if it isn't set already.
            if (!AutostartAn()) { try { AutostartSetzen(true); Protokoll(Zeit() + " Autostart für das neue Programm eingeschaltet."); } catch { } }
        }

        // ====================================================================== Brücke starten/stoppen
        private void Starten()
        {
            // Migration runs before the config check, so migrated settings already count as
            // complete here.
            AlteBrueckeSuchen();
            string fehlt = Konfig.Laden(Konfig.Datei).Pruefen();
            if (fehlt != null)
            {
                gewolltGestoppt = true;
                // A background start with incomplete settings only logs a hint and stays stopped.
                if (startImHintergrund)
                {
                    Protokoll(Zeit() + " Noch nicht eingerichtet – bitte das Fenster öffnen und Link + Schlüssel eintragen.");
                    return;
                }
                // erster Programmstart: beim Einrichten helfen
                Zeigen();
                using (var willkommen = new Willkommenfenster())
                {
                    // ShowDialog blocks until the welcome dialog closes. On OK the fields are
                    // reloaded and the bridge starts; any other result opens the settings page.
                    DialogResult ergebnis = willkommen.ShowDialog(this);
                    Stil.DunklerTitel(this);   // Titelleiste nach dem Dialog wieder dunkel
                    if (ergebnis == DialogResult.OK) { EinstellungenInFelder(); Protokoll(Zeit() + " Eingerichtet – die Brücke startet."); gewolltGestoppt = false; BrueckeStarten(); }
                    else { Protokoll(Zeit() + " Willkommen! Du kannst die Brücke jederzeit unter \"Einstellungen\" einrichten und dann starten."); SeiteZeigen(true); }
                }
                return;
            }
            gewolltGestoppt = false;
            BrueckeStarten();
        }

        private void StartStopp()
        {
            // kind is non-null while a child process is held and its exit hasn't been handled yet.
            if (kind != null)
            {
                gewolltGestoppt = true;
                BrueckeStoppen();
                Protokoll(Zeit() + " Brücke gestoppt.");
            }
            else
            {
                // With incomplete settings, a start request opens the settings page instead.
                if (Konfig.Laden(Konfig.Datei).Pruefen() != null)
                {
                    Zeigen();
                    SeiteZeigen(true);
                    return;
                }
                gewolltGestoppt = false;
                BrueckeStarten();
            }
            // Refreshes at once instead of waiting up to a second for the timer.
            StatusAktualisieren();
        }

        // node.exe und bruecke.js liegen im Programmordner – node.exe startet bruecke.js.
        private string NodeExe
        {
            get
            {
                string eigen = Path.Combine(Programm.AppOrdner, "node", "node.exe");
                // The bundled node.exe is preferred; otherwise the bare name relies on the system
                // search path.
                return File.Exists(eigen) ? eigen : "node.exe";   // sonst node.exe aus dem Suchpfad
            }
        }
        private string Skript { get { return Path.Combine(Programm.AppOrdner, "bruecke", "bruecke.js"); } }

        private void BrueckeStarten()
        {
            // A second start while a process is held is ignored.
            if (kind != null) return;
            letzterFehler = null;
            modOrdner = null;
            // Status, error and pid files from a previous run are deleted, so their content isn't
            // taken for the new process.
            foreach (string datei in new[] { "bruecke-status.txt", "bruecke-fehler.txt", "bruecke.pid" })
                try { File.Delete(Path.Combine(Programm.DatenOrdner, datei)); } catch { }

            // The script path is quoted to stay one argument. Output and error are read line by
            // line as UTF-8, and the working directory is the data folder.
            var info = new ProcessStartInfo(NodeExe, '"' + Skript + '"')
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Programm.DatenOrdner
            };
            // The child gets the data folder in LS25_BRUECKE_ORDNER and LS25_BRUECKE_APP set to 1.
            info.EnvironmentVariables["LS25_BRUECKE_ORDNER"] = Programm.DatenOrdner;
            info.EnvironmentVariables["LS25_BRUECKE_APP"] = "1";

            var p = new Process { StartInfo = info, EnableRaisingEvents = true };
            // Both streams go through Ausgabe, which runs on the process's reader threads.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) Ausgabe(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) Ausgabe(e.Data); };
            // Exited fires on another thread. Beendet is posted to the UI thread with this
            // specific process, so it can tell whether that process is still the current one.
            p.Exited += delegate
            {
                MethodInvoker beendet = () => Beendet(p);
                try { BeginInvoke(beendet); } catch { }
            };
            try
            {
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // kind and seit are set only after a successful start. A failure leaves kind null,
                // records the error for the bridge card and arms no restart.
                kind = p;
                seit = DateTime.Now;
            }
            catch (Exception e)
            {
                letzterFehler = "Brücke konnte nicht gestartet werden: " + e.Message;
                Protokoll(Zeit() + " " + letzterFehler);
            }
            StatusAktualisieren();
        }

        private void BrueckeStoppen()
        {
            // kind is cleared before killing, so Beendet ignores this process's exit. Killing
            // waits up to three seconds, and errors, for example from an already exited process,
            // are ignored.
            Process p = kind;
            kind = null;
            if (p == null) return;
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
            try { File.Delete(Path.Combine(Programm.DatenOrdner, "bruecke.pid")); } catch { }
            // The status file is overwritten with BEENDET and the local date and time.
            try { File.WriteAllText(Path.Combine(Programm.DatenOrdner, "bruecke-status.txt"), "BEENDET " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "\n"); } catch { }
        }

        private void Beendet(Process p)
        {
            if (!ReferenceEquals(kind, p)) return;  // schon ersetzt
            kind = null;
            string fehler = null;
            // A non-empty bruecke-fehler.txt from the bridge counts as a permanent error; a
            // missing or unreadable file counts as none.
            try { fehler = File.ReadAllText(Path.Combine(Programm.DatenOrdner, "bruecke-fehler.txt"), Encoding.UTF8).Trim(); } catch { }
            if (!string.IsNullOrEmpty(fehler))
            {
                // Endgültiger Fehler (z.B. falsche Adresse oder Schlüssel) – kein automatischer Neustart
                letzterFehler = fehler;
                // Set so neither the restart timer nor a later tick starts the bridge again after
                // a permanent error.
                gewolltGestoppt = true;
                Protokoll(Zeit() + " ✖ " + fehler);
            }
            else if (!gewolltGestoppt)
            {
                letzterFehler = "Die Brücke wurde unerwartet beendet – Neustart in 10 Sekunden.";
                Protokoll(Zeit() + " " + letzterFehler);
                // Stopping before starting resets the ten-second countdown if it was already
                // running.
                neustartTimer.Stop();
                neustartTimer.Start();
            }
            StatusAktualisieren();
        }

        private void Ausgabe(string zeile)
        {
            // Called on the process reader threads, so the protocol update is posted to the UI
            // thread; errors after the window is gone are ignored.
            MethodInvoker protokollieren = () => Protokoll(zeile);
            try { BeginInvoke(protokollieren); } catch { }
            // A line such as "Mod-Ordner: X" sets modOrdner to the trimmed X, which the game check
            // in StatusAktualisieren uses.
            var m = Regex.Match(zeile, @"Mod-Ordner: (.+)$");
            if (m.Success) modOrdner = m.Groups[1].Value.Trim();
        }

        // ====================================================================== Protokoll
        private static string Zeit()
        {
            // Time of day for protocol lines; the log file adds the date in front.
            return DateTime.Now.ToString("HH:mm:ss");
        }

        private void Protokoll(string zeile)
        {
            // Keeps the last 400 lines: adding the 401st removes the oldest.
            zeilen.Add(zeile);
            if (zeilen.Count > 400) zeilen.RemoveRange(0, zeilen.Count - 400);
            if (protokoll != null)
            {
                // Below the cap, lines are appended. Once the list is full, each new line rebuilds
                // the box text from the list, so the box never shows more than 400 lines. The
                // caret is then moved to the end to scroll the newest line into view.
                if (zeilen.Count >= 400) protokoll.Text = string.Join("\r\n", zeilen);   // gedeckelt: neu aufbauen
                else protokoll.AppendText((protokoll.TextLength > 0 ? "\r\n" : "") + zeile);
                protokoll.SelectionStart = protokoll.TextLength;
                protokoll.ScrollToCaret();
            }
            try
            {
                string datei = Path.Combine(Programm.DatenOrdner, "bruecke.log");
                var info = new FileInfo(datei);
                // Above 2 MiB the log is renamed to .alt, replacing any older .alt, and a new log
                // starts, so only one old generation is kept. Errors are ignored so logging never
                // disturbs the window.
                if (info.Exists && info.Length > 2 * 1024 * 1024)
                {
                    File.Delete(datei + ".alt");
                    File.Move(datei, datei + ".alt");
                }
                File.AppendAllText(datei, DateTime.Now.ToString("dd.MM.yyyy") + " " + zeile + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        // ====================================================================== Anzeige
        private void StatusAktualisieren()
        {
            // Runs every second and after each start, stop and exit.
            bool laeuft = kind != null;
            knopfStartStopp.Text = laeuft ? "■  Brücke stoppen" : "▶  Brücke starten";
            menueStartStopp.Text = laeuft ? "Brücke stoppen" : "Brücke starten";

            // Reads the config file on each call; a missing-settings reason also appears in the
            // clickable hint.
            string fehlt = Konfig.Laden(Konfig.Datei).Pruefen();
            hinweis.Text = fehlt != null ? "⚠  " + fehlt + " → Einstellungen" : "";

            // Brücke
            if (laeuft) karteBruecke.Setzen("Läuft", "seit " + seit.ToString("HH:mm") + " Uhr  ·  Version " + Version(), Stil.Gruen);
            else if (letzterFehler != null) karteBruecke.Setzen("Gestoppt", letzterFehler, Stil.Rot);
            else karteBruecke.Setzen("Gestoppt", fehlt != null ? "Einstellungen fehlen" : "Mit \"Brücke starten\" einschalten", Stil.Grau);

            // Leitstelle
            string leitstelle = "";
            try { leitstelle = File.ReadAllText(Path.Combine(Programm.DatenOrdner, "bruecke-status.txt"), Encoding.UTF8).Trim(); } catch { }
            string leitkurz;
            // Without a running process the status file isn't evaluated. Otherwise its prefix
            // decides the card: the standby prefix is tested before plain VERBUNDEN because both
            // begin with VERBUNDEN. Anything else, including an empty or missing file, shows as
            // connecting.
            if (!laeuft) { karteLeitstelle.Setzen("Nicht verbunden", "Brücke ist aus", Stil.Grau); leitkurz = "gestoppt"; }
            else if (leitstelle.StartsWith("VERBUNDEN - in BEREITSCHAFT"))
            {
                // Takes the text between "aktiv: " and ") (Stand", so "(aktiv: PC Büro) (Stand …)"
                // gives "PC Büro". Without a match, a generic text is shown.
                var m = Regex.Match(leitstelle, @"aktiv: (.+?)\) \(Stand");
                karteLeitstelle.Setzen("Bereitschaft", "Aktiv ist gerade: " + (m.Success ? m.Groups[1].Value : "eine andere Brücke"), Stil.Gelb);
                leitkurz = "Bereitschaft";
            }
            else if (leitstelle.StartsWith("VERBUNDEN"))
            {
                karteLeitstelle.Setzen("Verbunden", Konfig.Laden(Konfig.Datei).Hole("leitstelle").Replace("https://", ""), Stil.Gruen);
                leitkurz = "verbunden";
            }
            else if (leitstelle.StartsWith("KEINE VERBINDUNG"))
            {
                // Drops the 16-character prefix and the character after it, then a trailing
                // "(Stand …)" part, and passes the rest through Klartext.
                string grund = Regex.Replace(leitstelle.Substring(17).Trim(), @"\s*\(Stand .*\)$", "");
                karteLeitstelle.Setzen("Keine Verbindung", Klartext(grund), Stil.Rot);
                leitkurz = "keine Verbindung";
            }
            else { karteLeitstelle.Setzen("Verbinde …", "", Stil.Gelb); leitkurz = "verbinde"; }

            // LS25 (erkannt anhand einer frischen anlagen.xml im Mod-Ordner)
            bool spielLaeuft = false;
            // The game counts as running when anlagen.xml in the mod folder was written less than
            // 30 seconds ago. For example, a write 12 seconds ago gives 12 < 30 and "Spiel läuft".
            // An unknown mod folder or an error means not running.
            if (modOrdner != null)
                try { spielLaeuft = (DateTime.Now - File.GetLastWriteTime(Path.Combine(modOrdner, "anlagen.xml"))).TotalSeconds < 30; } catch { }
            if (spielLaeuft) karteSpiel.Setzen("Spiel läuft", "Mod FS25_Brandmeldeanlage aktiv", Stil.Gruen);
            else karteSpiel.Setzen("Nicht erkannt", laeuft ? "LS25 mit der Mod starten" : "", Stil.Grau);

            // Symbol im Infobereich
            string tipp = "LS25-Brücke – " + leitkurz + (spielLaeuft ? " · LS25 läuft" : "");
            // The tooltip is cut to 63 characters, the limit NotifyIcon.Text accepts.
            tray.Text = tipp.Length > 63 ? tipp.Substring(0, 63) : tipp;
        }

        // Guter Klartext: "fetch failed" sagt dem Nutzer nichts
        private static string Klartext(string grund)
        {
            // Network errors become one plain hint, and messages that mention the key are kept as
            // they are. Others containing 401 or 403 get a prefix, so "HTTP 401" becomes
            // "Schlüssel falsch? HTTP 401"; anything else is returned unchanged.
            if (grund.Contains("fetch failed") || grund.Contains("ENOTFOUND") || grund.Contains("ECONNREFUSED"))
                return "Leitstelle nicht erreichbar – Internet/Adresse prüfen";
            if (grund.ToLower().Contains("schlüssel") || grund.ToLower().Contains("schluessel")) return grund;
            if (grund.Contains("401") || grund.Contains("403")) return "Schlüssel falsch? " + grund;
            return grund;
        }

    }
}
