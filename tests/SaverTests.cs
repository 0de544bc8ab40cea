/*
 * Checks the weather classification for fixed coordinates and runs the whole screen saver inside
 * the test process. Saver.Run blocks in its message loop, so the checks run from a WinForms timer
 * tick within that loop. They drive the page side through the WebView core object and end the run
 * with an "exit" message. A failure is stored and rethrown after Run returns, and then the saved
 * settings and the log are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ValbeNia.Tests
{
    public class SaverTests
    {
        [Fact]
        public void AktuellFolgtDenRegelnDesWetterdienstes()
        {
            Assert.Equal("gewitter", Wetterdienst.Aktuell(53.63, 9.99));   // Gewitter vor Regen
            Assert.Equal("regen", Wetterdienst.Aktuell(50.87, 7.14));      // Regen vor Wolken
            Assert.Equal("wolken", Wetterdienst.Aktuell(48.16, 11.54));    // 70 % Bewölkung
            Assert.Equal("sonne", Wetterdienst.Aktuell(49.50, 11.05));     // 69 %
            // Null means no weather could be derived, which is distinct from "sonne".
            Assert.Null(Wetterdienst.Aktuell(54.18, 7.89));                // Meldung ohne Inhalt
        }

        /// <summary>
        /// Polls for up to 300 × 50 ms, about 15 seconds, and returns without failing; the asserts
        /// that follow report a timeout.
        /// </summary>
        static async Task Bis(Func<bool> bedingung)
        {
            for (int i = 0; i < 300 && !bedingung(); i++) await Task.Delay(50);
        }

        // Saver.Run läuft einmal je Prozess: Wetter holen und speichern, ready, nogl und exit in einem Lauf.
        [Fact]
        public void SaverHoltWetterMeldetEsDerSeiteSchaltetBeiNoglUmUndEndetMitExit()
        {
            new Einstellungen { Breite = 50.94, Laenge = 6.96 }.Speichern();   // Köln: Regen
            Exception fehler = null;
            // A WinForms timer ticks only while a message loop runs on this thread, which here is
            // the one inside Saver.Run.
            var ablauf = new Timer { Interval = 50 };
            ablauf.Tick += async (s, e) =>
            {
                // Stopped first because the async handler yields at each await and later ticks
                // would enter it again.
                ablauf.Stop();
                try
                {
                    var form = Application.OpenForms.OfType<BildschirmForm>().First();
                    Func<CoreWebView2> kern = () => form.Controls.OfType<WebView2>().Single().CoreWebView2;
                    // The page source and Saver.Wetter are set asynchronously after the form
                    // appears, so both are awaited.
                    await Bis(() => kern() != null && kern().Source != null && Saver.Wetter != null);
                    Assert.Equal("regen", Saver.Wetter);
                    Assert.Equal("https://zaeh.bildschirmschoner/index.html?scr=1&ton=normal&tempo=echt&kamera=schwenk&wetter=live", kern().Source);
                    // Acts as the page; the host is expected to answer "ready" by posting the
                    // current weather as JSON.
                    kern().ReceiveFromPage("ready");
                    Assert.Equal(new[] { "{\"wetter\":\"regen\"}" }, kern().Posted);

                    var alt = kern();
                    // After "nogl" the saver builds a new core object for software graphics, so
                    // the wait is for a different, loaded instance.
                    alt.ReceiveFromPage("nogl kein Kontext");
                    await Bis(() => kern() != alt && kern() != null && kern().Source != null);
                    Assert.True(Saver.Software);
                    Assert.EndsWith("&leicht=1", kern().Source);
                    kern().ReceiveFromPage("exit Taste A");
                }
                catch (Exception ex) { fehler = ex; Saver.Beenden("Testfehler"); }
            };
            ablauf.Start();
            Saver.Run(Path.Combine(Hilfe.Wurzel, "src"), false);

            if (fehler != null) throw new Exception("Im Saver-Lauf", fehler);
            var cfg = Einstellungen.Laden();
            Assert.Equal("regen", cfg.LetztesWetter);
            // LetzterAbruf is compared against UTC and must lie within the last minute.
            Assert.True((DateTime.UtcNow - cfg.LetzterAbruf).TotalMinutes < 1);
            Assert.True(cfg.SoftwareGemerkt);
            Assert.Contains("Seite: Taste A", Hilfe.Lesen(Hilfe.Protokoll));
        }
    }
}
