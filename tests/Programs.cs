using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalvoRa.Tests
{
    public class Programs
    {
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        internal static readonly string Connector = Path.Combine(Root, "001_TalvoRa/bin/Release/net48/DRAREVIO-Conector.exe");
        internal static readonly string Installer = Path.Combine(Root, "002_DralaTra/bin/Release/net48/DRAREVIO-Conector-Instalar.exe");

        internal static int Run(string exe, string arguments, int seconds = 60)
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
                return process.ExitCode;
            }
        }

        static string Temp()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ConnectorSelfTestWritesItsThreeFiles()
        {
            string file = Path.Combine(Temp(), "out.json");
            Assert.Equal(0, Run(Connector, "--self-test \"" + file + "\""));
            Assert.Contains("signatureBase64", File.ReadAllText(file));
            Assert.Contains("\"kty\":\"RSA\"", File.ReadAllText(file + ".test-key.json"));
            Assert.Contains("<SignatureValue>", File.ReadAllText(file + ".signed.xml"));
        }

        [Fact]
        public void InstallerSelfTestAcceptsItsPackage()
        {
            Assert.Equal(0, Run(Installer, "--self-test"));
        }
    }
}
