using System;
using System.Text.RegularExpressions;

namespace Veltaro.Sessions;

/// <summary>Coding-agent provenance; accepts unknown external agents while preserving built-in identity.</summary>
public readonly record struct AgentKind(string RawValue)
{
  public static readonly AgentKind ClaudeCode = new("claude-code");
  public static readonly AgentKind Codex = new("codex");
  public static readonly AgentKind ZCode = new("zcode");
  public static readonly AgentKind Antigravity = new("antigravity");
  public static readonly AgentKind KimiCode = new("kimi-code");
  public static readonly AgentKind Other = new("other");
  /// <summary>
  /// Other is left out: it is the fallback, not an agent that is known.
  /// </summary>
  public static readonly AgentKind[] BuiltIns = [ClaudeCode, Codex, ZCode, Antigravity, KimiCode];

  public override string ToString() => RawValue;
  /// <summary>
  /// Any string converts implicitly, so unknown raw values are kept as they are instead of being
  /// rejected.
  /// </summary>
  public static implicit operator AgentKind(string rawValue) => new(rawValue);

  /// <summary>External identifiers contain a dot; built-in identifiers and the fallback do not.</summary>
  public bool IsExternal => RawValue.Contains('.');

  /// <summary>Falls back to the generic display string for unknown and malformed raw values.</summary>
  public string DisplayName => RawValue switch
  {
    "claude-code" => "Claude Code",
    "codex" => "Codex",
    "zcode" => "ZCode",
    "antigravity" => "Antigravity",
    "kimi-code" => "Kimi Code",
    _ => "Agent",
  };

  public static bool IsValidExternalID(string s)
  {
    var byteCount = System.Text.Encoding.UTF8.GetByteCount(s);
    // The limit is on UTF-8 bytes, not characters, and the "com.veltaro." prefix is reserved, so
    // external IDs cannot claim it.
    if (byteCount < 3 || byteCount > 64 || s.StartsWith("com.veltaro.")) return false;
    // The pattern needs at least one dot with lowercase alphanumeric, hyphen-joined labels, for
    // example "acme.my-agent"; a bare "codex" fails.
    return Regex.IsMatch(s, @"^[a-z0-9]+(-[a-z0-9]+)*(\.[a-z0-9]+(-[a-z0-9]+)*)+$");
  }
}
