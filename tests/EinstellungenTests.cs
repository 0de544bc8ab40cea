/*
 * Drives the settings dialog through its real controls and then checks what Einstellungen.Laden
 * returns. It also calls the postal-code lookup directly. Controls are found by type in the order
 * they were added, so drop-downs 0 to 4 are Ton, Wetter, Tempo, Kamera and Grafik.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValbeNia.Tests
{
    public class EinstellungenTests
    {
        [Fact]
        public void FormularSpeichertJedesFeldMitOkUndZeigtEsWieder()
        {
            // Saving fresh defaults first keeps the test independent of what earlier runs left in
            // the settings file.
            new Einstellungen().Speichern();
            var f = new EinstellungenForm();
            f.Show();
            var listen = Hilfe.Alle<ComboBox>(f);
            listen[0].SelectedItem = "Leise";
            listen[1].SelectedItem = "Regen";
            listen[2].SelectedItem = "Schnell";
            listen[3].SelectedItem = "Von oben";
            listen[4].SelectedItem = "Software-Grafik";
            Hilfe.Alle<CheckBox>(f)[0].Checked = false;
            Hilfe.Alle<TextBox>(f)[0].Text = "10585";
            // The search runs in the background; Warte pumps messages until its continuation sets
            // the place label.
            Hilfe.Knopf(f, "Ort suchen").PerformClick();
            Assert.True(Hilfe.Warte(() => Hilfe.Alle<Label>(f).Any(l => l.Text == "Berlin")));
            Hilfe.Knopf(f, "OK").PerformClick();
            // OK ends with Close, and closing a form shown with Show disposes it, so this proves
            // the handler ran to its end.
            Assert.True(f.IsDisposed);

            var e = Einstellungen.Laden();
            // The coordinates come from the lookup, not from any form field, so they show the
            // search result was kept in the object that OK saved.
            Assert.Equal(new object[] { "leise", "regen", "schnell", "oben", "sw", false, "10585", "Berlin", 52.5128, 13.3039 },
                new object[] { e.Ton, e.Wetter, e.Tempo, e.Kamera, e.Grafik, e.AlleBildschirme, e.Postleitzahl, e.Ort, e.Breite, e.Laenge });

            // Beim nächsten Öffnen stehen die Werte wieder da; Abbrechen speichert nichts.
            f = new EinstellungenForm();
            f.Show();
            Assert.Equal("Leise", Hilfe.Alle<ComboBox>(f)[0].Text);
            Assert.Equal("10585", Hilfe.Alle<TextBox>(f)[0].Text);
            Hilfe.Alle<ComboBox>(f)[0].SelectedItem = "Aus";
            // Abbrechen only closes the form, so the selection "Aus" must not reach the file.
            Hilfe.Knopf(f, "Abbrechen").PerformClick();
            Assert.Equal("leise", Einstellungen.Laden().Ton);
        }

        [Fact]
        public void OrtSuchenFindetBekanntePostleitzahlUndMeldetUnbekannte()
        {
            string ort; double breite, laenge;
            // Surrounding spaces are passed on purpose: the lookup must still match the code.
            Assert.True(Wetterdienst.OrtSuchen(" 90431 ", out ort, out breite, out laenge));
            Assert.Equal(new object[] { "Nürnberg", 49.4406, 11.0336 }, new object[] { ort, breite, laenge });
            // A failed lookup still sets its out values, with the name null and the latitude NaN.
            Assert.False(Wetterdienst.OrtSuchen("99999", out ort, out breite, out laenge));
            Assert.Null(ort);
            Assert.True(double.IsNaN(breite));
        }
    }
}
