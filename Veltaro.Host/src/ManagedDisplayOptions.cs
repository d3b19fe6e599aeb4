#pragma warning disable CS1591
#nullable enable

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Veltaro.Render;
using Veltaro.Sessions;

namespace Veltaro.Host
{
    /// <summary>Display JSON semantics shared by renderer, settings, and native tray.</summary>
    public sealed record ManagedDisplayOptions
    {
        public string LockedMode { get; init; } = "off";
        public double? IdleDimMinutes { get; init; }
        public double? RecencyMinutes { get; init; }
        public double? TargetFPS { get; init; }
        public double? Brightness { get; init; }
        public bool? OneAlarmColour { get; init; }
        public bool? TrayWaitingDot { get; init; }
        public bool? TrayWaitingCount { get; init; }
        public string[] DisabledAgents { get; init; } = [];
        public bool? AutoTakeOverOnLaunch { get; init; }
        public bool? KeyActionsEnabled { get; init; }
        public double DimFactor
        {
            get { return Brightness is > 0 and <= 1 || Brightness == 0 ? Brightness!.Value : 1; }
        }

        public double PollDelaySeconds
        {
            get
            {
                var minimum = 1.0 / 30.0;
                var rate = TargetFPS is > 0 ? Math.Min(Math.Max(TargetFPS.Value, 1), 30) : 5;
                return Math.Max(minimum, 1.0 / rate);
            }
        }
    }

    public static class ManagedDisplay
    {
        public static ManagedDisplayOptions Read(Func<string, object?> value)
        {
            return new ManagedDisplayOptions
            {
                LockedMode = TextValue("lockedMode", value) is "all" or "orbs" or "off" ? TextValue("lockedMode", value)! : "off",
                IdleDimMinutes = IntValue("idleDimMinutes", value) is >= 0 and <= 10080 ? IntValue("idleDimMinutes", value) : null,
                RecencyMinutes = IntValue("recencyMinutes", value) is > 0 and <= 10080 ? IntValue("recencyMinutes", value) : null,
                TargetFPS = IntValue("targetFPS", value) is > 0 ? IntValue("targetFPS", value) : null,
                Brightness = IntValue("brightness", value) is >= 0 and <= 100 ? IntValue("brightness", value)!.Value / 100.0 : null,
                OneAlarmColour = IntValue("oneAlarmColour", value) is 0 or 1 ? IntValue("oneAlarmColour", value)!.Value == 1 : null,
                TrayWaitingDot = IntValue("trayWaitingDot", value) is 0 or 1 ? IntValue("trayWaitingDot", value)!.Value == 1 : null,
                TrayWaitingCount = IntValue("trayWaitingCount", value) is 0 or 1 ? IntValue("trayWaitingCount", value)!.Value == 1 : null,
                DisabledAgents = ListValue("disabledAgents", value).Select(NormalizeAgent).Where(static agent => agent is not null).Distinct().ToArray()!,
                AutoTakeOverOnLaunch = IntValue("autoTakeOverOnLaunch", value) is 0 or 1 ? IntValue("autoTakeOverOnLaunch", value)!.Value == 1 : null,
                KeyActionsEnabled = IntValue("keyActionsEnabled", value) is 0 or 1 ? IntValue("keyActionsEnabled", value)!.Value == 1 : null
            };
        }

        public static string? NormalizeAgent(string id)
        {
            return id switch
            {
                "claude-code" or "claude" => "claude",
                "codex" => "codex",
                "zcode" => "zcode",
                "antigravity" => "antigravity",
                "kimi-code" => "kimi-code",
                _ => null
            };
        }

        private static int? IntValue(string key, Func<string, object?> value)
        {
            return value(key) is int number ? number : null;
        }

        private static string? TextValue(string key, Func<string, object?> value)
        {
            return value(key) as string;
        }

        private static string[] ListValue(string key, Func<string, object?> value)
        {
            return value(key) as string[] ?? [];
        }
    }

    public static class SessionVisibility
    {
        public static bool Keep(AgentSession session, ManagedDisplayOptions options, DateTimeOffset now, string? host = null)
        {
            if (host is not null && session.Host != host) return false;
            if (options.DisabledAgents.Contains(session.Agent)) return false;
            if (options.RecencyMinutes is { } minutes)
            {
                var updated = DateTimeOffset.FromUnixTimeMilliseconds(session.Updated);
                if (updated < now - TimeSpan.FromMinutes(minutes)) return false;
            }
            return true;
        }
    }

    public static class LockedDisplay
    {
        public static bool ShowSession(string mode, bool locked)
        {
            return !locked || mode != "all";
        }

        public static bool ShowText(string mode, bool locked)
        {
            return !(locked && (mode == "all" || mode == "orbs"));
        }

        public static double ApplyIdleDim(ManagedDisplayOptions options, DateTimeOffset lastInput, DateTimeOffset now, double factor)
        {
            if (options.IdleDimMinutes is not > 0)
            {
                return factor;
            }

            if (now - lastInput < TimeSpan.FromMinutes(options.IdleDimMinutes!.Value))
            {
                return factor;
            }

            return factor * 0.25;
        }
    }

    // Windows adaptation boundary. Versions, product IDs,
    // and data roots are named here instead of being repeated.
    public static class VeltaroVariant
    {
        public const bool IsEnterprise = false;
        public const string ProductName = "Veltaro";
        public const string AppId = "com.veltaro.app";
        public const bool IsStore = false;
        public const string Channel = "msi";
        public const bool IsSandbox = false;
        public const string Version = "1.4.2";
        public const string BuildMetadataKey = "VeltaroBuild";
        public const bool IsDebugBuild =
#if DEBUG
            true;
#else
            false;
#endif
        public static bool UpgradesAgentConfigsAtLaunch => true;

        // Read from the assembly metadata; empty when the build did not
        // embed it.
        public static string Build { get; } = BuildFrom(
            typeof(VeltaroVariant).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>());

        public static string BuildFrom(IEnumerable<AssemblyMetadataAttribute> metadata)
        {
            return metadata.FirstOrDefault(entry => entry.Key == BuildMetadataKey)?.Value ?? "";
        }

        // %LocalAppData%\<ProductName>\Windows.
        public static string DataDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductName,
                "Windows");
    }

    /// <summary>Current MSIX package identity; null for an unpackaged
    /// process.</summary>
    public static class PackageIdentity
    {
        private const int AppModelErrorNoPackage = 15700;
        private const int ErrorInsufficientBuffer = 122;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(
            ref uint packageFullNameLength,
            StringBuilder? packageFullName);

        public static string? FullName
        {
            get
            {
                uint length = 0;
                var status = GetCurrentPackageFullName(ref length, null);
                if (status == AppModelErrorNoPackage) return null;
                if (status != ErrorInsufficientBuffer)
                    throw new System.ComponentModel.Win32Exception(status);
                var buffer = new StringBuilder((int)length);
                status = GetCurrentPackageFullName(ref length, buffer);
                if (status == AppModelErrorNoPackage) return null;
                if (status != 0) throw new System.ComponentModel.Win32Exception(status);
                return buffer.ToString();
            }
        }

        public static bool IsPackaged => FullName != null;

        /// <summary>PackageFamilyName!Veltaro - the COM activation target.
        /// Derived from the current identity rather than hardcoded.</summary>
        public static string? AppUserModelId
        {
            get
            {
                var parts = FullName?.Split('_', StringSplitOptions.RemoveEmptyEntries) ?? [];
                return parts.Length < 3 ? null : parts[0] + "_" + parts[^1] + "!Veltaro";
            }
        }

        public static string? Version
        {
            get
            {
                var parts = FullName?.Split('_', StringSplitOptions.RemoveEmptyEntries) ?? [];
                return parts.Length < 2 ? null : parts[1];
            }
        }
    }

    /// <summary>Offline provider state to JSON object projection.</summary>
    public static class PadStateJson
    {
        public static Veltaro.PhonePad.JObj ToObject(Dictionary<string, object?> model)
        {
            return (Veltaro.PhonePad.JObj)Value(model);
        }

        private static Veltaro.PhonePad.JVal Value(object? value)
        {
            return value switch
            {
                null => Veltaro.PhonePad.J.Null,
                string text => Veltaro.PhonePad.J.S(text),
                bool flag => Veltaro.PhonePad.J.B(flag),
                sbyte or short or int or long => Integer(Convert.ToInt64(value)),
                byte or ushort or uint or ulong => Veltaro.PhonePad.J.N(Convert.ToUInt64(value)),
                double number => Real(number),
                float number => Real(number),
                Dictionary<string, object?> dictionary => Dict(dictionary),
                List<object?> list => List(list),
                System.Collections.IEnumerable sequence => List(sequence.Cast<object?>().ToList()),
                _ => Veltaro.PhonePad.J.S(value.ToString() ?? "")
            };
        }

        private static Veltaro.PhonePad.JVal Integer(long value)
        {
            return value < 0
                ? new Veltaro.PhonePad.JNum((double)value)
                : Veltaro.PhonePad.J.N((ulong)value);
        }

        private static Veltaro.PhonePad.JVal Real(double value)
        {
            return double.IsFinite(value) ? new Veltaro.PhonePad.JNum(value) : Veltaro.PhonePad.J.Null;
        }

        private static Veltaro.PhonePad.JObj Dict(Dictionary<string, object?> o)
        {
            var fields = new List<(string Name, Veltaro.PhonePad.JVal Value)>();
            foreach (var item in o) fields.Add((item.Key, Value(item.Value)));
            return Veltaro.PhonePad.J.O(fields.ToArray());
        }

        private static Veltaro.PhonePad.JArr List(List<object?> items)
        {
            var result = new Veltaro.PhonePad.JArr();
            foreach (var item in items) result.Add(Value(item));
            return result;
        }
    }

    /// <summary>What a renderer pane needs this tick.</summary>
    public readonly record struct PaneDemand
    {
        public static readonly PaneDemand None = new(PaneDemandKind.None, 0);

        /// <summary>Zero fps, but not none: the surface still takes redraws
        /// posted into it.</summary>
        public static readonly PaneDemand OnStateChange = new(PaneDemandKind.OnStateChange, 0);

        public static PaneDemand Live(int maxFps) =>
            new(PaneDemandKind.Live, Math.Clamp(maxFps, 1, 30));

        public PaneDemand(PaneDemandKind Kind, int MaxFps)
        {
            this.Kind = Kind;
            this.MaxFps = MaxFps;
        }

        public PaneDemandKind Kind { get; init; }

        public int MaxFps { get; init; }

        public bool IsActive => Kind != PaneDemandKind.None;

        public bool IsLive => Kind == PaneDemandKind.Live;

        public void Deconstruct(out PaneDemandKind Kind, out int MaxFps)
        {
            Kind = this.Kind;
            MaxFps = this.MaxFps;
        }
    }
}
