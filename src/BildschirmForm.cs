/*
 * Shows a borderless, topmost black window over the given bounds that can host a WebView2 page
 * loaded from a local web folder through a virtual host name. The constructor wires input so that
 * a key, a click or a large mouse movement calls Saver.Beenden, and it starts the scene on Load.
 * Starten builds the query string from the settings and navigates. The page then answers through
 * web messages that end the saver, mark the scene ready, log text or report missing WebGL.
 * Neustart swaps in a fresh WebView2, and each async step checks that its view is still current
 * before acting. Fehler covers the window with a text label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValbeNia
{
    internal sealed class BildschirmForm : Form
    {
        private readonly string dir;
        private readonly Einstellungen cfg;
        /// <summary>
        /// Only the main screen passes the configured sound setting to the page and writes log
        /// entries; other screens get ton=aus.
        /// </summary>
        private readonly bool hauptbild;
        private readonly string kamera;
        private WebView2 view;
        /// <summary>
        /// Set by the page's "ready" message and cleared by Neustart; WetterMelden posts nothing
        /// while it is false.
        /// </summary>
        private bool bereit;
        /// <summary>
        /// The int.MinValue coordinates mean no reference mouse position has been recorded yet.
        /// </summary>
        private Point maus = new Point(int.MinValue, int.MinValue);
        /// <summary>
        /// Start of the 900 ms grace period used by OnMausBewegt.
        /// </summary>
        private readonly DateTime start = DateTime.Now;

        public BildschirmForm(Rectangle bounds, string dir, Einstellungen cfg, bool hauptbild,
            string kamera, bool szene)
        {
            this.dir = dir;
            this.cfg = cfg;
            this.hauptbild = hauptbild;
            this.kamera = kamera;

            Text = "Zäh GmbH";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            BackColor = Color.Black;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;

            KeyDown += (s, k) => Saver.Beenden("Taste " + k.KeyCode);
            MouseDown += (s, k) => Saver.Beenden("Mausklick");
            MouseMove += OnMausBewegt;

            // Without a scene no WebView2 is created, so view stays null, the window stays black,
            // and Neustart and WetterMelden return at once.
            if (szene)
            {
                NeueAnsicht();
                Load += async (s, k) => await Starten();
            }
        }

        private void NeueAnsicht()
        {
            view = new WebView2();
            view.DefaultBackgroundColor = Color.Black;
            view.BackColor = Color.Black;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
        }

        public async void Neustart()
        {
            if (view == null || IsDisposed) return;
            bereit = false;

            // The new view is added and brought to front before the old one is removed, so the
            // form always holds a view control; Dispose errors on the old view are ignored.
            var alt = view;
            NeueAnsicht();
            view.BringToFront();
            Controls.Remove(alt);
            try { alt.Dispose(); } catch (Exception) { }

            await Starten();
        }

        private async System.Threading.Tasks.Task Starten()
        {
            // The view is captured so that after each await a Neustart in the meantime (v != view)
            // or a disposed form ends this run quietly.
            WebView2 v = view;
            try
            {
                CoreWebView2Environment umgebung = await Saver.Umgebung();
                if (v != view || IsDisposed) return;
                Saver.BrowserVersion = umgebung.BrowserVersionString;

                await v.EnsureCoreWebView2Async(umgebung);
                if (v != view || IsDisposed) return;

                CoreWebView2 cw = v.CoreWebView2;
                cw.Settings.AreDefaultContextMenusEnabled = false;
                cw.Settings.AreDevToolsEnabled = false;
                cw.Settings.IsStatusBarEnabled = false;
                cw.Settings.IsZoomControlEnabled = false;
                cw.SetVirtualHostNameToFolderMapping(
                    "zaeh.bildschirmschoner", AppInfo.WebFolder(dir), CoreWebView2HostResourceAccessKind.Allow);
                cw.WebMessageReceived += OnNachricht;
                cw.NavigationCompleted += (s, a) =>
                {
                    if (!a.IsSuccess && v == view)
                        Fehler(new Exception("Die Szene wurde nicht gefunden (" + a.WebErrorStatus + ")."));
                };

                // For the main screen with default settings and kamera "schwenk" this gives
                // "scr=1&ton=normal&tempo=echt&kamera=schwenk&wetter=live", plus "&leicht=1" when
                // Saver.Software is set.
                string parameter = "scr=1&ton=" + Uri.EscapeDataString(hauptbild ? cfg.Ton : "aus")
                    + "&tempo=" + Uri.EscapeDataString(cfg.Tempo)
                    + "&kamera=" + Uri.EscapeDataString(kamera)
                    + "&wetter=" + Uri.EscapeDataString(cfg.Wetter)
                    + (Saver.Software ? "&leicht=1" : "");
                v.Source = new Uri("https://zaeh.bildschirmschoner/index.html?" + parameter);
            }
            catch (Exception ex)
            {
                // Exceptions from a replaced view or a closing form are dropped instead of being
                // shown.
                if (v != view || IsDisposed || Disposing) return;
                Fehler(ex);
            }
        }

        private void OnNachricht(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string botschaft;
            // A message that is not a string makes TryGetWebMessageAsString throw, and the message
            // is then ignored.
            try { botschaft = e.TryGetWebMessageAsString(); }
            catch (Exception) { return; }
            if (botschaft == null) return;

            if (botschaft.StartsWith("exit", StringComparison.Ordinal))
            {
                // "exit esc" gives the reason "Seite: esc". BeginInvoke runs Beenden after this
                // handler has returned.
                string grund = "Seite: " + botschaft.Substring(4).Trim();
                BeginInvoke((MethodInvoker)(() => Saver.Beenden(grund)));
                return;
            }
            if (botschaft == "ready")
            {
                bereit = true;
                if (hauptbild)
                    Saver.Protokoll("Szene läuft (" + (Saver.Software ? "Software-Grafik" : "Grafikkarte")
                        + ", " + Width + "×" + Height + ").");
                // Weather that arrived before the page was ready was dropped by WetterMelden, so
                // the cached value is sent now.
                if (Saver.Wetter != null) WetterMelden(Saver.Wetter);
                return;
            }
            if (botschaft.StartsWith("info ", StringComparison.Ordinal))
            {
                if (hauptbild) Saver.Protokoll("Seite: " + botschaft.Substring(5));
                return;
            }
            if (botschaft.StartsWith("nogl", StringComparison.Ordinal))
            {
                // The view is captured so that a "nogl" report from a view that Neustart has
                // replaced by the time the call runs is ignored.
                var meine = view;
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (meine == view) Saver.KeinWebGL(botschaft);
                }));
            }
        }

        public void WetterMelden(string w)
        {
            if (!bereit || view == null || view.CoreWebView2 == null) return;
            try
            {
                view.CoreWebView2.PostWebMessageAsJson("{\"wetter\":\"" + w + "\"}");
            }
            catch (Exception) { }
        }

        private void OnMausBewegt(object sender, MouseEventArgs e)
        {
            // Movements in the first 900 ms are ignored. The first later movement sets the
            // reference point. The saver ends when the Manhattan distance exceeds 12, for example
            // (100,100) to (108,105) gives 13.
            if ((DateTime.Now - start).TotalMilliseconds < 900) return;
            if (maus.X == int.MinValue) { maus = e.Location; return; }
            if (Math.Abs(e.X - maus.X) + Math.Abs(e.Y - maus.Y) > 12)
                Saver.Beenden("Maus bewegt (Fenster)");
        }

        private void Fehler(Exception ex)
        {
            if (IsDisposed || Disposing) return;
            // The view is hidden and a full-size label is placed on top; clicks and movement on
            // the label still end the saver.
            if (view != null) view.Visible = false;
            var meldung = new Label();
            meldung.Dock = DockStyle.Fill;
            meldung.ForeColor = Color.White;
            meldung.BackColor = Color.Black;
            meldung.TextAlign = ContentAlignment.MiddleCenter;
            meldung.Font = new Font("Segoe UI", 14f);
            // A missing WebView2 runtime gets its own install hint; all other errors show their
            // message.
            bool fehlt = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException;
            meldung.Text = fehlt
                ? "Für den Bildschirmschoner „Zäh GmbH“ wird die Microsoft-WebView2-Laufzeit benötigt.\r\n"
                  + "Sie ist in Windows 11 enthalten; unter Windows 10 bitte das Setup erneut ausführen."
                : "Der Bildschirmschoner „Zäh GmbH“ konnte nicht gestartet werden.\r\n" + ex.Message;
            meldung.MouseDown += (s, k) => Saver.Beenden("Mausklick (Meldung)");
            meldung.MouseMove += OnMausBewegt;
            Controls.Add(meldung);
            meldung.BringToFront();
        }
    }
}
