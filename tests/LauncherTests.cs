/*
 * Integration tests for the launcher. Each test copies the built launcher files into its own
 * temporary folder, runs the launcher as a child process and checks its exit code, standard output
 * and standard error. Install builds each folder layout under the shared root, and can add the
 * stub selvivo.ps1. Run starts the process with the stubs folder placed first on PATH unless asked
 * not to. Dispose deletes the whole root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelviVo.WinSecMon.Tests
{
    /// <summary>Runs the built launcher from a fresh install folder, with stubs/ first on PATH.</summary>
    public sealed class LauncherTests : IDisposable
    {
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own root
        /// folder.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("selvivo-").FullName;

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void DoubleClickRunsScanWithOpenAndPrintsSummary()
        {
            var app = Install("app", withScript: true);
            var (code, output, _) = Run(app);
            Assert.Equal(0, code);
            Assert.Contains("Opening " + Path.Combine(app, "report.html"), output);
            Assert.Contains("Scan complete (exit code 0)", output);
        }

        [Fact]
        public void ArgumentsPassThroughAndExitCodeComesBack()
        {
            var app = Install("app", withScript: true);
            var (code, output, _) = Run(app, "scan", "My Docs");
            Assert.Equal(0, code);
            // Splitting on newlines and trimming each line checks that "My Docs" reaches the
            // script as one argument printed on its own line, not split at the space.
            Assert.Contains("My Docs", output.Split('\n', StringSplitOptions.TrimEntries));
            Assert.DoesNotContain("Opening", output);
            Assert.DoesNotContain("Scan complete", output);

            Assert.Equal(2, Run(app, "bogus").Code);
        }

        [Fact]
        public void FindsScriptOneFolderUpOrThroughInstallPath()
        {
            var up = Install(Path.Combine("up", "app"), withScript: false);
            // The script sits in the parent of the install folder, not beside the launcher, and
            // the report path is expected next to it.
            File.Copy(Path.Combine(Stubs, "selvivo.ps1"), Path.Combine(root, "up", "selvivo.ps1"));
            var (code, output, _) = Run(up, "scan");
            Assert.Equal(0, code);
            Assert.Contains("Report: " + Path.Combine(root, "up", "report.html"), output);

            var named = Install("named", withScript: true);
            var app = Install(Path.Combine("elsewhere", "app"), withScript: false);
            // The file names the folder of another install that holds the script. The folder name
            // is written with a trailing newline.
            File.WriteAllText(Path.Combine(app, "install-path.txt"), named + "\n");
            (code, output, _) = Run(app, "scan");
            Assert.Equal(0, code);
            Assert.Contains("Report: " + Path.Combine(named, "report.html"), output);
        }

        [Fact]
        public void MissingScriptExits9AndMissingPowerShellExits1()
        {
            var (code, _, error) = Run(Install("app", withScript: false));
            Assert.Equal(9, code);
            Assert.Contains("could not locate selvivo.ps1", error);

            (code, _, error) = Run(Install("other", withScript: true), withStubs: false);
            Assert.Equal(1, code);
            Assert.Contains("launcher error", error);
        }

        private string Install(string folder, bool withScript)
        {
            var app = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "SelviVo.WinSecMon*"))
            {
                // The prefix pattern also matches the test assembly's own files, such as
                // SelviVo.WinSecMon.Tests.dll, so those are skipped.
                if (!file.Contains(".Tests.")) File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            if (withScript) File.Copy(Path.Combine(Stubs, "selvivo.ps1"), Path.Combine(app, "selvivo.ps1"));
            return app;
        }

        private static (int Code, string Output, string Error) Run(string app, params string[] args) =>
            Run(app, true, args);

        private static (int Code, string Output, string Error) Run(string app, bool withStubs, params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(app, "SelviVo.WinSecMon"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            if (withStubs) psi.Environment["PATH"] = Stubs + Path.PathSeparator + psi.Environment["PATH"];
            using var proc = Process.Start(psi)!;
            // Standard error is drained asynchronously while standard output is read to the end.
            // If both were read one after the other, a full error pipe could block the child.
            var error = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return (proc.ExitCode, output, error.Result);
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "selvivo.ps1"))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
