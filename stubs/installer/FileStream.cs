// Stand-in for System.IO.FileStream where Mono lacks Windows' file sharing: Mono checks share modes
// only inside one process, so FileShare.None never refuses the .exe of a running connector. Here a
// file that a running process maps (listed in its /proc/PID/maps, as Mono maps a running program's
// .exe) is refused with an IOException when FileShare.None is asked; otherwise it is the real one.
// Compiled into the installer only when not building on Windows.
using System.IO;

namespace DralaTra
{
    internal sealed class FileStream : System.IO.FileStream
    {
        public FileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(share == FileShare.None ? NotMapped(path) : path, mode, access, share) { }

        private static string NotMapped(string path)
        {
            var full = " " + Path.GetFullPath(path);
            foreach (var process in Directory.GetDirectories("/proc"))
            {
                string[] lines;
                try { lines = File.ReadAllLines(Path.Combine(process, "maps")); }
                catch (System.Exception) { continue; }
                foreach (var line in lines)
                    if (line.EndsWith(full))
                        throw new IOException("O arquivo está em uso por outro processo: " + path);
            }
            return path;
        }
    }
}
