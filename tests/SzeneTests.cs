/*
 * Loads the scene page in headless Chromium with a script injected at the start of head, then
 * reads the dumped DOM to see which messages the page posted. Query parameters pass the settings
 * the page starts with. An extra browser switch can take WebGL away.
 */
using System.IO;
using Xunit;

namespace ValbeNia.Tests
{
    // Die Szene web/index.html in Debians Chromium; window.chrome.webview liefert ein kleines
    // Geschirr, das die Meldungen der Seite ins Dokument schreibt und nach "ready" Regen schickt.
    public class SzeneTests
    {
        /// <summary>
        /// The injected object stores handlers from addEventListener and turns each posted message
        /// into a pre element. On "ready" it calls the handlers with data holding wetter "regen",
        /// as the host would.
        /// </summary>
        const string Geschirr = "<script>window.chrome = { webview: { h: [], addEventListener: function (n, f) { this.h.push(f); },"
            + " postMessage: function (t) { var e = document.createElement('pre'); e.textContent = t; document.documentElement.appendChild(e);"
            + " if (t === 'ready') this.h.forEach(function (f) { f({ data: { wetter: 'regen' } }); }); } } };</script>";

        static string Seite(string abfrage, string schalter = "")
        {
            string ordner = Path.Combine(Path.GetTempPath(), "ValbeNia-szene");
            Directory.CreateDirectory(ordner);
            string html = File.ReadAllText(Path.Combine(Hilfe.Wurzel, "src", "web", "index.html"));
            // Inserting right after "<head>" makes window.chrome exist before the page's own
            // scripts run; the page must contain that literal tag.
            File.WriteAllText(Path.Combine(ordner, "index.html"), html.Replace("<head>", "<head>" + Geschirr));
            // --virtual-time-budget lets page timers advance up to 3000 ms of virtual time before
            // --dump-dom prints the DOM. The profile lives in the temp folder.
            return Hilfe.Ausgabe("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --user-data-dir=" + Path.Combine(ordner, "profil") + " " + schalter
                + " --virtual-time-budget=3000 --dump-dom \"file://" + ordner + "/index.html?" + abfrage + "\"");
        }

        [Fact]
        public void SeiteMeldetInfoUndReadyUndFolgtDemLiveWetter()
        {
            string dom = Seite("scr=1&ton=aus&tempo=schnell&kamera=links&wetter=live");
            // The pattern also fixes the order, with info posted before ready.
            Assert.Matches("<pre>info .+</pre><pre>ready</pre>", dom);
            Assert.Contains("Wetter: regen · Kamera: links · Ton: aus", dom);
            // Festes Wetter bleibt, was der Host auch schickt.
            Assert.Contains("Wetter: wolken ·", Seite("scr=1&wetter=wolken&leicht=1"));
        }

        [Fact]
        public void OhneWebGlMeldetSieNogl()
        {
            // --disable-3d-apis removes WebGL, so the page has to report nogl.
            Assert.Contains("<pre>nogl ", Seite("scr=1&wetter=live", "--disable-3d-apis"));
        }
    }
}
