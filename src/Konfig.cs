using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace LS25Bruecke
{
    /// <summary>Die Einstellungen der Brücke in bruecke.json (leitstelle, schluessel, name, ordner, …).</summary>
    internal class Konfig
    {
        private readonly string pfad;
        private readonly Dictionary<string, object> werte = new Dictionary<string, object>();

        private Konfig(string pfad)
        {
            this.pfad = pfad;
        }

        public static string Datei
        {
            get { return Path.Combine(Programm.DatenOrdner, "bruecke.json"); }
        }

        /// <summary>Alle Schlüssel der Datei; unbekannte bleiben beim Speichern erhalten.</summary>
        public Dictionary<string, object> Werte
        {
            get { return werte; }
        }

        // Fehlt die Datei oder ist sie nicht lesbar, sind die Einstellungen leer
        public static Konfig Laden(string pfad)
        {
            var k = new Konfig(pfad);
            try
            {
                string text = File.ReadAllText(pfad, Encoding.UTF8).TrimStart('\uFEFF');
                var gelesen = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (gelesen != null)
                    foreach (var paar in gelesen) k.werte[paar.Key] = paar.Value;
            }
            catch { }
            return k;
        }

        public string Hole(string name)
        {
            object wert;
            return werte.TryGetValue(name, out wert) && wert != null ? Convert.ToString(wert, CultureInfo.InvariantCulture) : "";
        }

        public bool HoleBool(string name, bool standard)
        {
            object wert;
            return werte.TryGetValue(name, out wert) && wert is bool ? (bool)wert : standard;
        }

        /// <summary>null, wenn Adresse und Schlüssel vollständig sind, sonst der Grund.</summary>
        public string Pruefen()
        {
            string adresse = Hole("leitstelle").Trim();
            if (adresse == "") return "Adresse der Leitstelle fehlt";
            if (!Regex.IsMatch(adresse, "^https?://.+")) return "Adresse der Leitstelle muss mit https:// beginnen";
            string schluessel = Hole("schluessel").Trim();
            // Der Platzhalter aus der Vorlage zählt nicht als Schlüssel
            if (schluessel == "" || schluessel.Contains("HIER")) return "Brücken-Schlüssel fehlt";
            return null;
        }

        public void Speichern()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllText(pfad, new JavaScriptSerializer().Serialize(werte), new UTF8Encoding(false));
        }
    }
}
