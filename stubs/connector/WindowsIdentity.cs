// Stand-in for System.Security.Principal.WindowsIdentity, which Mono does not implement
// (GetCurrent throws NotImplementedException): the user's SecurityIdentifier is made from the
// Unix uid, stable for the user and distinct between users. Compiled only when not building on
// Windows.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TalvoRa
{
    public sealed class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent() => new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + getuid()) };

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
