// Stand-in for the Windows shell's COM object WScript.Shell, which Mono cannot reach: it has no COM
// (Type.GetTypeFromProgID throws NotImplementedException, Marshal.FinalReleaseComObject refuses
// objects that are not COM). Its shortcuts are plain text files with one "Name=value" line for
// each of TargetPath, Arguments, WorkingDirectory and Description, not the binary .lnk format.
// Compiled into the installer only when not building on Windows.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DralaTra
{
    internal static class Type
    {
        public static System.Type GetTypeFromProgID(string progID, bool throwOnError)
        {
            if (progID == "WScript.Shell") return typeof(WindowsShell);
            if (throwOnError) throw new COMException("Classe não registrada: " + progID);
            return null;
        }
    }

    internal static class Marshal
    {
        public static int FinalReleaseComObject(object o) => 0;
    }

    public class WindowsShell
    {
        public WindowsShellShortcut CreateShortcut(string pathLink) => new WindowsShellShortcut(pathLink);
    }

    public class WindowsShellShortcut
    {
        private readonly string file;

        public string TargetPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";

        public WindowsShellShortcut(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                int split = line.IndexOf('=');
                if (split > 0) GetType().GetProperty(line.Substring(0, split))?.SetValue(this, line.Substring(split + 1));
            }
        }

        public void Save()
        {
            File.WriteAllLines(file, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory, "Description=" + Description });
        }
    }
}
