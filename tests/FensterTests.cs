/*
 * Opens the info and graphics-check dialogs directly and inspects their controls. The constructor
 * puts a folder of helper programs in front of PATH, so programs the dialogs launch, such as
 * notepad for the log, are found there. The programs in that folder record their calls in a log
 * the tests read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ValbeNia.Tests
{
    public class FensterTests
    {
        public FensterTests()
        {
            // Browser und notepad sind Stand-ins aus stubs/bin.
            string pfad = Path.Combine(Hilfe.Wurzel, "stubs", "bin");
            // xUnit creates a new instance for every test, and the StartsWith check keeps the
            // folder from being prepended twice; ':' is the Unix path separator.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(pfad))
                Environment.SetEnvironmentVariable("PATH", pfad + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        // Debians Mono startet für eine Adresse keinen Browser (xdg-open wird gefunden, aber nie
        // ausgeführt): der Klick prüft hier nur, dass der Fehler geschluckt wird.
        [Fact]
        public void InfoZeigtLogosTexteUndLinks()
        {
            using (var f = new InfoForm())
            {
                f.Show();
                // The image sizes identify the two logos without comparing pixels, in control-tree
                // order.
                Assert.Equal(new[] { "240×117", "330×53" }, Hilfe.Alle<PictureBox>(f).Select(b => b.Image.Width + "×" + b.Image.Height));
                // The test expects all lines of AppInfo.Kunde in one label, joined with CRLF.
                Assert.Contains(Hilfe.Alle<Label>(f), l => l.Text == string.Join("\r\n", AppInfo.Kunde));
                LinkLabel link = Hilfe.Alle<LinkLabel>(f).Single(l => l.Text == "www.partner.example");
                // OnLinkClicked is protected, so reflection raises the click as a user would. The
                // test passes as long as no exception escapes the handler.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            }
        }

        [Fact]
        public void GrafikPruefenZeigtStatusLaedtDieSzeneUndOeffnetDasProtokoll()
        {
            // Laufzeit.Ermitteln must run first because the expected page path below is built from
            // Laufzeit.Aktuell.
            Laufzeit.Ermitteln();
            AppInfo.Protokoll("Test");
            using (var f = new GrafikForm(true))
            {
                f.Show();
                Label status = Hilfe.Alle<Label>(f).Single();
                // The status text is filled only after the browser control has started, hence the
                // wait; on failure the actual text is reported.
                Assert.True(Hilfe.Warte(() => status.Text.StartsWith("WebView2 Stand-in 1.0.2903.40 · Software-Grafik")), status.Text);
                var kern = Hilfe.Alle<WebView2>(f).Single().CoreWebView2;
                // Before "Szene testen" is clicked, the control shows the GPU status page.
                Assert.Equal("edge://gpu", kern.Source);
                Hilfe.Knopf(f, "Szene testen").PerformClick();
                Assert.Equal(Path.Combine(AppInfo.WebFolder(Laufzeit.Aktuell), "index.html"), kern.LoadedFile);
                Hilfe.Knopf(f, "Protokoll öffnen").PerformClick();
                Assert.True(Hilfe.Warte(() => Hilfe.Lesen(Hilfe.StandIns).Contains("notepad " + Hilfe.Protokoll)));
            }
        }
    }
}
