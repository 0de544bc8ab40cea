/*
 * Shared helpers for all tests, with parallel runs switched off for the whole assembly because the
 * tests share the settings file, the logs and the data folder. Warte polls a condition while
 * pumping the WinForms message queue, so async handlers and timers on the test thread can run.
 * Alle walks the control tree. Start, Scr and Ausgabe launch processes on a chosen X display from
 * the project root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeNia.Tests
{
    // Gemeinsames der Tests: Ordner des Projekts, Warten mit laufender Nachrichtenschleife, Steuerelemente
    // suchen und Prozesse starten (die .scr über den Startbefehl start.sh).
    static class Hilfe
    {
        /// <summary>
        /// Four parent steps from the test binaries lead to the project root, where start.sh, run
        /// and src are expected.
        /// </summary>
        public static readonly string Wurzel = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Display = Environment.GetEnvironmentVariable("DISPLAY");

        public static string Protokoll { get { return Path.Combine(AppInfo.DataFolder(), "grafik.log"); } }

        /// <summary>
        /// The log under HOME where the programs from the PATH folder note their command lines.
        /// </summary>
        public static string StandIns { get { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "stand-ins.log"); } }

        /// <summary>
        /// A missing file reads as empty, so Contains checks simply stay false while polling.
        /// </summary>
        public static string Lesen(string datei) { return File.Exists(datei) ? File.ReadAllText(datei) : ""; }

        public static bool Warte(Func<bool> bedingung, int ms = 15000)
        {
            // The deadline uses wall-clock time, with a check every 20 ms. After the deadline one
            // last check runs, so a condition met during the final sleep still counts.
            for (var ende = DateTime.Now.AddMilliseconds(ms); DateTime.Now < ende; Thread.Sleep(20))
            {
                // Continuations of awaited tasks and WinForms timer ticks run on this thread only
                // when its messages are processed.
                Application.DoEvents();
                if (bedingung()) return true;
            }
            return bedingung();
        }

        public static List<T> Alle<T>(Control c) where T : Control
        {
            var liste = new List<T>();
            // Depth-first with each parent before its children, so list order follows Controls
            // order, which tests use as indexes.
            foreach (Control k in c.Controls) { if (k is T) liste.Add((T)k); liste.AddRange(Alle<T>(k)); }
            return liste;
        }

        /// <summary>
        /// Single throws when no button, or more than one, has this text.
        /// </summary>
        public static Button Knopf(Control f, string text) { return Alle<Button>(f).Single(b => b.Text == text); }

        /// <summary>umgebung: Paare "NAME=Wert" für den neuen Prozess.</summary>
        public static Process Start(string programm, string argumente, string display, params string[] umgebung)
        {
            // stdout is redirected for Ausgabe, and the working directory is the root so the
            // relative "start.sh" resolves.
            var info = new ProcessStartInfo(programm, argumente) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Wurzel };
            info.EnvironmentVariables["DISPLAY"] = display;
            // The split is at the first '=', so values may contain '='; "A=b=c" sets A to "b=c".
            foreach (string paar in umgebung) info.EnvironmentVariables[paar.Split('=')[0]] = paar.Substring(paar.IndexOf('=') + 1);
            Process p = Process.Start(info);
            // stderr is read asynchronously and discarded, so a process writing many errors cannot
            // block on a full pipe.
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            return p;
        }

        public static Process Scr(string argumente, string display = null)
        {
            // Without a display argument, the display of the test process is used.
            return Start("bash", "start.sh " + argumente, display ?? Display);
        }

        public static string Ausgabe(string programm, string argumente, string display = null)
        {
            using (Process p = Start(programm, argumente, display ?? Display))
            {
                // Reading to the end before waiting avoids a deadlock when the child fills the
                // stdout pipe.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }
    }
}
