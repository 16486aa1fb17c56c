using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace POV;

/// Named-pipe server only this user can talk to. A plain PipeStream is readable
/// by every account on the box — far too open for audio or live capture data.
public static class PrivatePipe
{
    public static NamedPipeServerStream Create(string name, PipeDirection direction, int inBuffer, int outBuffer)
    {
        var security = new PipeSecurity();
        using var me = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(me.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Protection drops every inherited rule, so this user's full-control entry is the only
        // access the pipe grants.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // One instance only: a second server under the same name cannot be created.
        return NamedPipeServerStreamAcl.Create(name, direction, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBuffer, outBuffer, security);
    }
}
