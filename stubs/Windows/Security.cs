// Stand-in, compiled into the provider on non-Windows builds only, for the two framework types that
// throw PlatformNotSupportedException off Windows: WindowsIdentity (the current user as a SID,
// S-1-22-1-<uid> as Unix user ids are written) and RawSecurityDescriptor (keeps the SDDL text,
// UTF-16, as its binary form). Only the members that the provider calls.
using System.Runtime.InteropServices;
using System.Text;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")] private static extern uint getuid();
        public SecurityIdentifier User { get; } = new("S-1-22-1-" + getuid());
        public static WindowsIdentity GetCurrent() => new();
    }

    internal sealed class SecurityIdentifier(string value)
    {
        public string Value { get; } = value;
    }
}

namespace System.Security.AccessControl
{
    internal sealed class RawSecurityDescriptor(string sddl)
    {
        private readonly byte[] binary = Encoding.Unicode.GetBytes(sddl);
        public int BinaryLength => binary.Length;
        public void GetBinaryForm(byte[] target, int offset) => binary.CopyTo(target, offset);
    }
}
