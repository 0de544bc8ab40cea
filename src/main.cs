/*
 * Entry point of the screensaver. It reads the screensaver command line, installs error handlers
 * and gets the runtime folder from Laufzeit. It then points managed assembly resolution and the
 * native DLL search at that folder, and starts the full-screen saver, the preview or the settings
 * window. The file also defines a WebView2 graphics diagnostic window, an info dialog and the
 * preview form. The preview form embeds itself as a child of the preview window whose handle it
 * receives.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace ValbeNia
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string mode;
            IntPtr handle;
            // Parsing runs first because the mode and handle decide which window is started at the
            // end.
            ParseArgs(args, out mode, out handle);

            // The handlers are registered before the runtime lookup and window creation, so later
            // failures are logged and shown instead of ending silently.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Fehler(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Fehler(e.ExceptionObject as Exception);

            // Fehlt die Laufzeit im Programmordner, wird sie jetzt entpackt.
            string dir = Laufzeit.Ermitteln();

            // Die DLLs werden aus dem Laufzeit-Ordner geladen.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // Resolves by simple name only. For example, "Microsoft.Web.WebView2.Core,
                // Version=…" becomes dir\Microsoft.Web.WebView2.Core.dll. Returning null lets the
                // normal load failure happen. This must be in place before any WebView2 type is
                // touched.
                string pfad = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(pfad) ? Assembly.LoadFrom(pfad) : null;
            };
            // Lets the native WebView2Loader.dll be found in the same folder as the managed DLLs.
            Native.SetDllDirectory(dir);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (mode == "s")
            {
                bool sw = false;
                // Any argument equal to "/sw" sets the flag. Because the mode is only the first
                // letter, "/sw" as the first argument also selects mode "s".
                foreach (string arg in args) if (arg.Trim().ToLowerInvariant() == "/sw") sw = true;
                Saver.Run(dir, sw);
            }
            else if (mode == "p") { if (handle != IntPtr.Zero) Application.Run(new VorschauForm(handle)); }
            else { Application.Run(new EinstellungenForm()); }
            return 0;
        }

        private static void Fehler(Exception ex)
        {
            // ex is null when the unhandled object is not an Exception.
            string msg = ex == null ? "Unbekannter Fehler" : ex.GetType().Name + ": " + ex.Message;
            AppInfo.Protokoll("Fehler: " + msg);
            // Errors while showing the message box are swallowed so the handler itself cannot
            // throw.
            try
            {
                MessageBox.Show("Im Bildschirmschoner „Zäh GmbH“ ist ein Fehler aufgetreten:\r\n\r\n" + msg +
                                "\r\n\r\nTipp: Den Bildschirmschoner am besten über das Setup installieren.",
                                "Zäh GmbH – Bildschirmschoner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Accepts "/p:1234", "-p 1234" or "/P 1234" in any case; each gives mode "p" and handle
        /// 1234. Only the first letter after leading slashes or dashes counts. A colon in the first
        /// position is not treated as a separator. A missing or non-numeric handle leaves
        /// IntPtr.Zero, and no arguments give mode "c".
        /// </summary>
        private static void ParseArgs(string[] args, out string mode, out IntPtr handle)
        {
            mode = "c";
            handle = IntPtr.Zero;
            if (args == null || args.Length == 0) return;
            string a = args[0].Trim().ToLowerInvariant();
            string rest = null;
            int colon = a.IndexOf(':');
            if (colon > 0) { rest = a.Substring(colon + 1); a = a.Substring(0, colon); }
            a = a.TrimStart('/', '-');
            if (a.Length > 0) mode = a.Substring(0, 1);
            if (rest == null && args.Length > 1) rest = args[1];
            long h;
            if (!string.IsNullOrEmpty(rest) && long.TryParse(rest.Trim(), out h)) handle = new IntPtr(h);
        }
    }

    // Kleine WebView2-Prüfung: zeigt edge://gpu, einen WebGL-2-Test und die Szene (wahlweise mit Software-Grafik).
    sealed class GrafikForm : Form
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        private readonly Label status;
        /// <summary>
        /// Fixed at construction and applied only when the WebView2 environment is created in Load.
        /// </summary>
        private readonly bool software;

        public GrafikForm() : this(false) { }

        public GrafikForm(bool software)
        {
            this.software = software;
            Text = "Grafik prüfen – Zäh GmbH – Bildschirmschoner";
            Icon = AppInfo.Symbol();
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Font = new System.Drawing.Font("Segoe UI", 9.5F);
            Size = new System.Drawing.Size(1000, 760);
            MinimumSize = new System.Drawing.Size(640, 420);

            view = new Microsoft.Web.WebView2.WinForms.WebView2();
            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top;
            bar.AutoSize = true;
            bar.Padding = new Padding(8, 6, 8, 4);
            Button gpu = new Button(); gpu.Text = "edge://gpu";                gpu.AutoSize = true;
            Button webgl = new Button(); webgl.Text = "WebGL-2-Test";          webgl.AutoSize = true;
            Button szene = new Button(); szene.Text = "Szene testen";          szene.AutoSize = true;
            Button protokoll = new Button(); protokoll.Text = "Protokoll öffnen"; protokoll.AutoSize = true;
            bar.Controls.Add(gpu); bar.Controls.Add(webgl); bar.Controls.Add(szene); bar.Controls.Add(protokoll);
            status = new Label(); status.AutoSize = true; status.Margin = new Padding(12, 8, 3, 3);
            status.ForeColor = System.Drawing.Color.DimGray; status.Text = "Wird geladen …";
            bar.Controls.Add(status);
            gpu.Click += (s, e) => Gehe("edge://gpu");
            webgl.Click += (s, e) => Gehe("https://get.webgl.org/webgl2/");
            szene.Click += (s, e) => Gehe("https://zaeh.bildschirmschoner/index.html");
            // Opens grafik.log from the data folder in Notepad if it exists, and otherwise reports
            // that it is missing.
            protokoll.Click += (s, e) =>
            {
                string log = Path.Combine(AppInfo.DataFolder(), "grafik.log");
                try { if (File.Exists(log)) Process.Start("notepad.exe", "\"" + log + "\""); else MessageBox.Show(this, "Noch kein Protokoll vorhanden.", Text); }
                catch { }
            };
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            Controls.Add(bar);
            // The environment is created on load with its own user data folder, WebView2-pruefen.
            // Software mode adds the ANGLE/SwiftShader switches to the base flags.
            Load += async (s, e) =>
            {
                try
                {
                    string flags = "--ignore-gpu-blocklist --enable-unsafe-swiftshader";
                    if (software) flags += " --use-gl=angle --use-angle=swiftshader";
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(AppInfo.DataFolder(), "WebView2-pruefen"),
                        new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(flags, null, null, false, null));
                    await view.EnsureCoreWebView2Async(env);
                    // Serves the scene from the web folder of Laufzeit.Aktuell, so
                    // Laufzeit.Ermitteln must have run first, as Main does.
                    view.CoreWebView2.SetVirtualHostNameToFolderMapping("zaeh.bildschirmschoner",
                        AppInfo.WebFolder(Laufzeit.Aktuell), Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                    status.Text = "WebView2 " + env.BrowserVersionString + (software ? " · Software-Grafik" : "") +
                                  "  –  wichtig ist die Zeile „WebGL2“ unter „Graphics Feature Status“.";
                    // Shows the GPU page first so the WebGL2 status line mentioned in the status
                    // text is visible right away.
                    Gehe("edge://gpu");
                }
                catch (Exception ex) { status.Text = "WebView2 konnte nicht gestartet werden: " + ex.Message; }
            };
        }

        /// <summary>
        /// Navigation requests made before CoreWebView2 exists are silently dropped, so early
        /// button clicks do nothing.
        /// </summary>
        private void Gehe(string url)
        {
            try { if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(url); }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }

    // Info-Fenster: Hinweise und zwei Logos (zaeh.png, iber.png).
    sealed class InfoForm : Form
    {
        public InfoForm()
        {
            Text = "Info – Zäh GmbH – Bildschirmschoner";
            Icon = AppInfo.Symbol();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Font = new System.Drawing.Font("Segoe UI", 9.5F);
            BackColor = System.Drawing.Color.White;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(18);

            // A single auto-sized column stacks all rows, and the dialog grows and shrinks to fit
            // it.
            TableLayoutPanel stapel = new TableLayoutPanel();
            stapel.ColumnCount = 1;
            stapel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stapel.AutoSize = true;
            stapel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            stapel.Dock = DockStyle.Fill;

            stapel.Controls.Add(Mitte(Logo("zaeh.png", 240, 117)));
            stapel.Controls.Add(Mitte(Zeile("Zäh GmbH – Bildschirmschoner", 13F, System.Drawing.FontStyle.Bold, System.Drawing.Color.Black, 2)));
            stapel.Controls.Add(Mitte(Zeile("Version " + AppInfo.Version, 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.Color.DimGray, 0)));
            stapel.Controls.Add(Strich());
            stapel.Controls.Add(Mitte(Zeile("Entwickelt 2026 von:", 9.5F, System.Drawing.FontStyle.Bold, System.Drawing.Color.Black, 2)));
            stapel.Controls.Add(Mitte(Zeile(string.Join("\r\n", AppInfo.Entwickler), 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.Color.Black, 10)));
            // Margin is cleared to drop the default bottom gap that Logo adds.
            PictureBox iber = Logo("iber.png", 330, 53);
            iber.Margin = new Padding(0);
            stapel.Controls.Add(Mitte(iber));
            stapel.Controls.Add(Strich());
            stapel.Controls.Add(Zeile("Entwickelt für:", 9.5F, System.Drawing.FontStyle.Bold, System.Drawing.Color.Black, 4));
            stapel.Controls.Add(Zeile(string.Join("\r\n", AppInfo.Kunde), 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.Color.Black, 12));
            stapel.Controls.Add(Zeile(AppInfo.Kostenlos, 10F, System.Drawing.FontStyle.Bold, System.Drawing.Color.FromArgb(192, 24, 30), 6));
            stapel.Controls.Add(Zeile("© 2026 JaltaLia / DalneLor, Max Mustermann. Name und Logo der Zäh GmbH gehören der Zäh GmbH.", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.Color.DimGray, 4));
            stapel.Controls.Add(Zeile(AppInfo.Quellen, 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.Color.DimGray, 12));

            FlowLayoutPanel links = new FlowLayoutPanel();
            links.AutoSize = true;
            links.Margin = new Padding(0);
            links.Controls.Add(Link("www.kunde.example", "https://www.kunde.example"));
            links.Controls.Add(Link("www.entwickler.example", "https://www.entwickler.example"));
            links.Controls.Add(Link("www.partner.example", "https://www.partner.example"));
            stapel.Controls.Add(links);

            Button ok = new Button();
            ok.Text = "Schließen";
            ok.AutoSize = true;
            ok.MinimumSize = new System.Drawing.Size(100, 30);
            ok.DialogResult = DialogResult.OK;
            ok.Margin = new Padding(0, 12, 0, 0);
            stapel.Controls.Add(ok);
            // The same button is both accept and cancel, so Enter and Esc both close the dialog.
            AcceptButton = ok;
            CancelButton = ok;

            Controls.Add(stapel);
        }

        /// <summary>
        /// Anchoring only to the top centers a control horizontally in the auto-sized column, and
        /// labels also center their text.
        /// </summary>
        private static Control Mitte(Control c)
        {
            c.Anchor = AnchorStyles.Top;
            Label l = c as Label;
            if (l != null) l.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            return c;
        }

        /// <summary>
        /// The 440-pixel width matches the label width cap in Zeile, so rules and text lines are
        /// the same width.
        /// </summary>
        private static Label Strich()
        {
            return new Label
            {
                AutoSize = false,
                BorderStyle = BorderStyle.Fixed3D,
                Height = 2,
                Width = 440,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 16, 0, 16)
            };
        }

        private static PictureBox Logo(string name, int w, int h)
        {
            return new PictureBox { Image = AppInfo.Bild(name), SizeMode = PictureBoxSizeMode.Zoom, Size = new System.Drawing.Size(w, h), Margin = new Padding(0, 0, 0, 8) };
        }

        /// <summary>
        /// A maximum height of 0 means unlimited height, so text wraps at 440 pixels and the label
        /// grows downward.
        /// </summary>
        private static Label Zeile(string text, float size, System.Drawing.FontStyle style, System.Drawing.Color farbe, int abstand)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(440, 0), Font = new System.Drawing.Font("Segoe UI", size, style), ForeColor = farbe, Margin = new Padding(0, 0, 0, abstand) };
        }

        private static LinkLabel Link(string text, string url)
        {
            LinkLabel l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.Margin = new Padding(0, 0, 14, 0);
            // Opens the address with the system's default handler, and errors are ignored.
            l.LinkClicked += (s, e) => { try { Process.Start(url); } catch { } };
            return l;
        }
    }

    // Vorschau im kleinen Bildschirmschoner-Fenster der Systemsteuerung: zeigt das Vorschaubild.
    sealed class VorschauForm : Form
    {
        private readonly IntPtr parent;
        private readonly System.Drawing.Image bild;
        private readonly System.Windows.Forms.Timer wache;

        public VorschauForm(IntPtr parent)
        {
            this.parent = parent;
            bild = AppInfo.Bild("preview.png");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = System.Drawing.Color.Black;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            // Reading Handle creates the window. Reparenting and switching from popup to child
            // style make it sit inside the parent's client area at local coordinates.
            Native.SetParent(Handle, parent);
            int stil = Native.GetWindowLong(Handle, Native.GWL_STYLE);
            Native.SetWindowLong(Handle, Native.GWL_STYLE, (stil | Native.WS_CHILD) & ~Native.WS_POPUP);
            Anpassen();
            AppInfo.Protokoll("Vorschau: Fenster " + parent.ToInt64() + ", Größe " + Width + "×" + Height + (bild == null ? ", Bild fehlt" : ""));
            wache = new System.Windows.Forms.Timer();
            wache.Interval = 500;
            // Polls every 500 ms. When the preview parent is gone the form closes, which ends
            // Application.Run in Main; otherwise the form follows the parent's size.
            wache.Tick += (s, e) => { if (!Native.IsWindow(this.parent)) { Close(); } else { Anpassen(); } };
            wache.Start();
        }

        /// <summary>
        /// Uses the parent's client size with a minimum of 1×1 and repaints only when size or
        /// position actually changed. A failed query leaves the form unchanged.
        /// </summary>
        private void Anpassen()
        {
            Native.RECT r;
            if (!Native.GetClientRect(parent, out r)) return;
            System.Drawing.Size neu = new System.Drawing.Size(Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
            if (Size != neu || Location != System.Drawing.Point.Empty)
            {
                Location = System.Drawing.Point.Empty;
                Size = neu;
                Invalidate();
            }
        }

        /// <summary>
        /// Scales the image to cover the area and crops it centered. For a 200×100 area and an
        /// 800×600 image, f = max(0.25, 0.1667) = 0.25, giving 200×150 drawn at y = (100−150)/2 =
        /// −25. Without the image only black is painted.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(System.Drawing.Color.Black);
            if (bild == null) return;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            System.Drawing.Rectangle a = ClientRectangle;
            float f = Math.Max((float)a.Width / bild.Width, (float)a.Height / bild.Height);
            int b = (int)(bild.Width * f), h = (int)(bild.Height * f);
            e.Graphics.DrawImage(bild, (a.Width - b) / 2, (a.Height - h) / 2, b, h);
        }
    }
}
