/*
 * Runs a full-screen screen saver with one BildschirmForm per monitor, primary monitor first, and
 * ends everything on the first mouse movement or mouse button. AppInfo supplies fixed texts, the
 * install, web and data folders, embedded images and a size-limited log file. Saver.Run must be
 * called first: it loads the settings, picks hardware or software rendering, creates the forms,
 * can start a recurring weather fetch, and then blocks in the message loop. All forms share one
 * cached WebView2 environment from Umgebung, which KeinWebGL may discard once to switch to
 * software rendering. Beenden is the single exit path and runs at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ValbeNia
{
    static class AppInfo
    {
        public const string Name = "Muster AG";
        public const string Title = "Muster AG – Bildschirmschoner";
        public const string Version = "1.0.6.0";
        public const string MachineKey = @"SOFTWARE\MISARIX Datentechnik\Muster AG";
        public const string UserKey = @"Software\MISARIX Datentechnik\Muster AG";

        public const string Kostenlos = "Dieser Bildschirmschoner ist kostenlos und darf gerne weitergegeben werden – unverändert und vollständig.";

        public const string Quellen = "Wetterdaten: Deutscher Wetterdienst (DWD), abgerufen über Bright Sky (brightsky.dev). " +
            "Ortssuche: © OpenStreetMap-Mitwirkende (Nominatim, ODbL). Anzeige: Microsoft Edge WebView2. Schriften: Bangers, Barlow (SIL Open Font License).";

        public static readonly string[] Entwickler = {
            "MISARIX Datentechnik / DalneLor", "Max Mustermann", "www.misarix-datentechnik.example · www.dalnelor.example",
            "info@misarix-datentechnik.example", "Tel: 0000-0000000 · Fax: 0000-0000001" };

        public static readonly string[] Kunde = {
            "Muster AG", "Musterstraße 1", "00000 Musterstadt", "Tel: 0000-1111111 · Fax: 0000-1111112",
            "info@muster-ag.example · www.muster-ag.example" };

        /// <summary>
        /// Uses the InstallDir value under MachineKey in the local-machine registry only if it is
        /// non-empty and the folder exists; a missing key or value, or any registry exception,
        /// falls back to the folder of the running executable.
        /// </summary>
        public static string InstallFolder()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MachineKey))
                    if (key != null) { string d = key.GetValue("InstallDir") as string; if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d; }
            }
            catch (Exception) { }
            return Path.GetDirectoryName(Application.ExecutablePath);
        }

        public static string WebFolder(string dir)
        {
            return Path.Combine(dir, "web");
        }

        public static string DataFolder()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MISARIX Datentechnik", Name);
            // CreateDirectory does nothing if the folder already exists, so every caller can rely
            // on the folder being there.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Ein Bild aus den Ressourcen.</summary>
        public static Image Bild(string name)
        {
            // Resource names are the assembly namespace prefix plus the given name; an unknown
            // name returns null instead of throwing.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValbeNia." + name))
            {
                if (s == null) return null;
                // The image is copied into a new Bitmap because an image loaded from a stream
                // depends on that stream, which is disposed when this block ends.
                using (Image img = Image.FromStream(s)) return new Bitmap(img);
            }
        }

        public static void Protokoll(string text)
        {
            try
            {
                string datei = Path.Combine(DataFolder(), "grafik.log");
                // Keeps the log bounded: once it grows past 200000 bytes it is deleted and
                // restarted with this line rather than trimmed.
                if (File.Exists(datei) && new FileInfo(datei).Length > 200000) File.Delete(datei);
                // Each line holds local time, program version and text; any I/O error is swallowed
                // so logging never interrupts the saver.
                File.AppendAllText(datei, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Version + "  " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        public static Icon Symbol()
        {
            // Returns null if the icon cannot be read, so callers must handle a missing icon.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Ein Fenster je Monitor, der Hauptmonitor zuerst. Beenden, sobald die Maus sich bewegt
    /// oder eine Maustaste gedrückt wird.
    ///
    /// Die weiteren Monitore bekommen die Kameras reihum –
    /// links rechts oben front links rechts oben front.
    /// </summary>
    static class Saver
    {
        /// <summary>
        /// Holds the forms in creation order; index 0 is always the primary monitor's form.
        /// </summary>
        static readonly List<BildschirmForm> Fenster = new List<BildschirmForm>();
        static ApplicationContext context;
        /// <summary>
        /// Set once by Beenden; later calls to Beenden, KeinWebGL and WetterHolen check it and stop
        /// early.
        /// </summary>
        static bool beendet;
        /// <summary>
        /// Cached environment task shared by all forms; null means the next Umgebung call builds a
        /// new one.
        /// </summary>
        static Task<CoreWebView2Environment> umgebung;
        static Einstellungen cfg;
        static string wetter;
        static System.Windows.Forms.Timer wetterTimer;
        static System.Windows.Forms.Timer mausWache;
        static DateTime gestartet = DateTime.Now;
        /// <summary>
        /// Rotation for the extra monitors; the primary monitor uses the configured camera instead.
        /// </summary>
        static readonly string[] Kameras = { "links", "rechts", "oben", "front" };

        /// <summary>
        /// Appears in every line written by Saver.Protokoll; stays empty until assigned.
        /// </summary>
        public static string BrowserVersion = "";

        public static bool Software { get; private set; }


        public static void Run(string dir, bool sw)
        {
            cfg = Einstellungen.Laden();
            gestartet = DateTime.Now;
            // Software rendering is forced by the caller, by the setting "sw", or in "auto" mode
            // when an earlier run recorded that WebGL failed.
            Software = sw || cfg.Grafik == "sw" || (cfg.Grafik == "auto" && cfg.SoftwareGemerkt);

            // Must be set before any WebView2 environment is created so the views start opaque
            // black instead of flashing a light background.
            Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF000000");

            // Hauptmonitor zuerst.
            List<Screen> screens = new List<Screen>(Screen.AllScreens);
            // true sorts after false, so comparing b to a puts the primary screen at the front.
            screens.Sort(delegate(Screen a, Screen b) { return b.Primary.CompareTo(a.Primary); });

            int nummer = 0;
            foreach (Screen screen in screens)
            {
                bool zeigen = screen.Primary || cfg.AlleBildschirme;
                // Extra monitors cycle through the rotation: monitor 1 gets "links", 4 gets
                // "front", 5 wraps back to "links" because (5-1) % 4 = 0.
                string kamera = nummer == 0 ? cfg.Kamera : Kameras[(nummer - 1) % Kameras.Length];
                // Every screen gets a form, even when AlleBildschirme is off; the zeigen flag is
                // passed on instead of skipping the monitor.
                var form = new BildschirmForm(screen.Bounds, dir, cfg, nummer == 0, kamera, zeigen);
                // Closing any one window ends the whole saver.
                form.FormClosed += delegate { Beenden("Fenster geschlossen"); };
                Fenster.Add(form);
                nummer++;
            }

            if (cfg.Wetter == "live")
            {
                // Das Wetter vom letzten Abruf, wenn es jünger als drei Stunden ist.
                if (!string.IsNullOrEmpty(cfg.LetztesWetter) && (DateTime.UtcNow - cfg.LetzterAbruf.ToUniversalTime()).TotalHours < 3)
                    wetter = cfg.LetztesWetter;
                // Starts a fetch right away even when cached weather was reused, then refreshes
                // every 20 minutes.
                WetterHolen();
                wetterTimer = new System.Windows.Forms.Timer();
                wetterTimer.Interval = 20 * 60 * 1000; // 20 Minuten
                wetterTimer.Tick += delegate { WetterHolen(); };
                wetterTimer.Start();
            }

            foreach (BildschirmForm form in Fenster) form.Show();

            Cursor.Hide();
            Point start = Cursor.Position;
            DateTime angefangen = DateTime.Now;
            mausWache = new System.Windows.Forms.Timer();
            mausWache.Interval = 50;
            mausWache.Tick += delegate
            {
                // Anfangs zieht es die Maus noch ein Stück.
                if ((DateTime.Now - angefangen).TotalMilliseconds < 900) { start = Cursor.Position; return; }
                Point jetzt = Cursor.Position;
                // Uses the sum of horizontal and vertical distance: moving 8 right and 5 down
                // gives 13 and ends the saver, 6 and 6 gives exactly 12 and does not.
                if (Math.Abs(jetzt.X - start.X) + Math.Abs(jetzt.Y - start.Y) > 12)
                    Beenden("Maus bewegt (" + start.X + "," + start.Y + " -> " + jetzt.X + "," + jetzt.Y + ")");
                else if (Control.MouseButtons != MouseButtons.None)
                    Beenden("Maustaste " + Control.MouseButtons);
            };
            mausWache.Start();

            context = new ApplicationContext();
            Application.Run(context);
        }

        public static Task<CoreWebView2Environment> Umgebung()
        {
            // The environment is created only once per rendering mode; KeinWebGL clears it so the
            // next call uses the software flags.
            if (umgebung == null)
            {
                string args = "--autoplay-policy=no-user-gesture-required --ignore-gpu-blocklist --enable-unsafe-swiftshader" +
                    " --disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows" +
                    " --disable-renderer-backgrounding --disable-background-timer-throttling";
                if (Software)
                {
                    args += " --use-gl=angle --use-angle=swiftshader";
                }
                var options = new CoreWebView2EnvironmentOptions(args);

                // Software mode uses its own user data folder, keeping its browser profile apart
                // from the hardware-rendering profile.
                umgebung = CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.DataFolder(), Software ? "WebView2-sw" : "WebView2"), options);
            }
            return umgebung;
        }

        /// <summary>Null, solange es kein Wetter gibt.</summary>
        public static string Wetter { get { return wetter; } }

        /// <summary>Einmal reicht: Die Software merkt sich das fürs nächste Mal (Voreinstellung "auto").</summary>
        public static void KeinWebGL(string meldung)
        {
            Protokoll("Kein WebGL 2 (" + (Software ? "Software" : "Grafikkarte") + "): " + meldung);
            // The switch happens at most once and only in "auto" mode; in every case the failure
            // is still logged first.
            if (Software || beendet || cfg.Grafik != "auto") return;
            Software = true;
            umgebung = null;
            cfg.SoftwareGemerkt = true;
            cfg.Speichern();
            Protokoll("Umgeschaltet auf Software-Grafik.");
            // Each form is restarted so it picks up the new software environment on its next
            // Umgebung call.
            foreach (BildschirmForm form in Fenster) form.Neustart();
        }

        public static void Protokoll(string text)
        {
            AppInfo.Protokoll("WebView2 " + BrowserVersion + "  " + text);
        }

        static async void WetterHolen()
        {
            // Copies the coordinates before the await so the background call does not read the
            // settings object.
            double breite = cfg.Breite, laenge = cfg.Laenge;
            string text = await Task.Run(delegate { return Wetterdienst.Aktuell(breite, laenge); });
            // An empty result or a fetch finishing after shutdown keeps the previous weather and
            // does not save the settings.
            if (string.IsNullOrEmpty(text) || beendet) return;
            wetter = text;
            cfg.LetztesWetter = text;
            cfg.LetzterAbruf = DateTime.UtcNow;
            cfg.Speichern();
            // Saves the result with a UTC timestamp, which Run's three-hour check compares against
            // on the next start.
            foreach (BildschirmForm form in Fenster) form.WetterMelden(text);
        }

        public static void Beenden()
        {
            Beenden("");
        }

        public static void Beenden(string grund)
        {
            // Guard against re-entry: closing a form below raises its FormClosed handler, which
            // calls Beenden again.
            if (beendet) return;
            beendet = true;
            Protokoll("Ende nach " + (DateTime.Now - gestartet).TotalSeconds.ToString("0.0") + " s: " + (string.IsNullOrEmpty(grund) ? "?" : grund));
            if (mausWache != null) mausWache.Stop();
            if (wetterTimer != null) wetterTimer.Stop();
            Cursor.Show();
            // Iterates over a copy, and already-disposed forms are skipped; any exception while
            // closing is ignored so the remaining forms still close.
            foreach (BildschirmForm form in Fenster.ToArray())
            {
                try { if (!form.IsDisposed) form.Close(); } catch (Exception) { }
            }
            // Ends the message loop started in Run, which makes Run return.
            if (context != null) context.ExitThread();
        }
    }
}
