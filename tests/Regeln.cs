/*
 * Tests for the rules the bridge program rests on: checking the settings, describing the dispatch
 * address and turning failure reasons into plain text. Each settings test first calls Lauf.Daten,
 * which creates a fresh temporary data folder and points the environment variables at it. The test
 * then writes or reads bruecke.json there through Konfig. Hauptfenster's private static Klartext
 * is reached by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LS25Bruecke.Tests
{
    /// <summary>Die Regeln, auf denen die Aufgaben ruhen: Einstellungen prüfen, Adresse beschreiben, Gründe im Klartext.</summary>
    public class Regeln
    {
        [Theory]
        [InlineData("", "k", "Adresse der Leitstelle fehlt")]
        [InlineData("leitstelle.example", "k", "Adresse der Leitstelle muss mit https:// beginnen")]
        [InlineData("https://leitstelle.example", "", "Brücken-Schlüssel fehlt")]
        [InlineData("https://leitstelle.example", "HIER-EINTRAGEN", "Brücken-Schlüssel fehlt")]
        [InlineData("http://127.0.0.1:8080", "k", null)]
        public void Pruefen_nennt_den_ersten_fehlenden_Teil(string adresse, string schluessel, string grund)
        {
            // Daten(null) writes no settings file, so each case writes its own JSON; the values
            // are pasted in unescaped, which works only while the test data holds no quotes or
            // backslashes.
            string datei = Path.Combine(Lauf.Daten(null), "bruecke.json");
            File.WriteAllText(datei, "{\"leitstelle\":\"" + adresse + "\",\"schluessel\":\"" + schluessel + "\"}");
            Assert.Equal(grund, Konfig.Laden(datei).Pruefen());
        }

        [Theory]
        [InlineData("", "", true)]
        [InlineData("https://leitstelle.example/l/Wache%20Nord/karte", "Leitstelle \"Wache Nord\" auf leitstelle.example", false)]
        [InlineData("https://leitstelle.example/", "Führt zur Startseite von leitstelle.example, nicht zu einer bestimmten Leitstelle", true)]
        [InlineData("ftp://leitstelle.example/l/x", "Keine gültige Adresse – sie muss mit https:// beginnen", true)]
        public void LeitstelleBeschreibung_je_Art_der_Adresse(string adresse, string zeile, bool gelb)
        {
            bool warnung;
            Assert.Equal(zeile, Programm.LeitstelleBeschreibung(adresse, out warnung));
            // The warning flag is checked only when a description comes back; for an empty address
            // only the empty line is asserted.
            if (zeile != "") Assert.Equal(gelb, warnung);
        }

        [Fact]
        public void Konfig_liest_mit_BOM_behaelt_unbekannte_Schluessel_und_ist_ohne_Datei_leer()
        {
            string daten = Lauf.Daten(null);
            string datei = Path.Combine(daten, "neu", "bruecke.json");
            // The file lies in a folder that does not exist yet, so this checks that loading a
            // missing file gives empty values rather than failing.
            Assert.Equal("", Konfig.Laden(datei).Hole("leitstelle"));
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            File.WriteAllText(datei, "\uFEFF{\"leitstelle\":\"https://x\",\"infobereich\":\"false\",\"extra\":{\"a\":1}}", new System.Text.UTF8Encoding(true));
            var k = Konfig.Laden(datei);
            // True is the given default, and the test expects it even though the stored value is
            // the string "false".
            Assert.True(k.HoleBool("infobereich", true));
            k.Werte["schluessel"] = "neu";
            k.Speichern();
            byte[] roh = File.ReadAllBytes(datei);
            // The file was read with a BOM, but after Speichern it must start directly with '{'.
            Assert.Equal((byte)'{', roh[0]);
            var wieder = Konfig.Laden(datei);
            Assert.Equal("https://x|neu", wieder.Hole("leitstelle") + "|" + wieder.Hole("schluessel"));
            Assert.Contains("\"extra\":{\"a\":1}", File.ReadAllText(datei));
        }

        [Theory]
        [InlineData("fetch failed", "Leitstelle nicht erreichbar – Internet/Adresse prüfen")]
        [InlineData("Brücken-Schlüssel abgelehnt (HTTP 401)", "Brücken-Schlüssel abgelehnt (HTTP 401)")]
        [InlineData("HTTP 403", "Schlüssel falsch? HTTP 403")]
        [InlineData("HTTP 500", "HTTP 500")]
        public void Klartext_fuer_Verbindungsfehler(string grund, string klartext)
        {
            var methode = typeof(Hauptfenster).GetMethod("Klartext", BindingFlags.NonPublic | BindingFlags.Static);
            // The cases show three paths: "fetch failed" is rewritten, HTTP 403 gets a hint
            // prefix, and other reasons pass through unchanged.
            Assert.Equal(klartext, methode.Invoke(null, new object[] { grund }));
        }
    }
}
