using System.Runtime.InteropServices;

namespace Veltaro.Host;

public sealed partial class ProviderAppIcons
{
    /// <summary>The shell's own shortcut object (CLSID_ShellLink), read through IShellLinkW and IPersistFile.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
