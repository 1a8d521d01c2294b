/*
 * Turns per-user autostart on or off through a value under the current user's Run key, storing the
 * quoted full path followed by --background.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace TalvoRa
{
    public static class StartupSettings
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DRAREVIOConector";

        /// <summary>
        /// For example, app.exe resolved to C:\A\app.exe gives "C:\A\app.exe" --background, with
        /// the path in quotes.
        /// </summary>
        public static string Command(string executable) => "\"" + Path.GetFullPath(executable) + "\" --background";
        public static bool Enabled => EnabledFor(Assembly.GetExecutingAssembly().Location);
        public static bool EnabledFor(string executable)
        {
            // True only when the stored value matches this exact command, ignoring case; a missing
            // key or any other value gives false.
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) return key != null && string.Equals(key.GetValue(ValueName) as string, Command(executable), StringComparison.OrdinalIgnoreCase);
        }
        public static void Set(bool enabled)
        {
            SetFor(Assembly.GetExecutingAssembly().Location, enabled);
        }
        public static void SetFor(string executable, bool enabled)
        {
            // Disabling deletes the value only if it points at this executable, so an entry for
            // another copy stays.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled) key.SetValue(ValueName, Command(executable));
                else if (string.Equals(key.GetValue(ValueName) as string, Command(executable), StringComparison.OrdinalIgnoreCase)) key.DeleteValue(ValueName, false);
            }
        }
    }
}
