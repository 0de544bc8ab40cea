/*
 * Runs the .scr as its own process under X with the switches Windows passes: /s for full screen
 * and /p with a window id for the preview. Results are read from visible windows via xdotool, from
 * the folders created and from the application log. One test starts its own two-screen Xvfb
 * server. Another copies the build output and empties one assembly to force a start-up failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ValbeNia.Tests
{
    // Die .scr als eigener Prozess, gestartet wie von Windows: über start.sh oder allein in einem Ordner.
    public class StartTests
    {
        static int Fenster(string display, string name)
        {
            // xdotool prints one window id per line; empty lines are dropped, so the count equals
            // the number of matching visible windows.
            return Hilfe.Ausgabe("xdotool", "search --onlyvisible --name \"" + name + "\"", display).Split('\n').Count(z => z.Length > 0);
        }

        static void Beenden(Process p)
        {
            // Kill would throw for a process that has already exited.
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
        }

        [Fact]
        public void SaverZeigtEinFensterJeBildschirmUndEndetBeiMausbewegung()
        {
            new Einstellungen { Wetter = "sonne" }.Speichern();
            // Display :77 joins two screens of different sizes with Xinerama, so one window per
            // screen means two windows.
            using (Process xvfb = Hilfe.Start("Xvfb", ":77 -screen 0 800x600x24 -screen 1 640x480x24 +xinerama", Hilfe.Display))
            using (Process scr = Hilfe.Warte(() => File.Exists("/tmp/.X11-unix/X77")) ? Hilfe.Scr("/s", ":77") : null)
                try
                {
                    Assert.True(Hilfe.Warte(() => Fenster(":77", "GmbH$") == 2));
                    // The pointer starts at 400,300, the centre of the 800×600 first screen, which
                    // the log line below expects as the starting point.
                    System.Threading.Thread.Sleep(1500);
                    Hilfe.Ausgabe("xdotool", "mousemove 30 40", ":77");
                    Assert.True(scr.WaitForExit(10000));
                    Assert.Contains("Maus bewegt (400,300 -> 30,40)", Hilfe.Lesen(Hilfe.Protokoll));
                }
                finally { Beenden(scr); Beenden(xvfb); }
        }

        [Fact]
        public void SoftwareGrafikKommtAusSchalterEinstellungUndGemerktemRueckfall()
        {
            // Each case lists the switches, the Grafik setting, the remembered fallback and
            // whether software graphics is expected. "hw" must win over a remembered fallback.
            var faelle = new[] { Tuple.Create("/s /SW", "auto", false, true), Tuple.Create("/s", "sw", false, true),
                Tuple.Create("/s", "auto", true, true), Tuple.Create("/s", "hw", true, false) };
            foreach (var fall in faelle)
            {
                new Einstellungen { Wetter = "sonne", Grafik = fall.Item2, SoftwareGemerkt = fall.Item3 }.Speichern();
                // The browser data folder shows the mode used: "WebView2" for hardware, with a
                // "-sw" suffix for software.
                string hw = Path.Combine(AppInfo.DataFolder(), "WebView2"), sw = hw + "-sw";
                // Both folders are removed before each case, so only the folder of this run can
                // exist.
                foreach (string d in new[] { hw, sw }) if (Directory.Exists(d)) Directory.Delete(d, true);
                using (Process scr = Hilfe.Scr(fall.Item1))
                {
                    // The result of Warte is ignored; the assertion below reports a missing
                    // folder.
                    Hilfe.Warte(() => Directory.Exists(hw) || Directory.Exists(sw));
                    Beenden(scr);
                }
                Assert.True(fall.Item4 == Directory.Exists(sw) && fall.Item4 != Directory.Exists(hw), fall.ToString());
            }
        }

        [Fact]
        public void VorschauFolgtDemHostfensterUndEndetMitIhm()
        {
            // "/p:x" carries no usable window id, and the saver must still end on its own with
            // exit code 0.
            using (Process ohne = Hilfe.Scr("/p:x"))
                Assert.True(ohne.WaitForExit(15000) && ohne.ExitCode == 0);
            using (Process host = Hilfe.Start("xlogo", "-geometry 152x112", Hilfe.Display))
            {
                string id = null;
                // --sync makes xdotool wait for the window. The id is assigned inside the lambda
                // and kept for the calls below.
                Assert.True(Hilfe.Warte(() => (id = Hilfe.Ausgabe("xdotool", "search --sync --name ^xlogo$").Trim()).Length > 0));
                using (Process scr = Hilfe.Scr("/p " + id))
                    try
                    {
                        // 152×112 is the xlogo geometry, so the preview reads its size from the
                        // host window.
                        Assert.True(Hilfe.Warte(() => Hilfe.Lesen(Hilfe.Protokoll).Contains("Vorschau: Fenster " + id + ", Größe 152×112")));
                        Hilfe.Ausgabe("xdotool", "windowsize " + id + " 300 200");
                        // After the host is resized, an unnamed window of 300×200 must appear
                        // among the root's children, showing that the preview followed.
                        Assert.True(Hilfe.Warte(() => Hilfe.Ausgabe("xwininfo", "-root -children").Contains("(has no name): ()  300x200")));
                        host.Kill();
                        Assert.True(scr.WaitForExit(5000));
                    }
                    finally { Beenden(scr); }
            }
        }

        [Fact]
        public void ScrAlleinEntpacktDieLaufzeitUndRaeumtAlteAuf()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "ValbeNia-allein"), run = Path.Combine(Hilfe.Wurzel, "run");
            string laufzeit = Path.Combine(AppInfo.DataFolder(), "Laufzeit");
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
            if (Directory.Exists(laufzeit)) Directory.Delete(laufzeit, true);
            Directory.CreateDirectory(ordner);
            // An older runtime folder is created so the test can check that it gets removed.
            Directory.CreateDirectory(Path.Combine(laufzeit, "1.0.5.0"));
            // Neben der .scr nur die Mono-Konfiguration; die WebView2-Stand-ins findet Mono schon vor
            // Main über MONO_PATH.
            foreach (string datei in new[] { "ValbeNia.scr", "ValbeNia.scr.config" })
                File.Copy(Path.Combine(run, datei), Path.Combine(ordner, datei));
            // MONO_PATH and LD_LIBRARY_PATH point at the build output, so the assemblies load even
            // though they are not next to the .scr.
            using (Process p = Hilfe.Start("mono", Path.Combine(ordner, "ValbeNia.scr") + " /p:0", Hilfe.Display, "MONO_PATH=" + run, "LD_LIBRARY_PATH=" + run))
                Assert.True(p.WaitForExit(30000));
            Assert.True(Laufzeit.Vollstaendig(Path.Combine(laufzeit, "1.0.6.0")));
            // Only the freshly unpacked runtime folder may remain.
            Assert.Equal(new[] { Path.Combine(laufzeit, "1.0.6.0") }, Directory.GetDirectories(laufzeit));
        }

        [Fact]
        public void FehlerWirdProtokolliertUndGemeldet()
        {
            // Eine beschädigte Installation: die WinForms-DLL ist leer.
            string ordner = Path.Combine(Path.GetTempPath(), "ValbeNia-kaputt");
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
            // The damage is made to a copy, so the shared build output stays intact.
            Hilfe.Ausgabe("cp", "-r run " + ordner);
            File.WriteAllText(Path.Combine(ordner, "Microsoft.Web.WebView2.WinForms.dll"), "");
            using (Process p = Hilfe.Start("mono", Path.Combine(ordner, "ValbeNia.scr") + " /s", Hilfe.Display))
                try
                {
                    // The failure must show exactly one window whose title matches this pattern,
                    // and the log must name the exception type.
                    Assert.True(Hilfe.Warte(() => Fenster(Hilfe.Display, "^Z.+h GmbH .+ Bildschirmschoner$") == 1));
                    Assert.Contains("Fehler: TypeInitializationException", Hilfe.Lesen(Hilfe.Protokoll));
                }
                finally { Beenden(p); }
        }
    }
}
