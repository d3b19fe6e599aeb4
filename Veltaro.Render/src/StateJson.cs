/*
 * Turns a JSON state tree into render models: State picks the sessions, theme, grid and hub
 * objects and hands each to its own builder. Builders read fields through small lookups that
 * return a default whenever a key is missing or holds the wrong JSON kind, so mistyped fields
 * become defaults. The lookups check that the element is an object, but the builders' direct
 * TryGetProperty calls do not, so those builders expect an object or nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>Build render models from the portable app state contract.</summary>
public static class StateJson
{
    /// <summary>
    /// Returns the value only when o is an object holding k as a JSON string; null, numbers or a
    /// non-object o give the fallback.
    /// </summary>
    static string Str(JsonElement o, string k, string or = "") => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : or;
    /// <summary>
    /// Only integral numbers that fit in a long count, so 2.5 fails TryGetInt64 and yields the
    /// fallback.
    /// </summary>
    static long Num(JsonElement o, string k, long or = 0) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : or;
    static double Dbl(JsonElement o, string k, double or) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : or;
    /// <summary>
    /// Only the literals true and false count; the string "true" gives the fallback.
    /// </summary>
    static bool Bool(JsonElement o, string k, bool or = false) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : or;
    /// <summary>
    /// Null unless the value is a JSON object, which lets callers pattern-match with is { }.
    /// </summary>
    static JsonElement? Obj(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    static List<string> Strings(JsonElement o, string k)
    {
        var r = new List<string>();
        // Non-string elements keep their raw JSON text, so [1, "a"] gives "1" and "a"; a missing
        // or non-array key gives an empty list.
        if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array) foreach (var e in a.EnumerateArray()) r.Add(e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ToString());
        return r;
    }

    // Top-level hex palette {name: "#rrggbb"}, lowercase hex digits only.
    public static Dictionary<string, uint> Palette(JsonElement? o)
    {
        var d = new Dictionary<string, uint>();
        // An absent palette gives an empty map; a present one must be an object, since
        // EnumerateObject throws on other kinds.
        if (!o.HasValue) return d;
        foreach (var p in o.Value.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.String) continue;
            var s = p.Value.GetString()!;
            // Needs '#' plus exactly six lowercase hex digits: "#1a2b3c" becomes 0x1A2B3C, while
            // "#1A2B3C" or "#abc" are skipped.
            if (s.Length == 7 && s[0] == '#' && s.Skip(1).All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                d[p.Name] = uint.Parse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        return d;
    }

    public static RenderTheme? Theme(JsonElement? t)
    {
        if (!t.HasValue) return null;
        var o = t.Value;
        double br = Dbl(o, "brightness", 1.0);
        // Any other id, including a missing one, still yields a theme named frosted with empty
        // palette and specs, keeping brightness, textHidden and keyGlyphs, which defaults to true.
        if (Str(o, "id") != "frosted") return new RenderTheme("frosted", new Dictionary<string, uint>(), br, Bool(o, "textHidden"), Bool(o, "keyGlyphs", true), new Dictionary<string, AgentSpec>());
        var specs = new Dictionary<string, AgentSpec>();
        // Non-object agent entries are skipped; each kept spec is keyed by its property name.
        if (Obj(o, "agents") is { } agents) foreach (var a in agents.EnumerateObject())
            if (a.Value.ValueKind == JsonValueKind.Object)
            {
                var g = a.Value;
                // Stays null unless attentionHue is a JSON number, so an absent hue differs from
                // zero.
                double? ah = g.TryGetProperty("attentionHue", out var av) && av.ValueKind == JsonValueKind.Number ? av.GetDouble() : null;
                var st = Palette(Obj(g, "states"));
                // An empty states palette is stored as null; missing baseHue, chroma and lightness
                // become 79.85, 1.0 and 0.0.
                specs[a.Name] = new AgentSpec(Dbl(g, "baseHue", 79.85), Dbl(g, "chroma", 1.0),
                    Dbl(g, "lightness", 0.0), Bool(g, "anchorAttention"), ah, st.Count == 0 ? null : st);
            }
        return new RenderTheme(Str(o, "id"), Palette(Obj(o, "palette")), br, Bool(o, "textHidden"), Bool(o, "keyGlyphs", true), specs);
    }

    public static SessionTile? Session(JsonElement? s)
    {
        if (!s.HasValue) return null;
        var o = s.Value;
        // Missing fields become empty, zero or false; only host becomes null when absent or not a
        // string.
        return new SessionTile(
            Str(o, "uid"), Str(o, "title"), Str(o, "agent"), Str(o, "provider"),
            Str(o, "status"), Str(o, "state"), Num(o, "sinceMs"), Bool(o, "timerActive"),
            Str(o, "tool"), Str(o, "toolKind"), Strings(o, "lines"), (int)Num(o, "subagents"),
            o.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null,
            Str(o, "model"), Num(o, "seed"));
    }

    // The `waitingNames` array gives the waiting names; `firstWaitingName`
    // is the one-name fallback when that array yields none.
    public static HubState? Hub(JsonElement? h)
    {
        if (!h.HasValue) return null;
        var o = h.Value;
        var counts = new Dictionary<string, int>();
        // Counts that are not numbers or do not fit an int are dropped.
        if (Obj(o, "counts") is { } c) foreach (var p in c.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var v)) counts[p.Name] = v;
        var waiting = new List<string>();
        // Only object entries add a name, and one without a name adds an empty string, which still
        // blocks the fallback below.
        if (o.TryGetProperty("waitingNames", out var wn) && wn.ValueKind == JsonValueKind.Array)
            foreach (var e in wn.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object) waiting.Add(Str(e, "name"));
        // An empty firstWaitingName is ignored, leaving the list empty.
        if (waiting.Count == 0 && o.TryGetProperty("firstWaitingName", out var fw)
            && fw.ValueKind == JsonValueKind.String && fw.GetString()!.Length > 0) waiting.Add(fw.GetString()!);
        // Null when waitingTarget is absent or not an object; an object without a name gives an
        // empty string.
        var waitingTarget = Obj(o, "waitingTarget") is { } wt ? Str(wt, "name", "") : null;
        // page defaults to 0 and pageCount to 1; the final flag is always false here.
        return new HubState(Str(o, "title"), Str(o, "state"), Str(o, "status"),
            (int)Num(o, "page"), (int)Num(o, "pageCount", 1), Str(o, "pageLabel"), counts,
            Strings(o, "pageStatuses"), Strings(o, "pageAgents"), Str(o, "leadAgent"), Strings(o, "lines"), Str(o, "exitLine"),
            waiting, waitingTarget, false);
    }

    public static GridState? Grid(JsonElement? g)
    {
        if (!g.HasValue) return null;
        var o = g.Value;
        var keys = new List<GridKey>();
        // Non-object key entries are skipped; a key without kind counts as an image.
        if (o.TryGetProperty("keys", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var e in a.EnumerateArray()) if (e.ValueKind == JsonValueKind.Object) keys.Add(new GridKey(Str(e, "kind", "image"), Str(e, "uid")));
        return new GridState(Str(o, "mode", "grid"), (int)Num(o, "page"), (int)Num(o, "pageCount", 1), keys);
    }

    public static RenderState State(JsonElement tree, long hostNowMs)
    {
        var sessions = new Dictionary<string, SessionTile>();
        // Sessions are keyed by property name, not by the tile's uid field, so the two can differ.
        if (Obj(tree, "sessions") is { } ss) foreach (var p in ss.EnumerateObject())
        {
            // Non-object values become null and are dropped, so Session never reads host from a
            // non-object.
            var tile = Session(p.Value.ValueKind == JsonValueKind.Object ? p.Value : null);
            if (tile is not null) sessions[p.Name] = tile;
        }
        // Theme, grid and hub come back null when their key is absent or not an object.
        return new RenderState(hostNowMs, Theme(Obj(tree, "theme")), Grid(Obj(tree, "grid")), sessions, Hub(Obj(tree, "hub")));
    }
}
