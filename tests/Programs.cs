/*
 * Runs the two built programs as real processes under mono and checks their exit codes, the files
 * they write, their windows and what they leave in a temporary home folder. Start launches a
 * process with an optional HOME override. Run waits for it, can press Return through xdotool so a
 * dialog does not block, and kills it and throws if it runs too long. Until polls a condition,
 * Running scans /proc command lines, and Temp gives each test its own fresh folder. The window
 * tests rely on xdotool finding windows by title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TalvoRa.Tests
{
    /// <summary>
    /// Both programs run as processes under Mono, as their users start them.
    /// </summary>
    public class Programs
    {
        /// <summary>
        /// Four levels up from the test output folder is taken as the folder holding both projects,
        /// whose Release builds the two paths below point at.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        internal static readonly string Connector = Path.Combine(Root, "TalvoRa/bin/Release/net48/DRAREVIO-Conector.exe");
        internal static readonly string Installer = Path.Combine(Root, "DralaTra/bin/Release/net48/DRAREVIO-Conector-Instalar.exe");

        internal static Process Start(string exe, string arguments, string home = null)
        {
            // The exe path is quoted so install paths with spaces survive; arguments go through as
            // given, so callers quote their own. UseShellExecute must be false for
            // EnvironmentVariables to apply.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
            // A different HOME moves where the programs put per-user files (.local/share, Desktop,
            // .mono/registry), so tests never touch the real user's setup.
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            return Process.Start(start);
        }

        internal static int Run(string exe, string arguments, string home = null, bool answer = false)
        {
            using (var process = Start(exe, arguments, home))
            {
                // A dialog in the way is answered with its default button.
                for (int i = 0; i < 60 && !process.WaitForExit(1000); i++)
                    if (answer) Xdotool("key Return");
                // After about 60 seconds the process is killed so a hung dialog cannot stall the
                // whole test run.
                if (!process.HasExited) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
                return process.ExitCode;
            }
        }

        internal static string Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full pipe cannot block xdotool
                // from exiting.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trimmed so a search that finds no window compares equal to the empty string.
                return output.Trim();
            }
        }

        internal static string Temp()
        {
            // The "N" format gives 32 hex digits with no hyphens, a unique name per call; the
            // folder is not removed afterwards.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static bool Running(string text) => Directory.GetDirectories("/proc").Any(folder =>
        {
            // Entries can vanish between listing and reading, and some /proc folders lack a
            // readable cmdline, so those count as not running.
            try { return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(text); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

        static bool Until(Func<bool> condition, int tries = 40)
        {
            // Checks up to tries times with half a second between, then once more for the result:
            // the default 40 gives about 20 seconds, 120 about a minute.
            for (int i = 0; i < tries && !condition(); i++) Thread.Sleep(500);
            return condition();
        }

        [Fact]
        public void ConnectorSelfTestWritesItsThreeFiles()
        {
            string file = Path.Combine(Temp(), "out.json");
            // The self-test writes the given file plus two siblings named after it, checked below.
            Assert.Equal(0, Run(Connector, "--self-test \"" + file + "\""));
            Assert.Contains("signatureBase64", File.ReadAllText(file));
            Assert.Contains("\"kty\":\"RSA\"", File.ReadAllText(file + ".test-key.json"));
            Assert.Contains("<SignatureValue>", File.ReadAllText(file + ".signed.xml"));
        }

        [Fact]
        public void ResidentTestMakesThePipeRoundTripBetweenTwoProcesses()
        {
            string file = Path.Combine(Temp(), "resident.txt");
            Assert.Equal(0, Run(Connector, "--resident-test \"" + file + "\""));
            Assert.StartsWith("PASS", File.ReadAllText(file));
            // Mono may take up to a minute to end the client copy once its Main has returned.
            Assert.True(Until(() => !Running(file), 120), "a connector process was left behind");
        }

        [Fact]
        public void ALaterStartHandsItsMessageToTheBackgroundResident()
        {
            const string title = "DRAREVIO Conector de Certificados";
            using (var resident = Start(Connector, "--background"))
            {
                try
                {
                    // First wait until a window with the title exists at all, then until none is
                    // visible, so the resident has created and hidden its window.
                    Assert.True(Until(() => Xdotool("search --name \"" + title + "\"") != ""));
                    Assert.True(Until(() => Xdotool("search --onlyvisible --name \"" + title + "\"") == ""));
                    Assert.Equal(0, Run(Connector, ""));
                    Assert.Equal(0, Run(Connector, "lmrnfse://certificate/" + Guid.NewGuid() + "/" + new string('b', 64)));
                    // The resident's window showing again is how the test sees that the later
                    // start handed its link over instead of handling it itself.
                    Assert.True(Until(() => Xdotool("search --onlyvisible --name \"" + title + "\"") != ""));
                    Assert.False(resident.HasExited);
                }
                finally { resident.Kill(); }
            }
        }

        [Fact]
        public void AnInvalidArgumentShowsTheMessageAndExitsOne()
        {
            // Return closes the message dialog each time, letting the process reach its exit code.
            Assert.Equal(1, Run(Connector, "not-a-link", answer: true));
            Assert.Equal(1, Run(Connector, "lmrnfse://certificate/x/y", answer: true));
        }

        [Fact]
        public void InstallerSelfTestAcceptsItsPackage()
        {
            Assert.Equal(0, Run(Installer, "--self-test"));
        }

        [Fact]
        public void ARunningConnectorStopsTheUpgradeAndItsFilesStay()
        {
            string home = Temp(), folder = Path.Combine(home, ".local/share/Programs/DRAREVIO Conector"), exe = Path.Combine(folder, "DRAREVIO-Conector.exe");
            Directory.CreateDirectory(folder);
            // A placeholder that the first upgrade below replaces with the real executable, which
            // is then started.
            File.WriteAllText(exe, "old");
            Assert.Equal(0, Run(Installer, "--upgrade", home));
            // Each entry joins the file path with its write time, so any rewrite of any file
            // changes the snapshot.
            Func<string[]> files = () => Directory.GetFiles(folder).Select(file => file + File.GetLastWriteTimeUtc(file).Ticks).ToArray();
            string[] before = files();
            using (var resident = Start(exe, "--background", home))
            {
                try
                {
                    // Waits until the resident's memory maps list the installed exe, so the
                    // upgrade really meets a running copy.
                    Assert.True(Until(() => File.ReadAllText("/proc/" + resident.Id + "/maps").Contains(exe)));
                    Assert.Equal(1, Run(Installer, "--upgrade", home, answer: true));
                    Assert.Equal(before, files());
                }
                finally { resident.Kill(); }
            }
        }

        [Fact]
        public void UpgradeKeepsThePriorChoicesAndRemoveTakesBackOnlyItsOwn()
        {
            string home = Temp(), folder = Path.Combine(home, ".local/share/Programs/DRAREVIO Conector"), exe = Path.Combine(folder, "DRAREVIO-Conector.exe");
            string menu = Path.Combine(home, ".local/share/applications/DRAREVIO Conector"), desktop = Path.Combine(home, "Desktop/DRAREVIO Conector.lnk");
            string registry = Path.Combine(home, ".mono/registry/CurrentUser/software"), run = Path.Combine(registry, "microsoft/windows/currentversion/run/values.xml");
            // With nothing installed yet, --upgrade exits 2, as does an unknown option.
            Assert.Equal(2, Run(Installer, "--upgrade", home));
            Assert.Equal(2, Run(Installer, "--unknown", home));
            // A prior install with a desktop shortcut and the startup choice on.
            Directory.CreateDirectory(folder);
            File.WriteAllText(exe, "old");
            Directory.CreateDirectory(Path.GetDirectoryName(desktop));
            File.WriteAllText(desktop, "TargetPath=" + exe);
            Directory.CreateDirectory(Path.GetDirectoryName(run));
            // A Mono registry value file for the Run key, as a prior install with the startup
            // choice on would leave it.
            File.WriteAllText(run, "<values><value name=\"DRAREVIOConector\" type=\"string\">\"" + exe + "\" --background</value></values>");

            Assert.Equal(0, Run(Installer, "--upgrade", home));
            foreach (string name in new[] { "DRAREVIO-Conector.exe", "DRAREVIO-Conector-x86.exe", "LEIA-ME.txt", "Desinstalar.exe" })
                Assert.True(new FileInfo(Path.Combine(folder, name)).Length > 1000, name);
            Assert.Contains("TargetPath=" + exe, File.ReadAllText(desktop));
            Assert.Contains("Arguments=--uninstall", File.ReadAllText(Path.Combine(menu, "Desinstalar DRAREVIO Conector.lnk")));
            Assert.Contains("TargetPath=" + Path.Combine(folder, "DRAREVIO-Conector-x86.exe"), File.ReadAllText(Path.Combine(menu, "DRAREVIO Conector (32 bits).lnk")));
            Assert.Contains("--background", File.ReadAllText(run));
            Assert.Contains("%1", File.ReadAllText(Path.Combine(registry, "classes/lmrnfse/shell/open/command/values.xml")));
            Assert.Contains("--uninstall", File.ReadAllText(Path.Combine(registry, "microsoft/windows/currentversion/uninstall/drarevioconector/values.xml")));

            // A file the installer did not write, which removal must leave in place.
            File.WriteAllText(Path.Combine(folder, "notas.txt"), "do usuário");
            Assert.Equal(0, Run(Installer, "--remove", home, answer: true));
            Assert.Equal(new[] { "notas.txt" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
            Assert.False(File.Exists(desktop) || Directory.Exists(menu));
            // The file must still exist here; only the connector's value is gone from it.
            Assert.DoesNotContain("DRAREVIOConector", File.ReadAllText(run));
            Assert.False(Directory.Exists(Path.Combine(registry, "classes/lmrnfse")));
            Assert.False(Directory.Exists(Path.Combine(registry, "microsoft/windows/currentversion/uninstall/drarevioconector")));
        }
    }
}
