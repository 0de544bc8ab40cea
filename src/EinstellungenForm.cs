/*
 * Builds a settings dialog as a two-column grid in which every row pairs a caption with a control.
 * Each drop-down shows display words but keeps the stored values in its Tag, so reading a choice
 * back maps the selected index to the stored value. The settings object is loaded once when the
 * form is created and is changed in place. A successful postal-code search writes place and
 * coordinates into it at once, OK copies the remaining choices and saves, and Abbrechen or closing
 * the window saves nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValbeNia
{
    // Einstellungen: Ton, Wetter und Ort, Tempo, Kamera, Bildschirme und Grafik. Angezeigt werden Worte,
    // gespeichert die Werte, die Saver, BildschirmForm und die Szene kennen.
    sealed class EinstellungenForm : Form
    {
        /// <summary>
        /// One instance per dialog; the search handler and the OK handler both write into this same
        /// object, and only OK persists it.
        /// </summary>
        private readonly Einstellungen cfg = Einstellungen.Laden();
        /// <summary>
        /// Rows come from the order of Add calls: Zeile always adds exactly two cells, a caption
        /// and a control, so each call fills one row.
        /// </summary>
        private readonly TableLayoutPanel raster = new TableLayoutPanel();

        public EinstellungenForm()
        {
            Text = AppInfo.Title;
            Icon = AppInfo.Symbol();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Scaling from a 96 DPI design base lets the fixed sizes used below (widths 80 and
            // 220, buttons 100×30) grow on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Font = new System.Drawing.Font("Segoe UI", 9.5F);
            // With AutoSize and GrowAndShrink the dialog takes the size of the grid, so no
            // explicit Size is set.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(18);

            raster.ColumnCount = 2;
            raster.AutoSize = true;
            raster.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            raster.Dock = DockStyle.Fill;

            // The arguments after the current value alternate stored value and display word; a
            // stored "leise" is found at index 1 and "Leise" is shown.
            ComboBox ton = Auswahl("Ton:", cfg.Ton, "normal", "Normal", "leise", "Leise", "aus", "Aus");
            ComboBox wetter = Auswahl("Wetter:", cfg.Wetter, "live", "Live vom Wetterdienst", "sonne", "Sonne",
                "wolken", "Wolken", "regen", "Regen", "gewitter", "Gewitter");

            TextBox plz = new TextBox { Text = cfg.Postleitzahl, Width = 80 };
            Button suchen = new Button { Text = "Ort suchen", AutoSize = true };
            Label ort = new Label { Text = cfg.Ort, AutoSize = true, Margin = new Padding(6, 8, 3, 3) };
            FlowLayoutPanel ortZeile = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            ortZeile.Controls.Add(plz); ortZeile.Controls.Add(suchen); ortZeile.Controls.Add(ort);
            Zeile("Postleitzahl:", ortZeile);

            ComboBox tempo = Auswahl("Tempo:", cfg.Tempo, "echt", "Echtzeit", "schnell", "Schnell");
            ComboBox kamera = Auswahl("Kamera:", cfg.Kamera, "schwenk", "Schwenk", "links", "Links", "rechts", "Rechts",
                "oben", "Von oben", "front", "Von vorn");
            CheckBox alle = new CheckBox { Text = "Szene auf allen Bildschirmen", Checked = cfg.AlleBildschirme, AutoSize = true };
            // The empty caption keeps the checkbox in the right column, since every row needs two
            // cells.
            Zeile("", alle);
            ComboBox grafik = Auswahl("Grafik:", cfg.Grafik, "auto", "Automatisch", "hw", "Nur Grafikkarte", "sw", "Software-Grafik");

            // Die Suche geht ins Netz und läuft deshalb nicht im UI-Thread. Nur ein gefundener Ort
            // ersetzt Postleitzahl, Ort und Koordinaten.
            suchen.Click += async (s, e) =>
            {
                // name and the coordinates are declared outside the lambda so the background
                // search can fill them as out arguments.
                string eingabe = plz.Text.Trim(), name = null;
                double breite = 0, laenge = 0;
                suchen.Enabled = false;
                // An empty entry short-circuits and never starts the search. The button stays
                // disabled during the await, so no second search can overlap.
                bool gefunden = eingabe.Length > 0 &&
                    await Task.Run(() => Wetterdienst.OrtSuchen(eingabe, out name, out breite, out laenge));
                suchen.Enabled = true;
                if (gefunden)
                {
                    cfg.Postleitzahl = eingabe; cfg.Ort = name; cfg.Breite = breite; cfg.Laenge = laenge;
                    ort.Text = name;
                    return;
                }
                // On failure the box goes back to the last accepted postal code, so it matches the
                // place shown beside it.
                plz.Text = cfg.Postleitzahl;
                MessageBox.Show(this, eingabe.Length == 0 ? "Bitte eine Postleitzahl eingeben."
                    : "Zur Postleitzahl " + eingabe + " wurde kein Ort gefunden.", Text);
            };

            FlowLayoutPanel knoepfe = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };
            Button pruefen = Knopf(knoepfe, "Grafik prüfen");
            Button info = Knopf(knoepfe, "Info");
            Button ok = Knopf(knoepfe, "OK");
            Button abbrechen = Knopf(knoepfe, "Abbrechen");
            raster.Controls.Add(knoepfe);
            // The button strip spans both columns and sits below all setting rows.
            raster.SetColumnSpan(knoepfe, 2);
            // Uses the current, not yet saved choice, so "sw" in the drop-down runs the check with
            // software graphics.
            pruefen.Click += (s, e) => { using (GrafikForm f = new GrafikForm(Wert(grafik) == "sw")) f.ShowDialog(this); };
            info.Click += (s, e) => { using (InfoForm f = new InfoForm()) f.ShowDialog(this); };
            ok.Click += (s, e) =>
            {
                // Wert reads by index; Auswahl always sets a selection and DropDownList allows no
                // free text, so the index is valid.
                cfg.Ton = Wert(ton);
                cfg.Wetter = Wert(wetter);
                cfg.Tempo = Wert(tempo);
                cfg.Kamera = Wert(kamera);
                cfg.AlleBildschirme = alle.Checked;
                cfg.Grafik = Wert(grafik);
                cfg.Speichern();
                Close();
            };
            abbrechen.Click += (s, e) => Close();
            // Enter triggers OK and Escape triggers Abbrechen.
            AcceptButton = ok;
            CancelButton = abbrechen;

            Controls.Add(raster);
        }

        private void Zeile(string titel, Control c)
        {
            // The top margin of 8 lines the caption text up with the control next to it.
            raster.Controls.Add(new Label { Text = titel, AutoSize = true, Margin = new Padding(0, 8, 12, 3) });
            raster.Controls.Add(c);
        }

        /// <summary>
        /// paare wechselt zwischen gespeichertem Wert und angezeigtem Wort. Ein unbekannter Wert
        /// zeigt die erste Wahl.
        /// </summary>
        private ComboBox Auswahl(string titel, string aktuell, params string[] paare)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            // Half the length of paare: the six words given for Ton yield three stored values.
            // With an odd count the last word is ignored.
            string[] werte = new string[paare.Length / 2];
            // Items and werte are filled in the same order, which Wert relies on.
            for (int i = 0; i < werte.Length; i++) { werte[i] = paare[2 * i]; c.Items.Add(paare[2 * i + 1]); }
            c.Tag = werte;
            c.SelectedIndex = Math.Max(0, Array.IndexOf(werte, aktuell));
            Zeile(titel, c);
            return c;
        }

        private static string Wert(ComboBox c)
        {
            // The cast only works for drop-downs built by Auswahl, whose Tag holds the stored
            // values.
            return ((string[])c.Tag)[c.SelectedIndex];
        }

        private static Button Knopf(FlowLayoutPanel leiste, string text)
        {
            // MinimumSize keeps short captions such as "OK" as wide as the others, while AutoSize
            // widens longer captions.
            Button b = new Button { Text = text, AutoSize = true, MinimumSize = new System.Drawing.Size(100, 30) };
            leiste.Controls.Add(b);
            return b;
        }
    }
}
