using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// One file of the Veltaro remote Claude Code plugin installed on an SSH host.
/// </summary>
public sealed record RemotePluginFile(string Path, string Contents, bool Executable = false);

/// <summary>
/// Failure of the remote Claude Code hook installer.
/// </summary>
public sealed class RemoteInstallException(string message) : Exception(message)
{
    public static RemoteInstallException InvalidAlias(string alias) =>
        new($"\"{alias}\" is not a valid ssh host alias");

    public static RemoteInstallException SshFailed(string output) =>
        new($"ssh failed: {output}");

    public static RemoteInstallException CliNotFound => new("Claude Code CLI not found on the remote host");

    public static RemoteInstallException StepFailed(string step, string output) =>
        new($"Remote {step} failed: {output}");

    public static RemoteInstallException TimedOut => new("ssh timed out");
}

/// <summary>
/// Outcome of a remote hook installation or uninstallation.
/// </summary>
public sealed record RemoteInstallResult(string Version, bool Enabled, string Log);

/// <summary>
/// Generates and installs the Veltaro remote Claude Code plugin. The plugin is a
/// local marketplace directory installed by the REMOTE machine's own Claude Code
/// CLI over ssh (<c>plugin marketplace add</c> / <c>plugin install|update</c>),
/// every mutation addresses <c>veltaro@veltaro</c> byte-exact, and an unmanaged
/// plugin named <c>veltaro</c> in another marketplace is never touched. Its
/// command hooks append bounded, allowlisted session events to a spool file on
/// the remote host. Pure formatting and validation (unit-testable).
/// </summary>
public static class RemotePluginGenerator
{
    /// <summary>
    /// Name of the local marketplace the Veltaro plugin is installed from
    /// (<c>plugin install veltaro@veltaro</c>). Namespaces all Veltaro
    /// plugin mutations away from other marketplaces.
    /// </summary>
    public const string MarketplaceName = "veltaro";

    /// <summary>
    /// Name of the plugin inside the <see cref="MarketplaceName"/> marketplace.
    /// </summary>
    public const string PluginName = "veltaro";

    /// <summary>
    /// Qualified plugin ID used for every Veltaro mutation.
    /// </summary>
    public const string PluginID = PluginName + "@" + MarketplaceName;

    public const string AuthorName = "Veltaro";
    public const string PluginDescription = "Streams Claude Code session activity to the Veltaro keypad app.";
    /// <summary>
    /// Generated plugin version; changing script semantics must advance this value.
    /// </summary>
    public const string RemotePluginVersion = "1.1.1";
    public const string RemoteSpoolDirectory = "$HOME/.local/state/veltaro";
    public const string RemoteSpoolFileName = "events.ndjson";
    public const string RemoteSpoolMarkerName = "spool-enabled";
    public const int SpoolMessageCapBytes = 2045;
    public const int SpoolShortCapBytes = 197;
    public const int SpoolLabelArgumentCapBytes = 480;
    public const int SpoolIDCapBytes = 1024;
    public const int SpoolRotateBytes = 20971520;

    public const string MarketplacePath = ".claude-plugin/marketplace.json";
    public const string PluginManifestPath = "veltaro/.claude-plugin/plugin.json";
    public const string HooksPath = "veltaro/hooks/hooks.json";
    public const string SpoolScriptPath = "veltaro/bin/veltaro-spool";
    private const string EnvironmentLines =
        "[ -z \"${PLUGIN_ROOT:-}\" ] && [ -z \"${PLUGIN_DATA:-}\" ] || { cat >/dev/null; exit 0; }";
    // \u reads exactly four hex digits; non-ASCII and control escapes decode to "?".
    private const string DecodeFunction =
        "function decode(t,  k, c, h, n, j, out) {\r\n" +
        "  out = \"\"\r\n" +
        "  for (k = 1; k <= length(t); k++) {\r\n" +
        "    c = substr(t, k, 1)\r\n" +
        "    if (c == \"\\\\\") {\r\n" +
        "      c = substr(t, ++k, 1)\r\n" +
        "      if (c == \"u\") {\r\n" +
        "        h = tolower(substr(t, k + 1, 4)); n = 0\r\n" +
        "        for (j = 1; j <= 4; j++) n = n * 16 + index(\"0123456789abcdef\", substr(h, j, 1)) - 1\r\n" +
        "        c = (n > 0 && n < 128) ? sprintf(\"%c\", n) : \"?\"\r\n" +
        "        k += 4\r\n" +
        "      } else if (c == \"n\" || c == \"r\" || c == \"t\" || c == \"b\" || c == \"f\") c = \"?\"\r\n" +
        "    }\r\n" +
        "    out = out c\r\n" +
        "  }\r\n" +
        "  return out\r\n" +
        "}";
    private const string HeredocDelimiter = "VELTARO_PLUGIN_FILE_EOF_7F3A";
    /// <summary>
    /// Marker printed before the remote <c>plugin list --json</c> output so the
    /// installed version can be parsed from the installer's stdout.
    /// </summary>
    public const string ListMarker = "VELTARO-PLUGIN-LIST";

    public const string CliLocatorSnippet =
        "C=\"\"\r\n" +
        "for c in \"$HOME/.local/bin/claude\" /usr/local/bin/claude /opt/homebrew/bin/claude \"$(command -v claude 2>/dev/null)\"; do\r\n" +
        "  if [ -n \"$c\" ] && [ -x \"$c\" ]; then C=\"$c\"; break; fi\r\n" +
        "done\r\n" +
        "[ -n \"$C\" ] || { echo \"veltaro: claude CLI not found\" >&2; exit 11; }\r\n";

    /// <summary>
    /// Whether <paramref name="alias"/> is a safe SSH host alias (a bare host tag).
    /// </summary>
    public static bool IsValidHostAlias(string alias) => RemoteAlias.IsValidHostTag(alias);

    /// <summary>
    /// Whether <paramref name="alias"/> is a safe EXECUTION alias: a bare name or
    /// an ssh destination host name usable as a single ssh argument.
    /// </summary>
    public static bool IsValidSshAlias(string alias) => RemoteAlias.IsValidSshWord(alias);

    /// <summary>
    /// The marketplace directory's marketplace.json (single plugin, relative source).
    /// </summary>
    public static string MarketplaceJSON(string version) =>
        "{\"name\":\"" + MarketplaceName + "\",\"owner\":{\"name\":\"" + AuthorName + "\"}," +
        "\"plugins\":[{\"name\":\"" + PluginName + "\",\"description\":\"" + PluginDescription + "\"," +
        "\"version\":\"" + version + "\",\"source\":\"./" + PluginName + "\"}]}";

    /// <summary>
    /// The plugin's plugin.json manifest.
    /// </summary>
    public static string PluginJSON(string version) =>
        "{\"name\":\"" + PluginName + "\",\"version\":\"" + version + "\",\"description\":\"" + PluginDescription +
        "\",\"author\":{\"name\":\"" + AuthorName + "\"}}";

    /// <summary>
    /// Compact JSON declaring one command hook per Claude Code hook event, each
    /// running the veltaro-spool script with the event name: asynchronous with a
    /// 2-second timeout, except MessageDisplay, which runs synchronously with a
    /// 1-second timeout.
    /// </summary>
    public static string RemoteHooksJSON()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("{\"name\":\"").Append(PluginName)
               .Append("\",\"description\":\"Veltaro: appends session activity to ~/.local/state/veltaro/events.ndjson.\",");
        builder.Append("\"hooks\":{");
        bool first = true;
        foreach (string hookEvent in ClaudeHooks.Events)
        {
            if (!first) builder.Append(',');
            first = false;
            string shell = "sh \"${CLAUDE_PLUGIN_ROOT}/bin/veltaro-spool\" " + hookEvent;
            if (hookEvent == "MessageDisplay")
            {
                builder.Append(JsonSerializer.Serialize(hookEvent))
                    .Append(":[{\"hooks\":[{\"type\":\"command\",\"command\":")
                    .Append(JsonSerializer.Serialize(shell))
                    .Append(",\"timeout\":1}]}]");
            }
            else
            {
                builder.Append(JsonSerializer.Serialize(hookEvent))
                    .Append(":[{\"hooks\":[{\"type\":\"command\",\"command\":")
                    .Append(JsonSerializer.Serialize(shell))
                    .Append(",\"async\":true,\"timeout\":2}]}]");
            }
        }
        builder.Append("}}");
        return builder.ToString();
    }

    /// <summary>
    /// The files installed on the remote host: marketplace and plugin metadata,
    /// the hooks declaration, and the bounded spool hook script.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RemotePluginFile> RemoteFiles(
        string hostAlias,
        string? version = null)
    {
        if (!IsValidHostAlias(hostAlias)) throw RemoteInstallException.InvalidAlias(hostAlias);
        version ??= RemotePluginVersion;
        return
        [
            new RemotePluginFile(MarketplacePath, MarketplaceJSON(version), false),
            new RemotePluginFile(PluginManifestPath, PluginJSON(version), false),
            new RemotePluginFile(HooksPath, RemoteHooksJSON(), false),
            new RemotePluginFile(SpoolScriptPath, SpoolScript(hostAlias), true),
        ];
    }

    /// <summary>
    /// POSIX /bin/sh script used by the remote plugin hook. One append only
    /// when the host's spool marker exists.
    /// Spool line schema: {"v":1,"host":"...","agent":"...","event":"...","payload":{raw fields}}.
    /// </summary>
    public static string SpoolScript(string hostAlias) =>
        new System.Text.StringBuilder()
            .Append(
"#!/bin/sh\r\n" +
"# Veltaro spool hook (generated by Veltaro; do not edit).\r\n" +
"# Usage: veltaro-spool <HookEvent>   (hook input JSON on stdin)\r\n" +
"# Appends one line {\"v\":1,\"host\":...,\"agent\":...,\"event\":...,\"payload\":{allowlisted fields}} to the spool.\r\n" +
"a=\"${2:-claude-code}\"\r\ncase \"$a\" in\r\n")
            .Append("  codex|zcode)\r\n")
            .Append("    # Validate and bound raw Codex/ZCode input before the existing allowlist writer.\r\n")
            .Append("    # Re-entry is private to this script; malformed input never reaches the spool.\r\n")
            .Append("    p=$(python3 -c 'import json,sys\r\n")
            .Append(
"try:\r\n    raw=sys.stdin.buffer.read(2*1024*1024+1)\r\n    if len(raw)>2*1024*1024: sys.exit(1)\r\n    obj=json.loads(raw)\r\n    if not isinstance(obj,dict) or not isinstance(obj.get(\"session_id\"),str) or not obj[\"session_id\"]: sys.exit(1)\r\n    print(json.dumps(obj,ensure_ascii=True,separators=(\",\",\":\")))\r\n")
            .Append("except (ValueError,RecursionError): sys.exit(1)' 2>/dev/null) || exit 0\r\n")
            .Append("    printf '%s' \"$p\" | /bin/sh \"$0\" \"$1\" \"$a-validated\"\r\n    exit 0 ;;\r\n")
            .Append("  codex-validated) a=codex ;;\r\n  zcode-validated) a=zcode ;;\r\n  claude-code) ")
            .Append(EnvironmentLines)
            .Append(
" ;;\r\n  *) cat >/dev/null; exit 0 ;;\r\nesac\r\n" +
"umask 077\r\n" +
"d=\"" + RemoteSpoolDirectory + "\"\r\n" +
"f=\"$d/" + RemoteSpoolFileName + "\"\r\n" +
"[ -f \"$d/" + RemoteSpoolMarkerName + "\" ] || { cat >/dev/null; exit 0; }\r\ne=\"$1\"\r\n" +
"case \"$e\" in ''|*[!A-Za-z]*) e=Unknown ;; esac\r\n" +
"p=$(LC_ALL=C awk -v ev=\"$e\" -v agent=\"$a\" '\r\n" +
DecodeFunction + "\r\n" +
"function oddbs(t,  k, n) { n = 0; k = length(t); while (k > 0 && substr(t, k, 1) == \"\\\\\") { n++; k-- } return n % 2 }\r\n" +
"function escstart(t, k,  n) { n = 0; k--; while (k > 0 && substr(t, k, 1) == \"\\\\\") { n++; k-- } return n % 2 == 0 }\r\n" +
"function cut(t, max,  k, b, need, L, changed, h) {\r\n" +
"  if (length(t) <= max) return t\r\n" +
"  t = substr(t, 1, max)\r\n" +
"  for (k = length(t); k > 0 && k > length(t) - 4; k--) {\r\n" +
"    b = ord[substr(t, k, 1)] + 0\r\n" +
"    if (b == 0) break\r\n" +
"    if (b >= 192) { need = (b >= 240) ? 4 : ((b >= 224) ? 3 : 2); if (length(t) - k + 1 < need) t = substr(t, 1, k - 1); break }\r\n" +
"  }\r\n" +
"  while (1) {\r\n" +
"    L = length(t); changed = 0\r\n" +
"    if (oddbs(t)) { t = substr(t, 1, L - 1); continue }\r\n" +
"    for (k = L; k > 0 && k > L - 6; k--) {\r\n" +
"      if (substr(t, k, 2) == \"\\\\u\" && escstart(t, k)) {\r\n" +
"        h = tolower(substr(t, k + 2, 2))\r\n" +
"        if (L - k + 1 < 6 || h == \"d8\" || h == \"d9\" || h == \"da\" || h == \"db\") { t = substr(t, 1, k - 1); changed = 1 }\r\n" +
"        break\r\n" +
"      }\r\n" +
"    }\r\n" +
"    if (!changed) break\r\n" +
"  }\r\n" +
"  return t \"\\\\u2026\"\r\n}\r\n" +
"function tailcut(t, max,  k, j, L, b, ok, h) {\r\n" +
"  L = length(t)\r\n" +
"  if (L <= max) return t\r\n" +
"  for (k = L - max + 1; k <= L; k++) {\r\n" +
"    b = ord[substr(t, k, 1)] + 0\r\n" +
"    ok = !(b >= 128 && b < 192) && escstart(t, k)\r\n" +
"    for (j = k - 1; ok && j >= 1 && j >= k - 5; j--) if (substr(t, j, 2) == \"\\\\u\" && escstart(t, j)) ok = 0\r\n" +
"    if (ok && substr(t, k, 2) == \"\\\\u\") { h = tolower(substr(t, k + 2, 2)); if (h == \"dc\" || h == \"dd\" || h == \"de\" || h == \"df\") ok = 0 }\r\n" +
"    if (ok) break\r\n" +
"  }\r\n" +
"  return \"\\\\u2026\" substr(t, k)\r\n}\r\n" +
"function clean(v) { while (oddbs(v)) v = substr(v, 1, length(v) - 1); return v }\r\n" +
"function firstline(v,  k, L, c) {\r\n" +
"  while (1) {\r\n" +
"    c = substr(v, 1, 1)\r\n" +
"    if (c == \" \" || c == \"\\t\") v = substr(v, 2)\r\n" +
"    else if (substr(v, 1, 2) == \"\\\\n\" || substr(v, 1, 2) == \"\\\\r\" || substr(v, 1, 2) == \"\\\\t\") v = substr(v, 3)\r\n" +
"    else break\r\n" +
"  }\r\n" +
"  L = length(v)\r\n" +
"  for (k = 1; k < L; k++) if (substr(v, k, 1) == \"\\\\\") { c = substr(v, k + 1, 1); if (c == \"n\" || c == \"r\") return substr(v, 1, k - 1); k++ }\r\n" +
"  return v\r\n}\r\n" +
"function base(v) {\r\n" +
"  while (length(v) > 1 && substr(v, length(v), 1) == \"/\") v = substr(v, 1, length(v) - 1)\r\n" +
"  sub(\".*/\", \"\", v)\r\n" +
"  return v\r\n}\r\n" +
"function hostof(v,  r) {\r\n" +
"  if (!match(v, \"^[A-Za-z][A-Za-z0-9+.-]*://\")) return \"\"\r\n" +
"  r = substr(v, RLENGTH + 1)\r\n" +
"  sub(\"[/?#].*\", \"\", r)\r\n" +
"  sub(\".*@\", \"\", r)\r\n" +
"  if (substr(r, 1, 1) == \"[\") { sub(\"].*\", \"\", r); r = substr(r, 2) } else sub(\":.*\", \"\", r)\r\n" +
"  return r\r\n}\r\n" +
"function emit(k, v) { out = out (out == \"\" ? \"\" : \",\") \"\\\"\" k \"\\\":\" v }\r\n" +
"function tiemit(k, v) { v = clean(v); if (v != \"\") ti = ti (ti == \"\" ? \"\" : \",\") \"\\\"\" k \"\\\":\\\"\" v \"\\\"\" }\r\n" +
"function value(v, str,  k, m) {\r\n" +
"  if (d < 1) return\r\n" +
"  E[d] = 1\r\n" +
"  if (d == 1) {\r\n" +
"    k = K[1]\r\n" +
"    if (k == \"transcript_path\" || decode(k) == \"transcript_path\") {\r\n" +
"      path = str ? decode(v) : \"\"\r\n" +
"      codex = (substr(path, 1, 1) == \"/\" && index(path, \"/.codex/\") > 0)\r\n" +
"      return\r\n" +
"    }\r\n" +
"    if (!(k in AL)) return\r\n" +
"    if (!str) { if (length(v) <= 64 && v ~ /^(true|false|null|-?[0-9][0-9.eE+-]*)$/) emit(k, v); return }\r\n" +
"    m = AL[k]\r\n" +
"    emit(k, \"\\\"\" (substr(m, 1, 1) == \"t\" ? tailcut(v, substr(m, 2) + 0) : cut(v, substr(m, 2) + 0)) \"\\\"\")\r\n" +
"    return\r\n" +
"  }\r\n" +
"  if (!str || !tool) return\r\n" +
"  if (d == 2 && K[1] == \"tool_input\" && T[2] == \"o\") {\r\n" +
"    k = K[2]\r\n" +
"    if (k == \"command\") tiemit(k, cut(firstline(v), LA))\r\n" +
"    else if (k == \"file_path\" || k == \"notebook_path\") tiemit(k, cut(base(v), LA))\r\n" +
"    else if (k == \"url\") tiemit(k, cut(hostof(v), LA))\r\n" +
"    else if (k in TI) tiemit(k, cut(v, LA))\r\n" +
"  } else if (d == 2 && K[1] == \"mcp_server\" && T[2] == \"o\" && K[2] == \"name\") {\r\n" +
"    ms = clean(cut(v, LA))\r\n" +
"  } else if (d == 4 && K[1] == \"tool_input\" && K[2] == \"questions\" && T[3] == \"a\" && A[3] == 0 && T[4] == \"o\" && (K[4] == \"question\" || K[4] == \"header\")) {\r\n" +
"    qs = qs (qs == \"\" ? \"\" : \",\") \"\\\"\" K[4] \"\\\":\\\"\" clean(cut(v, LA)) \"\\\"\"\r\n" +
"  }\r\n" +
"}\r\n" +
"function pushc(ty) { if (d >= 1) E[d] = 1; d++; T[d] = ty; K[d] = \"\"; X[d] = (ty == \"o\"); A[d] = 0; E[d] = 0 }\r\n" +
"function popc() { if (d == 2 && T[2] == \"a\" && K[1] == \"background_tasks\") bt = E[2] ? A[2] + 1 : 0; if (d > 0) d-- }\r\n" +
"function comma() { if (T[d] == \"o\") { X[d] = 1; K[d] = \"\" } else A[d]++ }\r\n" +
"function seg(x,  k, L, c, lit) {\r\n" +
"  L = length(x); lit = \"\"\r\n" +
"  for (k = 1; k <= L; k++) {\r\n" +
"    c = substr(x, k, 1)\r\n" +
"    if (index(\"{}[],: \\t\", c)) {\r\n" +
"      if (lit != \"\") { value(lit, 0); lit = \"\" }\r\n" +
"      if (c == \"{\") pushc(\"o\"); else if (c == \"[\") pushc(\"a\"); else if (c == \"}\" || c == \"]\") popc(); else if (c == \",\") comma()\r\n" +
"    } else lit = lit c\r\n" +
"  }\r\n" +
"  if (lit != \"\") value(lit, 0)\r\n}\r\n" +
"BEGIN {\r\n" +
"  for (i = 128; i < 256; i++) ord[sprintf(\"%c\", i)] = i\r\n" +
"  LA = " + SpoolLabelArgumentCapBytes + "\r\n" +
"  split(\"session_id hook_event_name agent_id agent_type prompt_id cwd source model tool_name tool_use_id notification_type message_id turn_id trigger mcp_server_name\", a, \" \")\r\n" +
"  for (i in a) AL[a[i]] = \"h" + SpoolIDCapBytes + "\"\r\n" +
"  if (agent == \"codex\") AL[\"permission_mode\"] = \"h" + SpoolIDCapBytes + "\"\r\n" +
"  split(\"session_title error error_details message title reason tool_label tool_question\", a, \" \")\r\n" +
"  for (i in a) AL[a[i]] = \"h" + SpoolShortCapBytes + "\"\r\n" +
"  split(\"delta last_assistant_message\", a, \" \")\r\n" +
"  for (i in a) AL[a[i]] = \"t" + SpoolMessageCapBytes + "\"\r\n" +
"  split(\"stop_hook_active duration_ms is_interrupt index final background_task_count\", a, \" \")\r\n" +
"  for (i in a) AL[a[i]] = \"h64\"\r\n" +
"  split(\"description pattern query subagent_type question\", a, \" \")\r\n" +
"  for (i in a) TI[a[i]] = 1\r\n" +
"  tool = (ev == \"PreToolUse\" || ev == \"PermissionRequest\")\r\n}\r\n" +
"{ gsub(/\\r/, \"\"); s = s $0 }\r\n" +
"END {\r\n" +
"  n = split(s, P, \"\\\"\")\r\n" +
"  d = 0; out = \"\"; ti = \"\"; qs = \"\"; ms = \"\"; bt = -1\r\n" +
"  seg(P[1])\r\n" +
"  i = 2\r\n" +
"  while (i <= n) {\r\n" +
"    t = P[i]\r\n" +
"    while (i < n && oddbs(P[i])) { i++; t = t \"\\\"\" P[i] }\r\n" +
"    i++\r\n" +
"    if (d >= 1 && T[d] == \"o\" && X[d]) { K[d] = t; X[d] = 0 } else value(t, 1)\r\n" +
"    if (i <= n) { seg(P[i]); i++ }\r\n" +
"  }\r\n" +
"  if (codex && agent != \"codex\") { print \"codex\"; exit }\r\n" +
"  if (ti != \"\" || qs != \"\") emit(\"tool_input\", \"{\" ti ((qs != \"\" && ti != \"\") ? \",\" : \"\") (qs == \"\" ? \"\" : \"\\\"questions\\\":[{\" qs \"}]\") \"}\")\r\n" +
"  if (ms != \"\") emit(\"mcp_server\", \"{\\\"name\\\":\\\"\" ms \"\\\"}\")\r\n" +
"  if (bt >= 0) emit(\"background_task_count\", bt)\r\n" +
"  print \"{\" out \"}\"\r\n}')\r\n" +
"[ \"$p\" = codex ] && exit 0\r\n" +
"[ -n \"$p\" ] || p='{}'\r\n" +
"if [ -f \"$f\" ]; then\r\n" +
"  s=$(wc -c < \"$f\" 2>/dev/null) || s=0\r\n" +
"  [ ${s:-0} -gt " + SpoolRotateBytes + " ] && : > \"$f\" 2>/dev/null\r\n" +
"fi\r\n" +
"printf '{\"v\":1,\"host\":\"%s\",\"agent\":\"%s\",\"event\":\"%s\",\"payload\":%s}\\n' '" + hostAlias?.Replace("'", "'\\''") + "' \"$a\" \"$e\" \"$p\" >> \"$f\" 2>/dev/null\r\n" +
"exit 0\r\n").ToString().Replace("\r\n", "\n");

    /// <summary>
    /// Install script: writes the marketplace and plugin files under the managed
    /// local checkout (<c>$HOME/.local/share/veltaro/claude-plugin</c>) with quoted
    /// heredocs, resets the spool directory, then, using the remote's
    /// own CLI, registers (or refreshes) the marketplace, installs
    /// <c>veltaro@veltaro</c>, enables/updates it best-effort, and prints the
    /// installed-plugin list after <see cref="ListMarker"/>. Exits 12/13 when the
    /// marketplace or plugin mutation fails, 11 when no Claude CLI is available,
    /// 10 when the checkout can't be written; 0 on success.
    /// </summary>
    public static string InstallScript(string hostAlias)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("# Veltaro remote plugin installer (generated by Veltaro).\r\n" +
                       "umask 022\r\n" +
                       "M=\"$HOME/.local/share/veltaro/claude-plugin\"\r\n" +
                       "S=\"$HOME/.local/state/veltaro\"\r\n" +
                       "mkdir -p \"$M/.claude-plugin\" \"$M/veltaro/.claude-plugin\" \"$M/veltaro/hooks\" \"$M/veltaro/bin\" || { echo \"veltaro: cannot create $M\" >&2; exit 10; }\r\n" +
                       "(umask 077; mkdir -p \"$S\") && chmod 700 \"$S\" || { echo \"veltaro: cannot create $S\" >&2; exit 10; }\r\n" +
                       "# Spool lines of plugin 1.0.0 hold raw hook input (prompts, tool I/O): drop them.\r\n" +
                       "rm -f \"$S/events.ndjson.1\" || exit 10\r\n" +
                       "if [ -f \"$S/events.ndjson\" ]; then : > \"$S/events.ndjson\" && chmod 600 \"$S/events.ndjson\" || exit 10; fi\r\n" +
                       "(umask 077; : > \"$S/spool-enabled\") || exit 10\r\n");
        foreach (var item in RemoteFiles(hostAlias))
        {
            builder.Append("cat > \"$M/").Append(item.Path).Append("\" <<'").Append(HeredocDelimiter).Append("' || exit 10\n");
            builder.Append(item.Contents);
            if (!item.Contents.EndsWith('\n')) builder.Append("\n");
            builder.Append(HeredocDelimiter).Append("\n");
            if (item.Executable) builder.Append("chmod 755 \"$M/").Append(item.Path).Append("\" || exit 10\n");
        }
        builder.Append(CliLocatorSnippet);
        builder.Append(
            "\"$C\" plugin marketplace add \"$M\" </dev/null || exit 12\r\n" +
            "\"$C\" plugin install " + PluginID + " </dev/null || exit 13\r\n" +
            "\"$C\" plugin enable " + PluginID + " </dev/null >/dev/null 2>&1 || true\r\n" +
            "\"$C\" plugin update " + PluginID + " </dev/null >/dev/null 2>&1 || true\r\n" +
            "echo \"" + ListMarker + "\"\r\n" +
            "\"$C\" plugin list --json </dev/null\r\n" +
            "exit 0\r\n");
        return builder.ToString().Replace("\r\n", "\n");
    }

    /// <summary>
    /// Uninstall script: clears the spool unless a remote Codex or ZCode hook still
    /// uses it, then locates the remote CLI, removes the Veltaro plugin and the
    /// local marketplace, succeeding only when the plugin is no longer listed.
    /// Exits 11 / 14 on failure.
    /// </summary>
    public static string UninstallScript() =>
        ("S=\"$HOME/.local/state/veltaro\"\r\n" +
        "# Codex and ZCode share this marker and spool; keep either installed agent alive.\r\n" +
        "if [ ! -f \"$HOME/.local/share/veltaro/remote-agents/veltaro-codex-hook\" ] && [ ! -f \"$HOME/.local/share/veltaro/remote-agents/veltaro-zcode-hook\" ]; then\r\n" +
        "  rm -f \"$S/spool-enabled\" \"$S/events.ndjson\" \"$S/events.ndjson.1\"\r\n" +
        "  rmdir \"$S\" 2>/dev/null\r\nfi\r\n" + CliLocatorSnippet +
        "\"$C\" plugin uninstall " + PluginID + " </dev/null >/dev/null 2>&1 || true\r\n" +
        "\"$C\" plugin marketplace remove " + MarketplaceName + " </dev/null >/dev/null 2>&1 || true\r\n" +
        "if \"$C\" plugin list --json </dev/null | grep -q '\"" + PluginID + "\"'; then echo \"veltaro: plugin still listed\" >&2; exit 14; fi\r\n" +
        "exit 0\r\n").Replace("\r\n", "\n");
}
