// Stand-in for System.Environment.GetFolderPath where Mono has no answer: for the Start menu's
// Programs folder Mono gives "", so the menu shortcuts would land in the current folder; here it is
// the user's applications folder under LocalApplicationData. The other folders are Mono's own.
// Compiled into the installer only when not building on Windows.
using System.IO;

namespace DralaTra
{
    internal static class Environment
    {
        public enum SpecialFolder { Programs = 2, DesktopDirectory = 16, LocalApplicationData = 28 }

        public static string GetFolderPath(SpecialFolder folder) => folder == SpecialFolder.Programs
            ? Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "applications")
            : System.Environment.GetFolderPath((System.Environment.SpecialFolder)folder);
    }
}
