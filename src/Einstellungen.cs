/*
 * Holds the screen saver's settings with built-in defaults and stores them as string values under
 * one key in HKEY_CURRENT_USER. Laden starts from the defaults and overwrites each value found in
 * the registry, and Speichern writes every field back. Numbers use the invariant culture, booleans
 * are "1" or "0", and the timestamp uses the round-trip "o" format, so what Speichern writes can
 * be read back by Laden. Both methods swallow all exceptions.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace ValbeNia
{
    internal sealed class Einstellungen
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Ton = "normal";
        public string Wetter = "live";
        public string Postleitzahl = "90431";
        public string Ort = "Nürnberg";
        public double Breite = 49.4406;
        public double Laenge = 11.0336;
        public string Tempo = "echt";
        public string Kamera = "schwenk";
        public bool AlleBildschirme = true;
        public string Grafik = "auto";
        public bool SoftwareGemerkt;
        public string LetztesWetter = "";
        public DateTime LetzterAbruf = DateTime.MinValue;

        public static Einstellungen Laden()
        {
            var e = new Einstellungen();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\MISARIX Datentechnik\\Zäh GmbH"))
                {
                    // If the key does not exist yet, all defaults are returned.
                    if (k == null) return e;
                    e.Ton = Text(k, "Ton", e.Ton);
                    e.Wetter = Text(k, "Wetter", e.Wetter);
                    e.Postleitzahl = Text(k, "Postleitzahl", e.Postleitzahl);
                    e.Ort = Text(k, "Ort", e.Ort);
                    e.Breite = Zahl(k, "Breite", e.Breite);
                    e.Laenge = Zahl(k, "Laenge", e.Laenge);
                    e.Tempo = Text(k, "Tempo", e.Tempo);
                    e.Kamera = Text(k, "Kamera", e.Kamera);
                    // Only the exact text "1" counts as true; "true" or "yes" read as false.
                    e.AlleBildschirme = Text(k, "AlleBildschirme", e.AlleBildschirme ? "1" : "0") == "1";
                    e.Grafik = Text(k, "Grafik", e.Grafik);
                    e.SoftwareGemerkt = Text(k, "SoftwareGemerkt", "0") == "1";
                    e.LetztesWetter = Text(k, "LetztesWetter", e.LetztesWetter);
                    DateTime t;
                    // An empty or unparsable value keeps DateTime.MinValue. RoundtripKind keeps
                    // the DateTimeKind that the "o" format wrote.
                    if (DateTime.TryParse(Text(k, "LetzterAbruf", ""), Inv,
                        DateTimeStyles.RoundtripKind, out t))
                        e.LetzterAbruf = t;
                }
            }
            catch (Exception) { }
            // After an exception, the fields read before the failure keep their loaded values and
            // the rest keep their defaults.
            return e;
        }

        public void Speichern()
        {
            try
            {
                // CreateSubKey opens the key or creates it. Any write failure is swallowed, so the
                // caller is not told when saving fails.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\MISARIX Datentechnik\\Zäh GmbH"))
                {
                    k.SetValue("Ton", Ton);
                    k.SetValue("Wetter", Wetter);
                    k.SetValue("Postleitzahl", Postleitzahl ?? "");
                    k.SetValue("Ort", Ort ?? "");
                    // "0.#####" keeps at most five decimals: 49.4406 stays "49.4406" and 11.033612
                    // becomes "11.03361".
                    k.SetValue("Breite", Breite.ToString("0.#####", Inv));
                    k.SetValue("Laenge", Laenge.ToString("0.#####", Inv));
                    k.SetValue("Tempo", Tempo);
                    k.SetValue("Kamera", Kamera);
                    k.SetValue("AlleBildschirme", AlleBildschirme ? "1" : "0");
                    k.SetValue("Grafik", Grafik);
                    k.SetValue("SoftwareGemerkt", SoftwareGemerkt ? "1" : "0");
                    k.SetValue("LetztesWetter", LetztesWetter ?? "");
                    k.SetValue("LetzterAbruf", LetzterAbruf.ToString("o", Inv));
                }
            }
            catch (Exception) { }
        }

        private static string Text(RegistryKey k, string name, string standard)
        {
            object v = k.GetValue(name);
            // Convert.ToString also turns non-string registry values such as DWORDs into text.
            return v == null ? standard : Convert.ToString(v, Inv);
        }

        private static double Zahl(RegistryKey k, string name, double standard)
        {
            double d;
            // A missing value becomes "", which fails to parse, so the default is returned. Float
            // style allows a sign, a decimal point and an exponent, but no thousands separators.
            return double.TryParse(Text(k, name, ""), System.Globalization.NumberStyles.Float,
                Inv, out d) ? d : standard;
        }
    }
}
