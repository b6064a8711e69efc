using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SelviVo.WinSecMon
{
    /// <summary>
    /// Tiny double-click target. Locates selvivo.ps1 next to this exe (or in the
    /// parent install dir), then runs it with `scan -Open` — the same work as a
    /// PowerShell `selvivo.ps1 scan -Open`, with zero arguments required.
    /// All the real logic lives in PowerShell; this exe is just a friendly shortcut.
    /// </summary>
    internal static class Launcher
    {
        private static int Main(string[] args)
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var script = ResolveEntryScript(baseDir);
                if (script == null)
                {
                    Console.Error.WriteLine("SelviVo WINSECMON: could not locate selvivo.ps1 next to this executable.");
                    Pause();
                    // Exit code 9 tells a missing script apart from a launcher exception, which
                    // returns 1.
                    return 9;
                }

                bool noArgs = (args == null || args.Length == 0);
                // With no arguments this runs the default scan that opens the report. Any user
                // arguments replace that default completely rather than being appended to it.
                string scanArgs = noArgs ? "scan -Open" : string.Join(" ", QuoteAll(args));

                string powershell = ResolvePowerShell();

                // Pass args straight through to the script.
                var psi = new ProcessStartInfo
                {
                    FileName = powershell,
                    Arguments = "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + script + "\" " + scanArgs,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(script),
                };
                using (var proc = Process.Start(psi))
                {
                    proc.WaitForExit();
                    int code = proc.ExitCode;

                    // The summary and pause appear only for a double-click style run with no
                    // arguments, so scripted callers get just the exit code.
                    if (noArgs && Environment.UserInteractive)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Scan complete (exit code " + code + "). The detailed HTML report has opened in your browser.");
                        Pause();
                    }
                    return code;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SelviVo WINSECMON launcher error: " + ex.Message);
                Pause();
                return 1;
            }
        }

        /// <summary>Find selvivo.ps1: first next to this exe, then one level up the install dir.</summary>
        private static string ResolveEntryScript(string baseDir)
        {
            var candidates = new[]
            {
                Path.Combine(baseDir, "selvivo.ps1"),
                Path.Combine(Path.GetFullPath(Path.Combine(baseDir, "..")), "selvivo.ps1"),
            };
            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
            }

            // Fallback: install-path.txt dropped by the installer.
            var installFile = Path.Combine(baseDir, "install-path.txt");
            if (File.Exists(installFile))
            {
                // The saved path is trimmed so a trailing newline written to the file does not
                // break the combined path.
                var dir = File.ReadAllText(installFile).Trim();
                var viaDir = Path.Combine(dir, "selvivo.ps1");
                if (File.Exists(viaDir)) return viaDir;
            }
            return null;
        }

        /// <summary>Prefer the inbox Windows PowerShell 5.1; fall back to PATH.</summary>
        private static string ResolvePowerShell()
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var inbox = Path.Combine(system, "WindowsPowerShell\\v1.0\\powershell.exe");
            // If the inbox copy is missing, the bare name is resolved through PATH when the
            // process starts.
            return File.Exists(inbox) ? inbox : "powershell.exe";
        }

        private static string[] QuoteAll(string[] args)
        {
            var q = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // Empty arguments and those with white space or quotes are wrapped in quotes, with
                // embedded quotes and the backslashes before them or the closing quote escaped. For
                // example, C:\My Docs\ becomes "C:\My Docs\\" and a"b becomes "a\"b".
                q[i] = Regex.IsMatch(args[i], @"^[^\s""]+\z") ? args[i]
                    : "\"" + Regex.Replace(Regex.Replace(args[i], @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";
            }
            return q;
        }

        private static void Pause()
        {
            if (Environment.UserInteractive)
            {
                Console.Error.WriteLine("Press any key to close...");
                // ReadKey throws when input is redirected, so the pause is skipped instead of
                // turning a finished run into a launcher error.
                try { Console.ReadKey(true); } catch { }
            }
        }
    }
}
