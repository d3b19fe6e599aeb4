/*
 * Turns one adapter registration body into an agent descriptor, its URL schemes, a warning list
 * and an optional icon spec. Parse reads the fields in a fixed order: name, shortName, palette and
 * its states, glyph, version, homepage, urlSchemes, capabilities, tapBehavior and icon. The first
 * invalid field stops it with a 422 AdapterFailure that carries the field path. Capabilities start
 * from a fixed base set and grow from urlSchemes, capabilities and tapBehavior, so tapBehavior is
 * checked only after capabilities are known.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>Validates one registration body - a pure function of (body, kind),
/// so it is testable without the registry. Every failure names a field;
/// unknown fields become warnings.</summary>
internal sealed class Registration
{
    public required AgentDescriptor Descriptor;
    public required List<string> UrlSchemes;
    /// <summary>
    /// Filled in parse order: top-level unknown keys, then palette keys, state-hue notes, glyph
    /// keys, icon keys and the appBundleId note; each group of unknown keys is sorted ordinally.
    /// </summary>
    public required List<string> Warnings;
    /// <summary>
    /// Stays null when the body has no icon key or icon is a literal null.
    /// </summary>
    public AdapterIconSpec Icon;

    /// <summary>
    /// Top-level keys that are read; any other key yields a warning rather than a failure.
    /// </summary>
    static readonly HashSet<string> Known = new()
    {
        "name", "shortName", "palette", "glyph", "version", "homepage",
        "urlSchemes", "capabilities", "tapBehavior", "icon",
    };

    public static Registration Parse(
        IReadOnlyDictionary<string, JsonValue> body, AgentKind id)
    {
        // Keys are quoted through AdapterFields.Key, so a warning shows a clipped key with its
        // invisible scalars stripped.
        var notes = body.Keys.Where(k => !Known.Contains(k))
            .OrderBy(k => k, StringComparer.Ordinal)
            .Select(k => $"unknown field '{AdapterFields.Key(k)}' ignored").ToList();
        // Text returns the display form, so the stored name has bidi controls removed and other
        // control scalars turned into spaces.
        string name = AdapterFields.Text(body.GetValueOrDefault("name"),
            "name", 1, 32, required: true);
        // If shortName is absent, the first 12 text elements of the name are used. A literal null
        // still fails, because its Str is null and String then throws.
        string shortName = AdapterFields.Text(body.GetValueOrDefault("shortName"),
            "shortName", 1, 12) ?? Prefix(name, 12);
        // A missing palette, or one that is not an object, fails here before any palette key is
        // read.
        var pal = body.GetValueOrDefault("palette")?.Obj
            ?? throw new AdapterFailure(422, "invalid_field",
                "palette: an object with baseHue is required", "palette");
        foreach (string k in pal.Keys.Where(k => k != "baseHue" && k != "chroma"
            && k != "lightness" && k != "attentionHue" && k != "states")
            .OrderBy(k => k, StringComparer.Ordinal))
            notes.Add($"unknown field 'palette.{AdapterFields.Key(k)}' ignored");
        // The upper bound is exclusive: 359.9 passes, but 360 fails because it is the same hue as
        // 0.
        double baseHue = AdapterFields.Number(pal.GetValueOrDefault("baseHue"),
            "palette.baseHue", 0, below: 360)
            ?? throw new AdapterFailure(422, "invalid_field", "palette.baseHue: required", "palette.baseHue");
        // An absent chroma defaults to 1 and an absent lightness to 0. Present values must fall in
        // 0.5..1.3 and -0.05..0.05.
        double chroma = AdapterFields.Number(pal.GetValueOrDefault("chroma"),
            "palette.chroma", 0.5, 1.3) ?? 1;
        double lightness = AdapterFields.Number(pal.GetValueOrDefault("lightness"),
            "palette.lightness", -0.05, 0.05) ?? 0;
        double? attentionHue = AdapterFields.Number(pal.GetValueOrDefault("attentionHue"),
            "palette.attentionHue", 0, below: 360);
        Dictionary<SessionActivity, uint> states = null;
        // An absent or null states key leaves States null.
        if (pal.TryGetValue("states", out var sv) && sv.Tag != JsonValue.TagKind.Null)
        {
            var st = sv.Obj;
            // A states value that is not an object, or has 0 or more than 10 keys, fails as a
            // whole.
            if (st == null || st.Count < 1 || st.Count > 10)
                throw new AdapterFailure(422, "invalid_field",
                    "palette.states: an object of 1 to 10 state colours is required",
                    "palette.states");
            states = new();
            // Sorted key order makes both the first reported failure and the order of hue warnings
            // deterministic.
            foreach (string sk in st.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                string p = "palette.states." + sk;
                // A key must name a known activity and that activity must be in
                // EditableStateActivities.
                if (ExternalAdapterSource.ActivityFromName(sk) is not SessionActivity a
                    || !AdapterPaletteSpec.EditableStateActivities.Contains(a))
                    throw new AdapterFailure(422, "invalid_field",
                        p + ": not an editable state", p);
                string h = st[sk].Str;
                // The c >= 128 test runs before the byte cast. A wider char cast to byte keeps
                // only its low 8 bits and could pass IsHex. "#1A2b3C" passes; "1A2b3C" or "#12345"
                // fails.
                if (h == null || h.Length != 7 || h[0] != '#'
                    || h.Skip(1).Any(c => c >= 128
                        || !ExternalAdapterSource.IsHex((byte)c)))
                    throw new AdapterFailure(422, "invalid_field",
                        p + ": a #rrggbb colour is required", p);
                // The hex digits parse to a packed 24-bit value: "#ff8000" becomes 0xFF8000.
                states[a] = uint.Parse(h.AsSpan(1),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
                // A state colour close in hue to the error hue only adds a warning; registration
                // still succeeds.
                double stateHue = OkLabMath.Lch(states[a]).h;
                if (Math.Abs(AdapterPaletteSpec.Arc(stateHue, 30.9)) < 15)
                    notes.Add($"state '{sk}' hue {stateHue.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture)} is within 15° of the error hue (30.9°), so it can be hard to tell apart from Error");
            }
        }
        var pp = new AdapterPaletteSpec
        {
            BaseHue = baseHue, Chroma = chroma, Lightness = lightness,
            AttentionHue = attentionHue, States = states,
        };

        // Default glyph: no symbol, with a monogram of the name's first two text elements.
        var glyph = new AgentGlyph(null, Prefix(name, 2));
        if (body.TryGetValue("glyph", out var gv))
        {
            var g = gv.Obj;
            // A glyph object holding only unknown keys passes. It adds warnings and keeps the
            // default glyph.
            if (g == null || g.Count == 0)
                throw new AdapterFailure(422, "invalid_field",
                    "glyph: an object with symbol or monogram", "glyph");
            foreach (string k in g.Keys.Where(k => k != "symbol" && k != "monogram")
                .OrderBy(k => k, StringComparer.Ordinal))
                notes.Add($"unknown field 'glyph.{AdapterFields.Key(k)}' ignored");
            // The symbol may hold only lowercase ASCII letters, digits and dots, and 1 to 64 of
            // them.
            if (AdapterFields.String(g.GetValueOrDefault("symbol"), "glyph.symbol", 1, 64) is string sym)
            {
                if (!sym.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.'))
                    throw new AdapterFailure(422, "invalid_field",
                        "glyph.symbol: a-z 0-9 and dots only", "glyph.symbol");
                glyph = glyph with { Symbol = sym };
            }
            // A monogram of 1 to 2 visible characters replaces the default one.
            if (AdapterFields.Text(g.GetValueOrDefault("monogram"),
                "glyph.monogram", 1, 2) is string mono)
                glyph = glyph with { Monogram = mono };
        }
        // The version may be empty; when absent it becomes "".
        string version = AdapterFields.Text(body.GetValueOrDefault("version"),
            "version", 0, 32) ?? "";
        string homepage = null;
        if (AdapterFields.String(body.GetValueOrDefault("homepage"),
            "homepage", 1, 512) is string hp)
        {
            if (!hp.StartsWith("https://", StringComparison.Ordinal)
                || !Uri.TryCreate(hp, UriKind.Absolute, out var uri)
                || string.IsNullOrEmpty(uri.Host))
                throw new AdapterFailure(422, "invalid_field",
                    "homepage: an https:// URL", "homepage");
            homepage = hp;
        }
        var schemes = new List<string>();
        if (body.TryGetValue("urlSchemes", out var us))
        {
            var arr = us.Arr;
            // An empty array is accepted; it leaves no schemes, so DeepLink is not added.
            if (arr == null || arr.Length > 4)
                throw new AdapterFailure(422, "invalid_field",
                    "urlSchemes: at most 4 schemes", "urlSchemes");
            foreach (var item in arr)
            {
                string s = item.Str;
                // One bad entry fails the whole list: bad syntax, a refused scheme, or a repeat of
                // an earlier entry.
                if (s == null || !IsScheme(s)
                    || ExternalAdapterSource.RefusedSchemes.Contains(s) || schemes.Contains(s))
                    throw new AdapterFailure(422, "invalid_field",
                        "urlSchemes: lowercase, unique, not file/javascript/data/veltaro", "urlSchemes");
                schemes.Add(s);
            }
        }
        // Base capabilities given to every adapter registered here; DeepLink is added only when at
        // least one scheme was given.
        AgentCapabilities caps = AgentCapabilities.LiveText
            | AgentCapabilities.PermissionState | AgentCapabilities.HostAppActivation
            | AgentCapabilities.RemoteHosts;
        if (schemes.Count > 0) caps |= AgentCapabilities.DeepLink;
        if (body.TryGetValue("capabilities", out var cv))
        {
            var arr = cv.Arr;
            // At most three entries. The switch below fails any name other than tap, approvals or
            // questions.
            if (arr == null || arr.Length > 3)
                throw new AdapterFailure(422, "invalid_field",
                    "capabilities: up to three names", "capabilities");
            var seen = new HashSet<string>();
            foreach (var item in arr)
            {
                string s = item.Str;
                // seen.Add returns false on a repeat, so ["tap","tap"] fails here.
                if (s == null || !seen.Add(s))
                    throw new AdapterFailure(422, "invalid_field",
                        "capabilities: unique names required", "capabilities");
                caps |= s switch
                {
                    "tap" => AgentCapabilities.TapEvents,
                    "approvals" => AgentCapabilities.KeypadApprovals,
                    "questions" => AgentCapabilities.KeypadQuestions,
                    _ => throw new AdapterFailure(422, "invalid_field",
                        "unknown capability", "capabilities"),
                };
            }
        }
        if (AdapterFields.String(body.GetValueOrDefault("tapBehavior"),
            "tapBehavior", 1, 16) is string tap)
        {
            // Valid only when "tap" was in capabilities, which is why capabilities are parsed
            // first. "alsoOpen" adds no flag; "eventOnly" adds TapEventOnly.
            if (tap is not ("alsoOpen" or "eventOnly") || (caps & AgentCapabilities.TapEvents) == 0)
                throw new AdapterFailure(422, "invalid_field",
                    "tapBehavior requires tap capability and alsoOpen/eventOnly", "tapBehavior");
            if (tap == "eventOnly") caps |= AgentCapabilities.TapEventOnly;
        }
        AdapterIconSpec icon = null;
        if (body.TryGetValue("icon", out var iv) && iv.Tag != JsonValue.TagKind.Null)
        {
            var o = iv.Obj ?? throw new AdapterFailure(422, "invalid_field",
                "icon: an object or null is required", "icon");
            foreach (string k in o.Keys.Where(k => k != "png" && k != "appBundleId")
                .OrderBy(k => k, StringComparer.Ordinal))
                notes.Add($"unknown field 'icon.{AdapterFields.Key(k)}' ignored");
            // At least one of png or appBundleId must be present; both may be.
            if (!o.ContainsKey("png") && !o.ContainsKey("appBundleId"))
                throw new AdapterFailure(422, "invalid_field",
                    "icon: png or appBundleId is required", "icon");
            string png = null;
            if (o.TryGetValue("png", out var pv))
            {
                // Here png is only checked to be a string; it goes unchanged to
                // AdapterIconNormalizer.Normalize.
                if (pv.Str == null)
                    throw new AdapterFailure(422, "invalid_field",
                        "icon.png: a base64 string is required", "icon.png");
                png = pv.Str;
            }
            string appId = null;
            if (o.TryGetValue("appBundleId", out var av))
            {
                // ASCII only, so the byte counts equal the length: 3 to 128. The pattern needs at
                // least one dot, so "com.example.app" passes and "app" fails.
                if (av.Str is not string ab || ab.Length == 0
                    || Encoding.UTF8.GetByteCount(ab) < 3
                    || Encoding.UTF8.GetByteCount(ab) > 128
                    || !ab.All(c => c < 128)
                    || !System.Text.RegularExpressions.Regex.IsMatch(ab,
                        @"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                    throw new AdapterFailure(422, "invalid_field",
                        "icon.appBundleId: a reverse-DNS bundle identifier is required",
                        "icon.appBundleId");
                appId = ab;
            }
            icon = AdapterIconNormalizer.Normalize(png, appId);
            // An appBundleId sent without a png still registers, but adds this warning.
            if (appId != null && png == null)
                notes.Add("icon.appBundleId is ignored on Windows; send icon.png to show an icon on every platform");
        }

        // Origin is always External for descriptors built here.
        var desc = new AgentDescriptor
        {
            Id = id, DisplayName = name, ShortName = shortName,
            Palette = pp, Glyph = glyph, Version = version,
            Origin = AgentOrigin.External, Capabilities = caps, Homepage = homepage,
        };
        return new Registration
        {
            Descriptor = desc, UrlSchemes = schemes,
            Warnings = notes, Icon = icon,
        };
    }

    /// <summary>
    /// Counts text elements, not chars, so a combining sequence or surrogate pair is never split. A
    /// string shorter than n comes back whole: Prefix("Ab", 12) is "Ab".
    /// </summary>
    static string Prefix(string s, int n)
    {
        var it = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        var b = new StringBuilder();
        for (int i = 0; i < n && it.MoveNext(); i++) b.Append(it.GetTextElement());
        return b.ToString();
    }

    /// <summary>RFC 3986 scheme syntax restricted to lowercase: a-z, then
    /// a-z 0-9 "+" "-" "."; 1 to 32 characters.</summary>
    public static bool IsScheme(string s) =>
        s.Length is >= 1 and <= 32 && s[0] is >= 'a' and <= 'z'
        && s.Skip(1).All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9'
            or '+' or '-' or '.');
}
