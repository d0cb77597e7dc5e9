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

            var adresse = Stil.Beschriftung("Adresse (Link) der Leitstelle", 9.5f, Stil.Text);
            adresse.Font = Stil.Schrift(9.5f, FontStyle.Bold);
            adresse.Location = new Point(x, y);
            Controls.Add(adresse);
            y += Stil.S(24);
            feldAdresse = Stil.Feld();
            feldAdresse.Text = "https://leitstelle.example";
            feldAdresse.SetBounds(x, y, breite, Stil.S(28));
            Controls.Add(feldAdresse);
            y += Stil.S(40);

            var schluessel = Stil.Beschriftung("Brücken-Schlüssel", 9.5f, Stil.Text);
            schluessel.Font = Stil.Schrift(9.5f, FontStyle.Bold);
            schluessel.Location = new Point(x, y);
            Controls.Add(schluessel);
            y += Stil.S(24);
            feldSchluessel = Stil.Feld();
            feldSchluessel.UseSystemPasswordChar = true;
            feldSchluessel.AccessibleName = "Brücken-Schlüssel";
            feldSchluessel.SetBounds(x, y, breite, Stil.S(28));
            Controls.Add(feldSchluessel);
            y += Stil.S(36);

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
