/*
 * Produces square PNG icons of 28 or 56 pixels for a fixed set of agent kinds from whatever
 * desktop install Windows has for them. For each kind, InstalledIcon walks Start Menu shortcuts,
 * known executable paths and an app alias. It resolves shortcuts through the Shell link COM
 * interfaces, reads icon resources straight from the file, and falls back to the Shell's own icon.
 * If none of these gives a picture, it searches the registered packaged apps and picks the best
 * logo file from their manifest. Every image is cropped to its visible art and centred by
 * RasterizedPng. Icons and RetinaIcons cache results per size and merge in icons from allowed
 * external adapters.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using Microsoft.Win32;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Host;

// App icons for the provider chips, taken from the provider's own desktop
// install: its shortcut, its executable or its packaged app's logo.
public sealed partial class ProviderAppIcons
{
    /// <summary>
    /// Icon loader taking the kind's raw string and a pixel size and returning PNG bytes or null.
    /// It is injectable so the lookup can be replaced, and defaults to InstalledIcon.
    /// </summary>
    private readonly Func<string, int, byte[]?> load;
    /// <summary>
    /// Source of registered packaged apps, queried again on every package lookup, so no snapshot is
    /// kept between calls.
    /// </summary>
    private readonly Func<IEnumerable<PackagedApp>> packages;
    /// <summary>
    /// PNG bytes of the built-in kinds at 28 pixels, built on first use and dropped when Icons is
    /// called with enabled false.
    /// </summary>
    private Dictionary<AgentKind, byte[]>? cached;
    /// <summary>
    /// The same cache at 56 pixels. Disabling through either Icons or RetinaIcons drops it.
    /// </summary>
    private Dictionary<AgentKind, byte[]>? cachedRetina;

    // Share of the square the artwork's bounds fill once centred.
    public const double MacIconGridArt = 0.8046875;

    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfoW(
        string pszPath,
        uint dwFileAttributes,
        ref SHFILEINFOW psfi,
        int cbFileInfo,
        uint uFlags
    );

    /// <summary>
    /// Fills ICONINFO with new colour and mask bitmaps that the caller must delete.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetIconInfo", SetLastError = true)]
    private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObjectW(IntPtr h, int c, out BITMAP o);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    /// <summary>
    /// Copies a bitmap's pixels into a caller buffer in the format the header describes.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetDIBits", SetLastError = true)]
    private static extern int GetDIBits(
        IntPtr hdc,
        IntPtr hbmp,
        uint start,
        uint lines,
        [Out] byte[] bits,
        ref BITMAPINFOHEADER bmi,
        uint usage
    );

    /// <summary>
    /// Used with data-file flags so a module is mapped only for reading its resources, without
    /// running its entry point.
    /// </summary>
    [DllImport(
        "kernel32.dll",
        EntryPoint = "LoadLibraryExW",
        CharSet = CharSet.Unicode,
        SetLastError = true
    )]
    private static extern IntPtr LoadLibraryExW(string fileName, IntPtr hFile, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr module);

    [DllImport("kernel32.dll", EntryPoint = "FindResourceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindResourceW(IntPtr module, IntPtr name, IntPtr type);

    [DllImport("kernel32.dll", EntryPoint = "LoadResource", SetLastError = true)]
    private static extern IntPtr LoadResource(IntPtr module, IntPtr res);

    [DllImport("kernel32.dll", EntryPoint = "LockResource", SetLastError = true)]
    private static extern IntPtr LockResource(IntPtr res);

    [DllImport("kernel32.dll", EntryPoint = "SizeofResource", SetLastError = true)]
    private static extern uint SizeofResource(IntPtr module, IntPtr res);

    /// <summary>
    /// Calls the callback once per resource name of the given type. Returning true from the
    /// callback keeps the enumeration going.
    /// </summary>
    [DllImport(
        "kernel32.dll",
        EntryPoint = "EnumResourceNamesW",
        CharSet = CharSet.Unicode,
        SetLastError = true
    )]
    private static extern bool EnumResourceNamesW(
        IntPtr module,
        IntPtr type,
        EnumResNameProc lpEnumFunc,
        IntPtr lParam
    );

    /// <summary>
    /// Turns the raw bytes of one RT_ICON resource into an icon handle that must be destroyed. Zero
    /// for the desired size keeps the frame's own size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "CreateIconFromResourceEx", SetLastError = true)]
    private static extern IntPtr CreateIconFromResourceEx(
        IntPtr presbits,
        int dwResSize,
        bool fIcon,
        uint dwVer,
        int cxDesired,
        int cyDesired,
        uint Flags
    );

    /// <summary>
    /// Callback signature for EnumResourceNamesW. The name is either an integer id in the low 16
    /// bits or a pointer to a string.
    /// </summary>
    private delegate bool EnumResNameProc(IntPtr module, IntPtr type, IntPtr name, IntPtr lParam);

    // Resource types (winuser.h).
    private static readonly nint RT_ICON = 3;
    private static readonly nint RT_GROUP_ICON = 14;
    /// <summary>
    /// Read-only mode for IPersistFile.Load when opening a shortcut.
    /// </summary>
    private const uint STGM_READ = 0x00000000;
    /// <summary>
    /// Flag values from the Win32 headers. SHGFI_LARGEICON is zero, so passing SHGFI_ICON alone
    /// already asks for the large icon.
    /// </summary>
    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
    private const uint LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020;
    private const uint BI_RGB = 0x00000000;
    private const uint DIB_RGB_COLORS = 0x00000000;
    private const uint LR_DEFAULTCOLOR = 0x00000000;
    /// <summary>
    /// Format version passed to CreateIconFromResourceEx for icon resource data.
    /// </summary>
    private const uint ICON_RESOURCE_VERSION = 0x00030000;

    /// <summary>
    /// Mirrors the Win32 SHFILEINFOW layout field for field. The fixed string sizes set the struct
    /// size that SHGetFileInfoW receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFOW
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// Win32 ICONINFO. Only the two bitmap handles are used here, and both are deleted after use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    /// <summary>
    /// Win32 BITMAP as filled by GetObjectW. Only width and height are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    /// <summary>
    /// Header passed to GetDIBits to request a 32-bit, uncompressed, top-down copy of the pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// COM interface methods are bound by slot order, so every method stays declared in this order,
    /// even the ones never called, to keep GetPath and GetIconLocation at their correct slots.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,
            int cch,
            IntPtr findData,
            uint flags
        );

        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);

        void GetDescription(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,
            int cch
        );

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);

        void GetWorkingDirectory(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir,
            int cch
        );

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);

        void GetArguments(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args,
            int cch
        );

        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out ushort hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);

        void GetIconLocation(
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath,
            int cch,
            out int iconIndex
        );

        void SetIconLocation(
            [MarshalAs(UnmanagedType.LPWStr)] string iconPath,
            int iconIndex
        );

        void SetRelativePath(
            [MarshalAs(UnmanagedType.LPWStr)] string relativePath,
            uint reserved
        );

        void Resolve(IntPtr hwnd, uint flags);

        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// Declared in slot order like IShellLinkW. Only Load is called, to read a shortcut file into
    /// the link object.
    /// </summary>
    [ComImport]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);

        [PreserveSig]
        int IsDirty();

        void Load(
            [MarshalAs(UnmanagedType.LPWStr)] string fileName,
            uint mode
        );

        void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, bool fRemember);

        void SaveCompleted(
            [MarshalAs(UnmanagedType.LPWStr)] string fileName
        );

        void GetCurFile(
            [MarshalAs(UnmanagedType.LPWStr)] out string fileName
        );
    }

    /// <summary>
    /// A registered package: its full name, read as segments split by underscores, and its install
    /// folder.
    /// </summary>
    public sealed record PackagedApp(string FullName, string RootFolder);
    /// <summary>
    /// Identity name plus the two square logo paths from an AppxManifest, each of which may be
    /// absent.
    /// </summary>
    private sealed record PackageManifest(string Name, string? Logo44, string? Logo150);

    /// <summary>
    /// The keys decide which kinds get built-in icons. Package is the shortcut and app-alias base
    /// name, and Paths are tried after environment expansion, in order.
    /// </summary>
    public static readonly Dictionary<AgentKind, (string Package, string[] Paths)> Apps = new()
    {
        [AgentKind.ClaudeCode] = (
            "Claude",
            new[]
            {
                @"%LOCALAPPDATA%\AnthropicClaude\claude.exe",
                @"%LOCALAPPDATA%\Programs\Claude\Claude.exe",
                @"%ProgramFiles%\Claude\Claude.exe",
            }
        ),
        [AgentKind.Codex] = (
            "Codex",
            new[]
            {
                @"%LOCALAPPDATA%\Programs\Codex\Codex.exe",
                @"%ProgramFiles%\Codex\Codex.exe",
                @"%LOCALAPPDATA%\OpenAI\Codex.exe",
            }
        ),
        [AgentKind.ZCode] = (
            "ZCode",
            new[]
            {
                @"%LOCALAPPDATA%\Programs\ZCode\ZCode.exe",
                @"%ProgramFiles%\ZCode\ZCode.exe",
            }
        ),
        [AgentKind.Antigravity] = (
            "Antigravity",
            new[]
            {
                @"%LOCALAPPDATA%\Programs\Antigravity\Antigravity.exe",
                @"%ProgramFiles%\Antigravity\Antigravity.exe",
            }
        ),
        [AgentKind.KimiCode] = (
            "Kimi Code",
            new[]
            {
                @"%LOCALAPPDATA%\Programs\Kimi Code\Kimi Code.exe",
                @"%ProgramFiles%\Kimi Code\Kimi Code.exe",
            }
        ),
    };

    /// <summary>
    /// Packaged app identities tried for a kind, in array order, only after every file candidate
    /// has failed. The publisher part must match the last underscore segment of the package full
    /// name.
    /// </summary>
    public static readonly Dictionary<
        AgentKind,
        (string Family, string PublisherId)[]
    > Packages = new()
    {
        [AgentKind.Codex] = new[]
        {
            ("OpenAI.Codex", "2p2nqsd0c76g0"),
            ("OpenAI.ChatGPT-Desktop", "2p2n3sd0c76g0"),
        },
    };

    /// <summary>
    /// With no arguments, lookups use the real registry and file system. The default loader reads
    /// this.packages when it runs, so an injected package source also feeds it.
    /// </summary>
    public ProviderAppIcons(
        Func<string, int, byte[]?>? load = null,
        Func<IEnumerable<PackagedApp>>? packages = null
    )
    {
        this.packages = packages ?? (() => RegisteredPackages());
        this.load = load ?? ((agent, size) => InstalledIcon(agent, size, this.packages));
    }

    /// <summary>
    /// Gives the 28-pixel icons. The returned dictionary is a fresh copy, so callers and external
    /// additions never change the cache.
    /// </summary>
    public Dictionary<AgentKind, byte[]> Icons(
        bool enabled,
        IEnumerable<ExternalAdapterInfo>? external = null
    )
    {
        // Switching off empties both size caches, so the next enabled call reloads from disk.
        if (!enabled)
        {
            cached = null;
            cachedRetina = null;
            return new Dictionary<AgentKind, byte[]>();
        }

        cached ??= Load(28);
        var icons = new Dictionary<AgentKind, byte[]>(cached);
        // External adapters are added only if registered and allowed. TryAdd means a built-in icon
        // with the same id wins.
        if (external != null)
        {
            foreach (var adapter in external)
            {
                if (!adapter.IsRegistered || adapter.Access != ExternalAdapterAccess.Allowed)
                    continue;
                var png = adapter.Icon?.Png28;
                if (png != null)
                    icons.TryAdd(adapter.Id, png);
            }
        }
        return icons;
    }

    /// <summary>
    /// Same as Icons at 56 pixels. Switching off here drops only the 56-pixel cache and leaves the
    /// 28-pixel one.
    /// </summary>
    public Dictionary<AgentKind, byte[]> RetinaIcons(
        bool enabled,
        IEnumerable<ExternalAdapterInfo>? external = null
    )
    {
        if (!enabled)
        {
            cachedRetina = null;
            return new Dictionary<AgentKind, byte[]>();
        }

        cachedRetina ??= Load(56);
        var icons = new Dictionary<AgentKind, byte[]>(cachedRetina);
        if (external != null)
        {
            foreach (var adapter in external)
            {
                if (!adapter.IsRegistered || adapter.Access != ExternalAdapterAccess.Allowed)
                    continue;
                var png = adapter.Icon?.Png56;
                if (png != null)
                    icons.TryAdd(adapter.Id, png);
            }
        }
        return icons;
    }

    /// <summary>
    /// Asks the loader for each key of Apps. Kinds whose loader returns null are left out instead
    /// of being mapped to null.
    /// </summary>
    private Dictionary<AgentKind, byte[]> Load(int pixelSize)
    {
        var icons = new Dictionary<AgentKind, byte[]>();
        foreach (var kind in Apps.Keys)
        {
            var png = load(kind.RawValue, pixelSize);
            if (png != null)
                icons[kind] = png;
        }
        return icons;
    }

    /// <summary>
    /// Public entry that reads packages straight from the registry rather than through an
    /// instance's injected source.
    /// </summary>
    public static byte[]? InstalledIcon(string agent, int pixelSize) =>
        InstalledIcon(agent, pixelSize, RegisteredPackages);

    private static byte[]? InstalledIcon(
        string agent,
        int pixelSize,
        Func<IEnumerable<PackagedApp>> packages
    )
    {
        // Only the two chip sizes are produced. Any other size, or a kind without an Apps entry,
        // gives null.
        if (pixelSize is not (28 or 56))
            return null;
        if (!Apps.TryGetValue((AgentKind)agent, out var app))
            return null;

        // Candidates is lazy, so the search stops at the first file that yields a PNG and later
        // paths are never probed.
        foreach (var candidate in Candidates(app.Package, app.Paths))
        {
            var png = IconPng(candidate, pixelSize);
            if (png != null)
                return png;
        }

        // Packaged apps are the last resort, used only for kinds listed in Packages.
        if (!Packages.TryGetValue((AgentKind)agent, out var identities))
            return null;
        foreach (var identity in identities)
        {
            var png = PackageIconPng(identity, pixelSize, packages);
            if (png != null)
                return png;
        }
        return null;
    }

    /// <summary>
    /// Scans registered packages newest version first. A package is used only if its full-name
    /// family, its publisher segment, its existing folder and its manifest Identity name all match,
    /// and the first one that gives a logo PNG wins.
    /// </summary>
    private static byte[]? PackageIconPng(
        (string Family, string PublisherId) identity,
        int pixelSize,
        Func<IEnumerable<PackagedApp>> registered
    )
    {
        foreach (var app in registered().OrderByDescending(a => VersionOf(a.FullName)))
        {
            if (
                !PackageNameOf(app.FullName).Equals(identity.Family, StringComparison.OrdinalIgnoreCase)
                || !PublisherIdOf(app.FullName).Equals(identity.PublisherId, StringComparison.OrdinalIgnoreCase)
                || !Directory.Exists(app.RootFolder)
            )
                continue;

            var manifest = PackageManifestOf(app.RootFolder);
            if (manifest == null || !manifest.Name.Equals(identity.Family, StringComparison.OrdinalIgnoreCase))
                continue;

            var png = PackageLogoPng(app.RootFolder, manifest, pixelSize);
            if (png != null)
                return png;
        }
        return null;
    }

    /// <summary>
    /// Reads the per-user package repository in the registry. Each subkey name is a package full
    /// name with a PackageRootFolder value.
    /// </summary>
    private static List<PackagedApp> RegisteredPackages()
    {
        var apps = new List<PackagedApp>();
        try
        {
            using var repository = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages",
                false
            );
            if (repository == null)
                return apps;

            foreach (var fullName in repository.GetSubKeyNames())
            {
                // A package key that cannot be read is skipped alone. A failure opening the
                // repository returns whatever was collected so far.
                try
                {
                    using var package = repository.OpenSubKey(fullName, false);
                    if (package?.GetValue("PackageRootFolder") is string root && root.Length > 0)
                        apps.Add(new PackagedApp(fullName, root));
                }
                catch { }
            }
        }
        catch { }
        return apps;
    }

    /// <summary>
    /// Reads AppxManifest.xml from the package root. Matching on local-name() ignores XML
    /// namespaces, and the first Identity and VisualElements elements are used.
    /// </summary>
    private static PackageManifest? PackageManifestOf(string root)
    {
        try
        {
            var document = new XmlDocument();
            document.Load(Path.Combine(root, "AppxManifest.xml"));
            var identity = document.SelectSingleNode("//*[local-name()='Identity']");
            var visual = document.SelectSingleNode("//*[local-name()='VisualElements']");
            var name = identity?.Attributes?["Name"]?.Value;
            // Without an Identity name the manifest can't be checked against the family, so it
            // counts as unusable. Parse or IO errors also give null.
            if (string.IsNullOrEmpty(name))
                return null;
            return new PackageManifest(
                name,
                visual?.Attributes?["Square44x44Logo"]?.Value,
                visual?.Attributes?["Square150x150Logo"]?.Value
            );
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects every file variant of both square logos and ranks them. Lowest plate rank comes
    /// first. Then files at least pixelSize come before smaller ones. Among big enough files the
    /// smallest wins, and among smaller files the largest. Example at 56: unplated 48, unplated 88
    /// and the exact 44 file rank 88 first.
    /// </summary>
    private static byte[]? PackageLogoPng(string root, PackageManifest manifest, int pixelSize)
    {
        var candidates = new List<(string Path, int Size, int Plate)>();
        if (manifest.Logo44 is { } logo44)
            candidates.AddRange(LogoCandidates(root, logo44, 44));
        if (manifest.Logo150 is { } logo150)
            candidates.AddRange(LogoCandidates(root, logo150, 150));

        var best = candidates
            .OrderBy(c => c.Plate)
            .ThenBy(c => c.Size < pixelSize ? 1 : 0)
            .ThenBy(c => c.Size < pixelSize ? -c.Size : c.Size)
            .Select(c => c.Path)
            .FirstOrDefault();
        if (best == null)
            return null;

        // The chosen file is decoded and recentred like a desktop icon. A file SkiaSharp can't
        // decode gives null.
        using var bitmap = SKBitmap.Decode(best);
        return bitmap == null ? null : RasterizedPng(bitmap, pixelSize);
    }

    /// <summary>
    /// Returns logo files with their pixel size and plate rank: 0 unplated, 1 light unplated, 2
    /// plated. The manifest path may name a file that exists only with qualifiers, such as
    /// stem.scale-200.png.
    /// </summary>
    private static List<(string Path, int Size, int Plate)> LogoCandidates(
        string root,
        string logo,
        int logicalSize
    )
    {
        var candidates = new List<(string Path, int Size, int Plate)>();
        try
        {
            var full = Path.Combine(root, logo.Replace('/', '\\'));
            var directory = Path.GetDirectoryName(full);
            var stem = Path.GetFileNameWithoutExtension(full);
            if (directory == null || stem.Length == 0)
                return candidates;

            // The exact manifest file, or the same path with .png added when it has no extension,
            // counts at the logical size as plated.
            var exact = File.Exists(full)
                ? full
                : Path.GetExtension(full).Length == 0 && File.Exists(full + ".png")
                    ? full + ".png"
                    : "";
            if (exact.Length > 0)
                candidates.Add((exact, logicalSize, 2));

            // The filename must be the stem, then '.' or '_', then a non-empty qualifier list
            // before the extension. A bare stem.png is skipped here because the exact check above
            // covers it.
            foreach (var file in Directory.EnumerateFiles(directory, stem + "*.png"))
            {
                var fileName = Path.GetFileName(file);
                if (fileName.Length <= stem.Length + 1)
                    continue;
                var separator = fileName[stem.Length];
                if (separator != '.' && separator != '_')
                    continue;
                var end = fileName.Length - Path.GetExtension(fileName).Length;
                if (end <= stem.Length + 1)
                    continue;

                // Qualifiers are split on '_'. For example, with stem Logo and logical size 44,
                // Logo.targetsize-48_altform-unplated.png gives size 48 and plate 0, and
                // Logo.scale-200.png gives size 88 and plate 2.
                var qualifiers = fileName[(stem.Length + 1)..end];
                var size = 0;
                var plate = 2;
                foreach (var qualifier in qualifiers.Split('_'))
                {
                    if (
                        qualifier.StartsWith("targetsize-", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(qualifier["targetsize-".Length..], out var target)
                    )
                    {
                        size = target;
                        continue;
                    }
                    if (
                        qualifier.StartsWith("scale-", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(qualifier["scale-".Length..], out var scale)
                    )
                    {
                        size = logicalSize * scale / 100;
                        continue;
                    }
                    if (qualifier.Equals("altform-unplated", StringComparison.OrdinalIgnoreCase))
                        plate = 0;
                    else if (qualifier.Equals("altform-lightunplated", StringComparison.OrdinalIgnoreCase))
                        plate = 1;
                }
                // A file with no size qualifier is taken at the logical size of its logo.
                candidates.Add((file, size > 0 ? size : logicalSize, plate));
            }
        }
        catch { }
        return candidates;
    }

    private static string PackageNameOf(string fullName)
    {
        var index = fullName.IndexOf('_');
        return index <= 0 ? fullName : fullName[..index];
    }

    /// <summary>
    /// Publisher id is the text after the last underscore, xyz in the example above. It is empty
    /// when the name has no such segment.
    /// </summary>
    private static string PublisherIdOf(string fullName)
    {
        var index = fullName.LastIndexOf('_');
        if (index <= 0 || index + 1 >= fullName.Length)
            return "";
        return fullName[(index + 1)..];
    }

    private static Version VersionOf(string fullName)
    {
        var parts = fullName.Split('_');
        if (parts.Length <= 1 || !Version.TryParse(parts[1], out var version))
            return new Version(0, 0);
        return version;
    }

    /// <summary>
    /// Yields paths in priority order. For the user Start Menu and then the common one, it first
    /// gives the top-level Programs shortcut, then same-named shortcuts in subfolders. After that
    /// come the existing expanded fixed paths, then the WindowsApps alias.
    /// </summary>
    private static IEnumerable<string> Candidates(string name, string[] paths)
    {
        string[] startMenus =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        };
        foreach (var startMenu in startMenus)
        {
            if (startMenu.Length == 0)
                continue;
            var root = Path.Combine(startMenu, "Programs");
            // Given without checking that it exists. IconPng rejects missing files.
            yield return Path.Combine(root, name + ".lnk");

            List<string> nested;
            try
            {
                // The top-level match is excluded here because it was already yielded above. A
                // missing or unreadable folder yields no nested shortcuts.
                nested = Directory
                    .EnumerateFiles(root, name + ".lnk", SearchOption.AllDirectories)
                    .Where(lnk => !string.Equals(Path.GetDirectoryName(lnk), root, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                nested = new List<string>();
            }
            foreach (var lnk in nested)
                yield return lnk;
        }

        foreach (var path in paths)
        {
            var expanded = Environment.ExpandEnvironmentVariables(path);
            if (File.Exists(expanded))
                yield return expanded;
        }

        var alias = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WindowsApps",
            name + ".exe"
        );
        if (File.Exists(alias))
            yield return alias;
    }

    /// <summary>
    /// Turns a shortcut or executable path into a PNG. Shortcuts are followed first, and a missing
    /// file or an unresolvable shortcut gives null.
    /// </summary>
    internal static byte[]? IconPng(string path, int pixelSize)
    {
        if (!File.Exists(path))
            return null;

        var file = path;
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            var (target, icon) = ShortcutResolution(path);
            // A shortcut's explicit icon file is preferred over its target. The icon index is
            // ignored, and each candidate must exist.
            var resolved =
                !string.IsNullOrEmpty(icon) && File.Exists(icon) ? icon
                : !string.IsNullOrEmpty(target) && File.Exists(target) ? target
                : null;
            if (resolved == null)
                return null;
            file = resolved;
        }
        // Icon resources read directly from the file come first. The Shell icon is used only when
        // the file has no usable group.
        return OwnIconPng(file, pixelSize) ?? ShellIconPng(file, pixelSize);
    }

    /// <summary>
    /// Groups are tried from the highest integer id down. Each chosen frame becomes an icon handle,
    /// and the handle is destroyed whether or not it produced a PNG.
    /// </summary>
    private static byte[]? OwnIconPng(string path, int pixelSize)
    {
        var module = LoadLibraryExW(
            path,
            IntPtr.Zero,
            LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE
        );
        if (module == IntPtr.Zero)
            return null;
        try
        {
            foreach (var groupId in IconGroupIds(module).OrderByDescending(id => id))
            {
                var icon = IconFromGroup(module, groupId);
                if (icon == IntPtr.Zero)
                    continue;
                var png = HIconToPng(icon, pixelSize);
                DestroyIcon(icon);
                if (png != null)
                    return png;
            }
            return null;
        }
        finally
        {
            // Released in finally so the mapped module is freed on every return path, including an
            // exception during conversion.
            FreeLibrary(module);
        }
    }

    /// <summary>
    /// Collects only integer ids of RT_GROUP_ICON resources, for FindResourceW to look up again.
    /// </summary>
    private static List<int> IconGroupIds(IntPtr module)
    {
        var ids = new List<int>();
        EnumResourceNamesW(
            module,
            RT_GROUP_ICON,
            (_, _, name, _) =>
            {
                // Only integer resource ids; named groups are skipped.
                if ((long)name >> 16 == 0)
                    ids.Add((int)name);
                return true;
            },
            IntPtr.Zero
        );
        return ids;
    }

    // Picks the widest frame of the icon group (largest data on ties).
    private static IntPtr IconFromGroup(IntPtr module, int groupId)
    {
        // The group resource starts with a 6-byte header whose count sits at offset 4, followed by
        // 14-byte entries. Each entry holds the width byte at 0, the data size at 8 and the
        // RT_ICON id at 12.
        var groupResource = FindResourceW(module, groupId, RT_GROUP_ICON);
        if (groupResource == IntPtr.Zero)
            return IntPtr.Zero;
        var groupHandle = LoadResource(module, groupResource);
        if (groupHandle == IntPtr.Zero)
            return IntPtr.Zero;

        var group = LockResource(groupHandle);
        int count = Marshal.ReadInt16(group, 4);
        if (count <= 0)
            return IntPtr.Zero;

        var bestId = -1;
        var bestWidth = -1;
        var bestBytes = -1;
        for (var index = 0; index < count; index++)
        {
            var entry = group + 6 + index * 14;
            int width = Marshal.ReadByte(entry);
            // A width byte of 0 means 256 pixels, so a 256 frame beats a 48 one. For example,
            // widths 32, 0 and 48 pick the second entry.
            if (width == 0)
                width = 256;
            var bytes = Marshal.ReadInt32(entry, 8);
            int id = Marshal.ReadInt16(entry, 12);
            if (width > bestWidth || (width == bestWidth && bytes > bestBytes))
            {
                bestWidth = width;
                bestBytes = bytes;
                bestId = id;
            }
        }
        if (bestId < 0)
            return IntPtr.Zero;

        // The winning entry's id names a separate RT_ICON resource holding the actual image data.
        var iconResource = FindResourceW(module, bestId, RT_ICON);
        if (iconResource == IntPtr.Zero)
            return IntPtr.Zero;
        var iconHandle = LoadResource(module, iconResource);
        if (iconHandle == IntPtr.Zero)
            return IntPtr.Zero;

        var bits = LockResource(iconHandle);
        var size = (int)SizeofResource(module, iconResource);
        return CreateIconFromResourceEx(bits, size, true, ICON_RESOURCE_VERSION, 0, 0, LR_DEFAULTCOLOR);
    }

    /// <summary>
    /// Fallback through the Shell, which can return an icon even when the file has no own icon
    /// group, such as an associated or default icon.
    /// </summary>
    private static byte[]? ShellIconPng(string? path, int pixelSize)
    {
        if (path == null || !File.Exists(path))
            return null;

        var info = default(SHFILEINFOW);
        if (
            SHGetFileInfoW(path, 0, ref info, Marshal.SizeOf<SHFILEINFOW>(), SHGFI_ICON) == IntPtr.Zero
            || info.hIcon == IntPtr.Zero
        )
            return null;

        var png = HIconToPng(info.hIcon, pixelSize);
        DestroyIcon(info.hIcon);
        return png;
    }

    /// <summary>
    /// Only colour icons are converted. A monochrome icon has no colour bitmap and gives null. Both
    /// bitmaps from GetIconInfo are deleted on every path.
    /// </summary>
    private static byte[]? HIconToPng(IntPtr hIcon, int pixelSize)
    {
        if (!GetIconInfo(hIcon, out var info))
            return null;
        try
        {
            if (info.hbmColor == IntPtr.Zero)
                return null;
            using var bitmap = BitmapOf(info.hbmColor);
            return bitmap == null || bitmap.Width == 0 ? null : RasterizedPng(bitmap, pixelSize);
        }
        finally
        {
            DeleteObject(info.hbmColor);
            DeleteObject(info.hbmMask);
        }
    }

    // Centres the visible artwork in a transparent square, scaled to MacIconGridArt.
    internal static byte[]? RasterizedPng(SKBitmap source, int pixelSize)
    {
        if (source.Width <= 0 || source.Height <= 0)
            return null;

        // When no pixel is visible the whole source is used, so a fully transparent image still
        // gives a square PNG.
        var art = ArtBounds(source) ?? new SKRectI(0, 0, source.Width, source.Height);
        var scale = pixelSize * MacIconGridArt / Math.Max(art.Width, art.Height);
        var width = (float)(art.Width * scale);
        var height = (float)(art.Height * scale);
        var destination = SKRect.Create(
            (pixelSize - width) / 2f,
            (pixelSize - height) / 2f,
            width,
            height
        );

        using var bitmap = new SKBitmap(
            new SKImageInfo(pixelSize, pixelSize, SKColorType.Rgba8888, SKAlphaType.Premul)
        );
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(
                source,
                new SKRect(art.Left, art.Top, art.Right, art.Bottom),
                destination,
                paint
            );
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Tight box around pixels whose alpha is above 16, with right and bottom exclusive. Returns
    /// null when every pixel is at or below that alpha.
    /// </summary>
    private static SKRectI? ArtBounds(SKBitmap source)
    {
        var left = source.Width;
        var top = source.Height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                if (source.GetPixel(x, y).Alpha <= 16)
                    continue;
                if (x < left)
                    left = x;
                if (x > right)
                    right = x;
                if (y < top)
                    top = y;
                if (y > bottom)
                    bottom = y;
            }
        }
        return right >= 0 ? new SKRectI(left, top, right + 1, bottom + 1) : null;
    }

    /// <summary>
    /// Copies an HBITMAP into an unpremultiplied RGBA SkiaSharp bitmap, or gives null if the handle
    /// can't be read.
    /// </summary>
    private static SKBitmap? BitmapOf(IntPtr bitmap)
    {
        if (
            GetObjectW(bitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0
            || info.bmWidth <= 0
            || info.bmHeight <= 0
        )
            return null;

        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = info.bmWidth,
            biHeight = -info.bmHeight,
            biPlanes = 1,
            biBitCount = 32,
            biCompression = BI_RGB,
        };
        // At 32 bits per pixel each row is width times 4 bytes with no padding, so the buffer is
        // exactly width × height × 4.
        var bgra = new byte[info.bmWidth * info.bmHeight * 4];
        var dc = GetDC(IntPtr.Zero);
        try
        {
            if (GetDIBits(dc, bitmap, 0, (uint)info.bmHeight, bgra, ref header, DIB_RGB_COLORS) == 0)
                return null;
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }

        // GDI returns bytes in blue, green, red, alpha order. Swapping bytes 0 and 2 gives the
        // RGBA order of the SkiaSharp bitmap.
        var rgba = new byte[bgra.Length];
        for (var i = 0; i < bgra.Length; i += 4)
        {
            rgba[i] = bgra[i + 2];
            rgba[i + 1] = bgra[i + 1];
            rgba[i + 2] = bgra[i];
            rgba[i + 3] = bgra[i + 3];
            // Icons without an alpha channel: treat any coloured pixel as opaque.
            if (rgba[i + 3] == 0 && (rgba[i] != 0 || rgba[i + 1] != 0 || rgba[i + 2] != 0))
                rgba[i + 3] = 255;
        }

        // Copying straight into GetPixels relies on the new bitmap's rows being exactly width × 4
        // bytes, matching the RGBA buffer.
        var result = new SKBitmap(
            new SKImageInfo(info.bmWidth, info.bmHeight, SKColorType.Rgba8888, SKAlphaType.Unpremul)
        );
        Marshal.Copy(rgba, 0, result.GetPixels(), rgba.Length);
        return result;
    }

    /// <summary>
    /// Loads the shortcut through its link object and reads its target path and icon location, each
    /// expanded. Any COM failure yields two nulls.
    /// </summary>
    private static (string? Target, string? Icon) ShortcutResolution(string lnk)
    {
        try
        {
            var link = (IShellLinkW)new ShellLink();
            ((IPersistFile)link).Load(lnk, STGM_READ);
            var target = new StringBuilder(1024);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var icon = new StringBuilder(1024);
            link.GetIconLocation(icon, icon.Capacity, out _);
            return (Expanded(target), Expanded(icon));
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Turns an empty buffer into null so callers can treat an unset target or icon as absent.
    /// Otherwise it expands environment variables such as %LOCALAPPDATA%.
    /// </summary>
    private static string? Expanded(StringBuilder path) =>
        path.Length != 0 ? Environment.ExpandEnvironmentVariables(path.ToString()) : null;
}
