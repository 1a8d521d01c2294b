// Stand-in for System.Threading.Mutex, whose named form Mono keeps per process: a lock file named
// from the mutex name in the temp folder, held with flock, so the mutex is exclusive across
// processes; the lock goes with Dispose or with the process. Compiled only when not building on
// Windows.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalvoRa
{
    public sealed class Mutex : IDisposable
    {
        private const int LockExclusive = 2, LockNonBlocking = 4, LockRelease = 8;
        private int descriptor;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            string file = Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock");
            descriptor = open(file, 0x42 /* O_RDWR | O_CREAT */, 0x180 /* 0600 */);
            if (descriptor < 0) throw new IOException("Não foi possível abrir " + file);
            createdNew = flock(descriptor, LockExclusive | LockNonBlocking) == 0;
        }

        public void ReleaseMutex() => flock(descriptor, LockRelease);

        public void Dispose()
        {
            if (descriptor >= 0) close(descriptor);
            descriptor = -1;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int flock(int fd, int operation);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
