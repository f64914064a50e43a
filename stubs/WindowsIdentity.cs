// Stand-in for Windows' WindowsIdentity, which Mono on Unix lacks: GetCurrent().Owner, the
// current account's token owner, is the well-known LocalService account's SID here.
namespace System.Security.Principal
{
    public class WindowsIdentity
    {
        public SecurityIdentifier Owner { get; } = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

        public static WindowsIdentity GetCurrent() => new WindowsIdentity();
    }
}
