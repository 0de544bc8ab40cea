using System;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ValbeNia
{
    // Holt die aktuelle Wetterlage (Bright Sky, keine Schlüssel nötig) und bildet sie
    // aufs Sonnenkind ab: Sonne scheint / Wolken / Regen / Gewitter.
    internal static class Wetterdienst
    {
        /// <summary>
        /// Invariant culture keeps a point as the decimal separator in the URL and when parsing
        /// coordinates, whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // Identifizierung gegenüber den Wetter-/Geodiensten: "<Produkt>/<Version> (+<Projektadresse>; <Kontakt>)".
        private const string Agent = "Musterfirma-Bildschirmschoner/" + AppInfo.Version + " (+https://www.beispiel-it.example; info@beispiel-it.example)";

        // Bright Sky (https://api.brightsky.dev) – aktuelles Wetter an der Position.
        // Rückgabe: "sonne" | "wolken" | "regen" | "gewitter" | null (nicht erreichbar).
        public static string Aktuell(double breite, double laenge)
        {
            try
            {
                // "0.####" rounds to at most four decimals and drops trailing zeros, e.g.
                // 52.520008 becomes "52.52".
                string url = string.Format(Inv,
                    "{2}/current_weather?lat={0:0.####}&lon={1:0.####}", breite, laenge, Basis("BrightSky", "https://api.brightsky.dev"));
                string json = Laden(url);
                string condition = Feld(json, "condition");
                string icon = Feld(json, "icon");
                double wolken = Zahl(json, "cloud_cover");

                // Order matters: thunderstorm is checked before rain and rain before clouds, so
                // the most severe matching state wins.
                if (condition == "thunderstorm" || icon == "thunderstorm")
                    return "gewitter";
                if (condition == "rain" || condition == "sleet"
                    || condition == "hail" || condition == "snow"
                    || icon == "rain" || icon == "sleet"
                    || icon == "hail" || icon == "snow")
                    return "regen";
                // A NaN cloud cover never counts as cloudy; from 70 percent on it does, e.g. 70
                // gives clouds and 69 falls through.
                if (condition == "fog" || icon == "fog"
                    || icon == "cloudy"
                    || (!double.IsNaN(wolken) && wolken >= 70))
                    return "wolken";

                // Meldet der Anbieter gar nichts, gilt das als nicht erreichbar.
                if (string.IsNullOrEmpty(condition) && string.IsNullOrEmpty(icon) && double.IsNaN(wolken))
                    return null;
                // Any other report, including a known condition with cloud cover below 70, counts
                // as sunshine.
                return "sonne";
            }
            catch (Exception)
            {
                // Network, HTTP and parse errors all end up as null, the same as an empty report.
                return null;
            }
        }

        // Nominatim (OpenStreetMap) – Klarname, Breitengrad und Längengrad aus der PLZ.
        // Rückgabe: true/false.
        public static bool OrtSuchen(string plz, out string ort, out double breite, out double laenge)
        {
            ort = null;
            breite = double.NaN;
            laenge = double.NaN;
            try
            {
                // With limit=1, the first lat, lon and display_name in the text belong to the
                // single result.
                string url = Basis("Nominatim", "https://nominatim.openstreetmap.org") + "/search?format=json&limit=1&country=de&postalcode=" + Uri.EscapeDataString(plz.Trim());
                string json = Laden(url);
                string latS = Feld(json, "lat");
                string lonS = Feld(json, "lon");
                string disp = Feld(json, "display_name");
                // Without coordinates, the out values stay null and NaN.
                if (latS == null || lonS == null) return false;
                breite = double.Parse(latS, Inv);
                laenge = double.Parse(lonS, Inv);
                ort = KurzerOrt(disp, plz);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Aus "Berlin, Charlottenburg-Wilmersdorf, Berlin, 10585, Deutschland" das erste Stück,
        // das weder leer noch die PLZ noch eine reine Zahl ist (überwiegend der Ortsname).
        private static string KurzerOrt(string name, string plz)
        {
            // Without a display name, the postal code itself serves as the place name.
            if (string.IsNullOrEmpty(name)) return plz;
            foreach (string teil in name.Split(','))
            {
                string t = teil.Trim();
                if (t.Length == 0 || t == plz.Trim()) continue;
                if (Regex.IsMatch(t, @"^\d+$")) continue;
                return t;
            }
            // If every piece was skipped, the full name is returned.
            return name;
        }

        // Basisadresse aus den appSettings der .scr-Konfiguration, ohne Eintrag die des echten Dienstes.
        private static string Basis(string schluessel, string standard)
        {
            return ConfigurationManager.AppSettings[schluessel] ?? standard;
        }

        private static string Laden(string url)
        {
            // The OR adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.UserAgent] = Agent;
                return client.DownloadString(url);
            }
        }

        // Sehr einfache, aber ausreichende Text-Suche im JSON (keine Library nötig).
        private static string Feld(string json, string name)
        {
            // Only the first occurrence of the key counts. The pattern lets escaped quotes
            // through, and Unescape decodes them.
            Match treffer = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!treffer.Success) return null;
            return Regex.Unescape(treffer.Groups[1].Value);
        }

        private static double Zahl(string json, string name)
        {
            // Only unquoted numbers without an exponent match; a missing key gives NaN.
            Match treffer = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*(-?[0-9.]+)");
            double wert;
            if (!treffer.Success || !double.TryParse(treffer.Groups[1].Value, NumberStyles.Float, Inv, out wert)) return double.NaN;
            return wert;
        }
    }
}
