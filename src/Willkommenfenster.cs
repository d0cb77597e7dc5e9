using System;
using System.Drawing;
using System.Windows.Forms;

namespace LS25Bruecke
{
    /// <summary>Erster Programmstart: fragt Adresse und Brücken-Schlüssel ab und speichert sie.</summary>
    internal class Willkommenfenster : Form
    {
        private readonly TextBox feldAdresse, feldSchluessel;
        private readonly Label fehler;

        public Willkommenfenster()
        {
            Text = "Willkommen bei der LS25-Brücke";
            BackColor = Stil.Bg;
            ForeColor = Stil.Text;
            Font = Stil.Schrift(9.5f);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Stil.S(520), Stil.S(300));

            int x = Stil.S(24), breite = Stil.S(472), y = Stil.S(20);
            var einleitung = new Label
            {
                Text = "Damit die Brücke LS25 mit eurer Leitstelle verbindet, braucht sie die Adresse der Leitstelle und den Brücken-Schlüssel.",
                AutoSize = false, Location = new Point(x, y), Size = new Size(breite, Stil.S(40)), ForeColor = Stil.Dim, BackColor = Color.Transparent, UseMnemonic = false
            };
            Controls.Add(einleitung);
            y += Stil.S(48);

            feldAdresse = Eingabe("Adresse (Link) der Leitstelle", x, y, breite);
            feldAdresse.Text = "https://leitstelle.example";
            y += Stil.S(64);
            feldSchluessel = Eingabe("Brücken-Schlüssel", x, y, breite);
            feldSchluessel.UseSystemPasswordChar = true;
            feldSchluessel.AccessibleName = "Brücken-Schlüssel";
            y += Stil.S(60);

            fehler = Stil.Beschriftung("", 9.5f, Stil.Rot);
            fehler.Location = new Point(x, y);
            Controls.Add(fehler);

            var ok = Stil.Knopf("Speichern && starten", true);
            ok.SetBounds(ClientSize.Width - x - Stil.S(300), ClientSize.Height - Stil.S(56), Stil.S(180), Stil.S(36));
            var spaeter = Stil.Knopf("Später", false);
            spaeter.SetBounds(ClientSize.Width - x - Stil.S(110), ok.Top, Stil.S(110), Stil.S(36));
            spaeter.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(spaeter);
            AcceptButton = ok;
            CancelButton = spaeter;

            ok.Click += (s, e) => Speichern();
            Shown += (s, e) => Stil.DunklerTitel(this);
        }

        // Feldname in Fett, darunter das Eingabefeld
        private TextBox Eingabe(string name, int x, int y, int breite)
        {
            var l = Stil.Beschriftung(name, 9.5f, Stil.Text);
            l.Font = Stil.Schrift(9.5f, FontStyle.Bold);
            l.Location = new Point(x, y);
            Controls.Add(l);
            var feld = Stil.Feld();
            feld.SetBounds(x, y + Stil.S(24), breite, Stil.S(28));
            Controls.Add(feld);
            return feld;
        }

        // Erst wenn die Einstellungen vollständig sind, wird gespeichert und der Dialog geschlossen
        private void Speichern()
        {
            var k = Konfig.Laden(Konfig.Datei);
            k.Werte["leitstelle"] = feldAdresse.Text.Trim().TrimEnd('/');
            k.Werte["schluessel"] = feldSchluessel.Text.Trim();
            string grund = k.Pruefen();
            if (grund != null) { fehler.Text = "✖  " + grund; return; }
            try { k.Speichern(); }
            catch (Exception ex) { fehler.Text = "✖  Konnte nicht gespeichert werden: " + ex.Message; return; }
            DialogResult = DialogResult.OK;
        }
    }
}
