/*
 * Records how each run of the process ends and reports the previous run's ending on the next
 * launch. Begin writes a run file into a state directory, deletes the old reason file, and stores
 * that directory in static state guarded by Sync. RecordCrash, MarkSystemEnding and MarkClean then
 * read, update and rewrite the reason file there, and they do nothing while no directory is set.
 * Previous must run before Begin for the same directory, because Begin replaces the files it
 * reads. Scrub reduces crash stacks to capped frame and module lists, and CheckOwnSignature checks
 * the running executable's signature.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Veltaro.Host;

public static class ExitRecorder
{
    public const string Marker = "VeltaroCrashCaptureV1";
    public const string RunName = "exit-run.json";
    public const string ReasonName = "exit-reason.json";
    public const int MaxFrames = 32;
    public const int MaxImages = 4;
    public const string OwnSigningThumbprint = "4E020052A3D6818C0C70FF74678C85B016051189";
    private static readonly object Sync = new();
    private static string? directory;
    private static bool installed;
    /// <summary>
    /// Unchecked casts let these HRESULT values, which exceed int.MaxValue, fit the int that
    /// WinVerifyTrust returns.
    /// </summary>
    private const int CertUntrustedRoot = unchecked((int)0x800B0109);
    private const int CertChaining = unchecked((int)0x800B010A);

    public static void Begin(string stateDirectory, TelemetryEnvironment environment, string edition)
    {
        try
        {
            var run = new JsonObject
            {
                ["marker"] = Marker,
                ["ver"] = environment.AppVersion,
                ["ed"] = edition,
                ["os"] = environment.OsVersion,
                ["dbg"] = Debugger.IsAttached ? 1 : 0
            };
            if (environment.HasReleaseBuildNumber)
                run["build"] = environment.Build;
            Directory.CreateDirectory(stateDirectory);
            // The old reason must go before the new run file is written. Otherwise the next
            // Previous could pair this run with the last run's ending.
            try { File.Delete(Path.Combine(stateDirectory, ReasonName)); }
            catch (Exception)
            {
                // If the stale reason cannot be removed, the previous run is ambiguous. Remove its
                // marker too rather than reading old history later. Cleanup is intentionally best-effort.
                try { File.Delete(Path.Combine(stateDirectory, RunName)); } catch (Exception) { }
                // Clearing directory makes later marks write nothing, and returning here also
                // skips installing the crash handler.
                lock (Sync) directory = null;
                return;
            }
            WriteAtomic(Path.Combine(stateDirectory, RunName), run.ToJsonString());
            lock (Sync)
            {
                directory = stateDirectory;
                // installed keeps repeated Begin calls from subscribing the handler more than
                // once. The handler reads directory when it fires, so it follows the latest
                // successful Begin.
                if (!installed)
                {
                    installed = true;
                    AppDomain.CurrentDomain.UnhandledException += (_, e) => RecordCrash(e.ExceptionObject as Exception);
                }
            }
        }
        catch (Exception) { }
    }

    public static void RecordCrash(Exception? exception)
    {
        try
        {
            // Merging into the existing reason keeps a system flag that was set earlier in this
            // run.
            var reason = ReadReason() ?? new JsonObject();
            reason["reason"] = "crash";
            if (exception is not null)
            {
                var kind = TypeName(exception.GetType());
                if (kind is not null && KindRe.IsMatch(kind))
                    reason["kind"] = kind;
                var (images, frames) = Scrub(exception);
                // images and frames are written together, and only when at least one frame was
                // collected.
                if (frames.Count > 0)
                {
                    reason["images"] = images;
                    reason["frames"] = frames;
                }
            }
            if (Debugger.IsAttached) reason["dbg"] = 1;
            WriteReason(reason);
        }
        catch (Exception) { }
    }

    public static void MarkSystemEnding()
    {
        try
        {
            var reason = ReadReason() ?? new JsonObject();
            // Only the system flag changes; an existing crash or clean reason stays as it is.
            reason["system"] = 1;
            WriteReason(reason);
        }
        catch (Exception) { }
    }

    public static void MarkClean()
    {
        try
        {
            var reason = ReadReason() ?? new JsonObject();
            // A recorded crash is never downgraded: if RecordCrash ran first, the reason stays
            // crash.
            if ((string?)reason["reason"] != "crash") reason["reason"] = "clean";
            WriteReason(reason);
        }
        catch (Exception) { }
    }

    public static void Discard(string stateDirectory)
    {
        // Marks stop only when this directory is the active one, so discarding another directory
        // leaves the current recording alone.
        lock (Sync) if (directory == stateDirectory) directory = null;
        try { File.Delete(Path.Combine(stateDirectory, RunName)); }
        catch (Exception) { }
        try { File.Delete(Path.Combine(stateDirectory, ReasonName)); }
        catch (Exception) { }
    }

    public static JsonObject? Previous(string stateDirectory, string day, TelemetryEnvironment? fallback = null)
    {
        // Any exception becomes an unknown report, or null when no fallback is given. Callers
        // therefore see null both for a clean exit and for this case.
        try { return Read(stateDirectory, day, fallback); }
        catch (Exception) { return Unknown(day, fallback); }
    }

    private static JsonObject? Unknown(string day, TelemetryEnvironment? fallback)
    {
        if (fallback is null) return null;
        var appObject = new JsonObject { ["ver"] = fallback.AppVersion };
        if (fallback.HasReleaseBuildNumber) appObject["build"] = fallback.Build;
        return new JsonObject { ["id"] = NewId(), ["day"] = day, ["reason"] = "unknown", ["app"] = appObject, ["os"] = fallback.OsVersion };
    }

    public static string? Text(JsonObject? o, string key)
        => o is not null && o.TryGetPropertyValue(key, out var v) && v is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    public static int? Number(JsonObject? o, string key)
        => o is not null && o.TryGetPropertyValue(key, out var v) && v is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;

    private static readonly Regex NameRe = new(@"^[A-Za-z0-9_.+-]{1,64}$");
    private static readonly Regex KindRe = new(@"^[A-Za-z_][A-Za-z0-9_.`+]{0,127}$");
    private static readonly Regex MethodRe = new(@"^[A-Za-z0-9_.`<>+$|,\[\]-]{1,160}$");
    private static JsonObject? Read(string stateDirectory, string day, TelemetryEnvironment? fallback)
    {
        var run = ReadObject(Path.Combine(stateDirectory, RunName));
        var reason = ReadObject(Path.Combine(stateDirectory, ReasonName));
        // A run file that is missing or unparsable, or that lacks a string ver, leaves no usable
        // record of the last start.
        if (run?.TryGetPropertyValue("ver", out var runVersion) != true || runVersion is not JsonValue verValue
            || !verValue.TryGetValue<string>(out _))
            return Unknown(day, fallback);
        // A missing reason file reads as unknown, as when the process ended before any mark was
        // written.
        var reasonName = Text(reason, "reason") ?? "unknown";
        if (reasonName == "clean") return null;
        var systemEnding = Number(reason, "system") == 1;
        var result = new JsonObject
        {
            ["id"] = NewId(), ["day"] = day,
            ["reason"] = "unknown"
        };
        var appObject = new JsonObject { ["ver"] = Text(run, "ver")! };
        var build = Text(run, "build"); if (build is not null) appObject["build"] = build;
        var edition = Text(run, "ed"); if (edition is not null) appObject["ed"] = edition;
        result["app"] = appObject;
        var os = Text(run, "os"); if (os is not null) result["os"] = os;
        // Crash wins over the system flag. System is reported only without a crash; for example,
        // an absent reason plus system 1 gives system.
        if (reasonName == "crash")
        {
            result["reason"] = "crash";
            if (Text(reason, "kind") is { } kind) result["kind"] = kind;
            if (reason?["images"] is JsonArray images && reason["frames"] is JsonArray frames)
            {
                // DeepClone is needed because these arrays still belong to the parsed reason
                // object, and a JsonNode can have only one parent.
                result["images"] = images.DeepClone();
                result["frames"] = frames.DeepClone();
            }
        }
        else if (systemEnding) result["reason"] = "system";
        // dbg is 1 if a debugger was attached at start or at crash time.
        result["dbg"] = Number(run, "dbg") == 1 || Number(reason, "dbg") == 1 ? 1 : 0;
        return result;
    }

    public static (JsonArray Images, JsonArray Frames) Scrub(Exception exception)
    {
        JsonArray images = new JsonArray();
        JsonArray frames = new JsonArray();
        var modules = new List<Guid>();
        // Passing false skips file and line lookup, and a null frame array is treated as empty.
        foreach (var frame in new StackTrace(exception, false).GetFrames() ?? [])
        {
            // The cap counts every entry, including name-only and unknown ones, so at most 32
            // frames are emitted.
            if (frames.Count >= MaxFrames) break;
            // A frame that throws while being described still leaves an unknown placeholder, which
            // keeps the frame positions intact.
            try { AddFrame(frame, images, frames, modules); }
            catch (Exception) { frames.Add(new JsonObject { ["lib"] = "unknown" }); }
        }
        return (images, frames);
    }

    private static void AddFrame(StackFrame frame, JsonArray images, JsonArray frames, List<Guid> modules)
    {
        var method = frame.GetMethod();
        var module = method?.Module;
        var moduleName = module?.Assembly.GetName().Name ?? "";
        if (method is null || module is null)
        {
            frames.Add(new JsonObject { ["lib"] = "unknown" });
            return;
        }
        // Frames outside Veltaro assemblies keep only a library name, or "other" if the name
        // fails NameRe.
        if (!moduleName.StartsWith("Veltaro", StringComparison.Ordinal))
        {
            frames.Add(new JsonObject { ["lib"] = NameRe.IsMatch(moduleName) ? moduleName : "other" });
            return;
        }
        // modules and images grow together, so a module's position in modules is the i index that
        // frames use to point into images.
        var id = module.ModuleVersionId;
        int token = method.MetadataToken;
        int index = modules.IndexOf(id);
        if (index < 0)
        {
            // Once four distinct Veltaro modules are listed, frames from further modules fall
            // back to a name-only entry.
            if (modules.Count >= MaxImages) { frames.Add(new JsonObject { ["lib"] = NameRe.IsMatch(moduleName) ? moduleName : "other" }); return; }
            modules.Add(id);
            // The module GUID is written as 32 hex digits without dashes. A name that fails NameRe
            // is replaced by Veltaro.
            images.Add(new JsonObject { ["id"] = id.ToString("N"), ["name"] = NameRe.IsMatch(moduleName) ? moduleName : "Veltaro" });
            index = modules.Count - 1;
        }
        // A negative offset, such as an unknown IL offset, is stored as 0.
        int offset = frame.GetILOffset();
        var value = new JsonObject { ["i"] = index, ["o"] = offset >= 0 ? offset : 0, ["t"] = token };
        var type = method.DeclaringType is { } declaring ? TypeName(declaring) : null;
        // fn is dropped whenever the combined name fails MethodRe, for example when it is longer
        // than 160 characters; the token and offset are kept regardless.
        var method_name = type is null ? method.Name : type + "." + method.Name;
        if (MethodRe.IsMatch(method_name)) value["fn"] = method_name;
        frames.Add(value);
    }

    /// <summary>
    /// Cuts the name at the first '[' past position 0, which removes a generic argument list:
    /// System.Collections.Generic.List`1[[System.Int32, …]] becomes
    /// System.Collections.Generic.List`1. A null FullName falls back to Name.
    /// </summary>
    private static string? TypeName(Type type) { var name = type.FullName ?? type.Name; int tick = name.IndexOf('['); return tick > 0 ? name[..tick] : name; }

    /// <summary>
    /// Returns null when the check cannot run or throws, 0 when verification fails or the signer is
    /// another certificate, and 1 when the signer's thumbprint matches OwnSigningThumbprint.
    /// </summary>
    public static int? CheckOwnSignature()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            var path = Environment.ProcessPath;
            if (path is null) return null;
            int result = WinTrust.Verify(path);
            // Success or either of the two chain errors still proceeds to the thumbprint
            // comparison. A matching certificate that does not chain to a trusted root can
            // therefore give 1.
            if (result != 0 && result != CertUntrustedRoot && result != CertChaining) return 0;
            // The signer certificate is read from the file's embedded signature, and the
            // thumbprints are compared ignoring case.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(certificate.Thumbprint, OwnSigningThumbprint, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Eight random bytes give a 16-character lowercase hex id.
    /// </summary>
    private static string NewId() { var bytes = new byte[8]; RandomNumberGenerator.Fill(bytes); return Convert.ToHexString(bytes).ToLowerInvariant(); }
    /// <summary>
    /// directory is copied under the lock and the file work happens outside it. With no directory
    /// set, the result is null.
    /// </summary>
    private static JsonObject? ReadReason() { string? root; lock (Sync) root = directory; return root is null ? null : ReadObject(Path.Combine(root, ReasonName)); }
    private static void WriteReason(JsonObject reason) { string? root; lock (Sync) root = directory; if (root is not null) WriteAtomic(Path.Combine(root, ReasonName), reason.ToJsonString()); }
    private static JsonObject? ReadObject(string file)
    {
        // Yields null for a missing file, an unreadable file, invalid JSON, or JSON whose top
        // level is not an object. Other exception types reach the caller's catch.
        try { return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
    private static void WriteAtomic(string file, string text)
    {
        // Writing to a .tmp sibling and moving it over the target replaces the file in one step
        // instead of rewriting it in place. Any failure propagates to the caller.
        var temp = file + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, file, true);
    }

    private static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1, ActionVerify = 1, ActionClose = 2;
        /// <summary>
        /// Together these provider flags skip revocation checking and limit URL retrieval to the
        /// cache, so verification does not fetch from the network.
        /// </summary>
        private const uint RevocationCheckNone = 0x00000010, CacheOnlyUrlRetrieval = 0x00001000;
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref Data data);
        /// <summary>
        /// Field order and sequential layout must match the native structure that WinVerifyTrust
        /// reads. cbStruct carries the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Data
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
        public static int Verify(string path)
        {
            var file = new FileInfo { cbStruct = (uint)Marshal.SizeOf<FileInfo>(), pcwszFilePath = path };
            // The file info lives in unmanaged memory because Data refers to it by pointer.
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                // StructureToPtr also allocates a native copy of the path string. DestroyStructure
                // frees it in finally before FreeHGlobal releases the block.
                Marshal.StructureToPtr(file, filePtr, false);
                var data = new Data
                {
                    cbStruct = (uint)Marshal.SizeOf<Data>(), dwUIChoice = UiNone, fdwRevocationChecks = RevokeNone,
                    dwUnionChoice = ChoiceFile, pFile = filePtr, dwStateAction = ActionVerify, dwProvFlags = RevocationCheckNone | CacheOnlyUrlRetrieval
                };
                int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                // WinTrust can allocate a state object independent of UI suppression; always
                // release that caller-owned state before inspecting the verdict.
                data.dwStateAction = ActionClose;
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                return result;
            }
            finally { Marshal.DestroyStructure<FileInfo>(filePtr); Marshal.FreeHGlobal(filePtr); }
        }
    }
}
