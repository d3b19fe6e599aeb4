using System.ComponentModel;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Veltaro.Host;

/// <summary>
/// Pipes and state directories that only the current user can reach. Windows grants the user
/// alone through ACLs; other systems use PipeOptions.CurrentUserOnly and mode 700.
/// </summary>
public static class PrivatePipe
{
    private const int PipeBusy = 231;

    /// <summary>
    /// A server instance of <paramref name="name"/>. With <paramref name="firstInstance"/> the
    /// name must not exist yet, so another process cannot have squatted it. A full set of
    /// instances throws Win32Exception 231, which callers retry.
    /// </summary>
    public static NamedPipeServerStream Create(string name, int maxInstances, bool firstInstance)
    {
        var options = PipeOptions.Asynchronous | (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        try
        {
            if (!OperatingSystem.IsWindows())
                return new NamedPipeServerStream(name, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte,
                    options | PipeOptions.CurrentUserOnly);
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
                PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte,
                options, 0, 0, security);
        }
        // Windows reports ERROR_PIPE_BUSY in the HResult; the Unix pipe reports a full set of
        // instances as a plain IOException.
        catch (IOException exception) when (!firstInstance
            && (!OperatingSystem.IsWindows() || (exception.HResult & 0xFFFF) == PipeBusy))
        {
            throw new Win32Exception(PipeBusy, exception.Message);
        }
    }

    /// <summary>
    /// Creates <paramref name="dir"/> if needed and leaves it to the current user alone. A
    /// reparse point, or a directory the user does not own, throws.
    /// </summary>
    public static void ProtectDirectory(string dir)
    {
        var info = new DirectoryInfo(dir);
        if (!info.Exists)
        {
            if (OperatingSystem.IsWindows()) info.Create();
            else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            info.Refresh();
        }
        // A link could point the state somewhere another user controls.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(dir + " is a reparse point");
        if (!OperatingSystem.IsWindows())
        {
            // Only the owner (or root) may change the mode, so this also proves ownership; it
            // throws UnauthorizedAccessException otherwise.
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return;
        }
        var user = WindowsIdentity.GetCurrent().User!;
        if (info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || owner != user)
            throw new InvalidOperationException(dir + " is not owned by the current user");
        // Inherited rules are dropped, so only the user's own rule grants access.
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }
}
