/*
 * Finds a folder that holds the three WebView2 DLLs and a web folder containing index.html, and
 * returns it to the caller. The program's install folder is used if it is complete. Otherwise the
 * DLLs and the web.zip resource are unpacked into the data folder under Laufzeit plus the version.
 * A named mutex serializes the unpacking, and the folder is written to a temporary sibling and
 * then moved into place. Aktuell keeps the result for later readers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace ValbeNia
{
    // Die WebView2-DLLs und die Szene stecken als Ressourcen in der .scr. Fehlen sie im Programmordner,
    // werden sie einmalig in den Datenordner unter Laufzeit\<Version> ausgepackt – alle weiteren Starts finden sie dort.
    static class Laufzeit
    {
        /// <summary>
        /// Each name is checked by Vollstaendig and copied from the embedded resource
        /// "ValbeNia.lib." plus that name.
        /// </summary>
        private static readonly string[] Dlls =
        {
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll"
        };

        /// <summary>
        /// Starts as the install folder and is replaced by the unpacked folder only when that
        /// folder is complete, so it can still point at an incomplete folder.
        /// </summary>
        public static string Aktuell { get; private set; }

        // Gibt den Ordner zurück, aus dem die Laufzeit geladen werden soll.
        public static string Ermitteln()
        {
            string direkt = AppInfo.InstallFolder();
            Aktuell = direkt;
            if (Vollstaendig(direkt)) return direkt;

            string ziel = Path.Combine(AppInfo.DataFolder(), "Laufzeit", AppInfo.Version);
            try
            {
                if (!Vollstaendig(ziel))
                {
                    // Completeness is checked again after waiting, so a second instance does not
                    // unpack again. An abandoned mutex counts as acquired. After a 60-second
                    // timeout the unpacking still runs, but the mutex is not released.
                    using (Mutex mutex = new Mutex(false, "Local\\ValbeNia-Laufzeit"))
                    {
                        bool ok = false;
                        try { ok = mutex.WaitOne(60000); }
                        catch (AbandonedMutexException) { ok = true; }
                        try
                        {
                            if (!Vollstaendig(ziel)) Entpacken(ziel);
                        }
                        finally { if (ok) mutex.ReleaseMutex(); }
                    }
                    AppInfo.Protokoll("Laufzeit aus der .scr entpackt nach " + ziel);
                }
            }
            catch (Exception ex)
            {
                AppInfo.Protokoll("Laufzeit konnte nicht entpackt werden: " + ex.Message);
            }
            // If unpacking failed or was skipped, the install folder is returned even though it is
            // incomplete.
            if (Vollstaendig(ziel)) Aktuell = ziel;
            return Aktuell;
        }

        public static bool Vollstaendig(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            foreach (string d in Dlls)
                if (!File.Exists(Path.Combine(dir, d))) return false;
            return File.Exists(Path.Combine(AppInfo.WebFolder(dir), "index.html"));
        }

        private static void Entpacken(string ziel)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Without web.zip nothing is written, so the target stays incomplete.
            if (asm.GetManifestResourceInfo("ValbeNia.web.zip") == null) return;
            // Building in ziel + ".neu" and moving it afterwards means ziel only appears with all
            // its files.
            string tmp = ziel + ".neu";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            foreach (string d in Dlls)
            {
                using (Stream s = asm.GetManifestResourceStream("ValbeNia.lib." + d))
                using (FileStream f = File.Create(Path.Combine(tmp, d)))
                    s.CopyTo(f);
            }
            using (Stream s = asm.GetManifestResourceStream("ValbeNia.web.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                zip.ExtractToDirectory(Path.Combine(tmp, "web"));
            if (Directory.Exists(ziel)) Directory.Delete(ziel, true);
            Directory.Move(tmp, ziel);
            // Ältere Laufzeit-Ordner aufräumen.
            foreach (string ordner in Directory.GetDirectories(Path.GetDirectoryName(ziel)))
                if (!string.Equals(ordner, ziel, StringComparison.OrdinalIgnoreCase))
                {
                    // Removes every other version folder, and failures such as a folder in use by
                    // a running instance are ignored.
                    try { Directory.Delete(ordner, true); } catch { }
                }
        }
    }
}
