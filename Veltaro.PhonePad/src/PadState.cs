/*
 * Negotiates which parts of the pad the phone draws from a streamed state model, and turns model
 * changes into diff ops. PadRenderCaps.TryCreate validates the phone's advertised caps against
 * PadStateLimits. AgreedVersion, StreamedSurfaces and Native then intersect those caps with the
 * host's own lists to decide per key whether drawing is native. PadStateDiff produces set, remove
 * and append ops between two models. PadStateApplier replays such ops and fails the whole batch on
 * the first op it cannot apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltaro.PhonePad;

/// <summary>
/// Host-side bounds and vocabularies that a phone's advertised caps are checked and intersected
/// against.
/// </summary>
public static class PadStateLimits
{
    /// <summary>
    /// The ceiling that a larger advertised maxStateBytes is clamped to (256 KiB), and the default
    /// when caps are constructed directly.
    /// </summary>
    public const int MaxRecordBytes = 262144;
    /// <summary>
    /// The smallest maxStateBytes a phone may advertise, and the value used when it advertises
    /// none.
    /// </summary>
    public const int MinRecordBytes = 16384;
    public const double MaxDeltasPerSecond = 10d;

    /// <summary>
    /// The versions the host speaks; AgreedVersion only picks a phone version found here.
    /// </summary>
    public static readonly ulong[] StateVersions = { 1 };
    public static readonly HashSet<string> Surfaces = new HashSet<string>
    {
        "tile", "hub", "focusHeader", "focusText", "approval", "question", "exit", "topic",
        "topicHub", "notice",
    };
    /// <summary>
    /// Surfaces whose native drawing also requires a native theme; see Native.
    /// </summary>
    public static readonly HashSet<string> ThemedSurfaces = new HashSet<string>
    {
        "tile", "hub", "focusHeader", "exit", "topic", "topicHub",
    };
    public static readonly HashSet<string> NativeThemes = new HashSet<string> { "frosted" };
}

public static class PadRenderModes
{
    public static string RawName(PadRenderMode mode)
    {
        return mode == PadRenderMode.Phone ? "phone" : "mac";
    }

    /// <summary>
    /// The match is exact and case-sensitive; any other name, including null, gives null so that
    /// TryCreate rejects the message.
    /// </summary>
    public static PadRenderMode? FromName(string name)
    {
        switch (name)
        {
            case "phone": return PadRenderMode.Phone;
            case "mac": return PadRenderMode.Mac;
            default: return null;
        }
    }
}

/// What the phone's renderer speaks: render mode, state versions, surfaces,
/// themes and the largest state record it accepts.
public sealed class PadRenderCaps
{
    public PadRenderMode Mode { get; set; }
    public ulong[] StateVersions { get; }
    public HashSet<string> Surfaces { get; }
    public HashSet<string> Themes { get; }
    public int MaxStateBytes { get; }

    public PadRenderCaps(
        PadRenderMode mode, ulong[] stateVersions, HashSet<string> surfaces,
        HashSet<string> themes, int maxStateBytes = PadStateLimits.MaxRecordBytes)
    {
        Mode = mode;
        // A null version list falls back to version 1 alone, while surfaces and themes are stored
        // as passed.
        StateVersions = stateVersions ?? new ulong[] { 1 };
        Surfaces = surfaces;
        Themes = themes;
        MaxStateBytes = maxStateBytes;
    }

    /// Returns null for a malformed message: a missing or unknown mode, other than
    /// 1 to 8 nonzero versions, a string list of more than 32 entries or an entry
    /// outside 1 to 64 UTF-8 bytes, or a byte limit below the minimum. A larger
    /// byte limit is clamped to the maximum.
    public static PadRenderCaps TryCreate(JObj obj)
    {
        if (obj.Get("mode") is not JStr modeToken) { return null; }
        PadRenderMode? mode = PadRenderModes.FromName(modeToken.Value);
        if (!mode.HasValue) { return null; }
        // The count is checked before any item is read, so an empty list or nine or more versions
        // reject.
        if (obj.Get("stateVersions") is not JArr rawVersions
            || rawVersions.Count < 1 || rawVersions.Count > 8)
        {
            return null;
        }
        var versions = new List<ulong>();
        foreach (JVal version in rawVersions.Items)
        {
            ulong? number = PadJson.Number(version);
            // A non-number or a zero version rejects the whole message; duplicate versions are
            // kept.
            if (number is not ulong value || value == 0) { return null; }
            versions.Add(value);
        }
        HashSet<string> surfaces = Strings("surfaces");
        HashSet<string> themes = Strings("themes");
        // An absent list gives an empty set, but a present malformed list gives null and rejects.
        if (surfaces == null || themes == null) { return null; }
        // A phone that omits maxStateBytes is held to the minimum, not the maximum.
        int maxBytes = PadStateLimits.MinRecordBytes;
        if (obj.TryGetValue("maxStateBytes", out JVal maxValue))
        {
            ulong? number = PadJson.Number(maxValue);
            if (number is not ulong value || value < PadStateLimits.MinRecordBytes)
            {
                return null;
            }
            // Clamping happens before the int cast, so a huge value such as 1000000 becomes 262144
            // instead of overflowing.
            maxBytes = (int)Math.Min(value, PadStateLimits.MaxRecordBytes);
        }
        return new PadRenderCaps(mode.Value, versions.ToArray(), surfaces, themes, maxBytes);

        HashSet<string> Strings(string key)
        {
            if (!obj.TryGetValue(key, out JVal value)) { return new HashSet<string>(); }
            if (value is not JArr array || array.Count > 32) { return null; }
            var result = new HashSet<string>();
            foreach (JVal entry in array.Items)
            {
                if (entry is not JStr token) { return null; }
                // Length is counted in UTF-8 bytes, so an entry of 22 three-byte characters
                // measures 66 bytes and is rejected.
                int length = Encoding.UTF8.GetByteCount(token.Value);
                if (length < 1 || length > 64) { return null; }
                // Duplicate strings collapse into one entry.
                result.Add(token.Value);
            }
            return result;
        }
    }

    /// <summary>
    /// Writes the fields TryCreate reads; the string sets are sorted ordinally so the output does
    /// not depend on hash order.
    /// </summary>
    public JObj ToObject()
    {
        return J.O(new (string, JVal)[]
        {
            ("mode", J.S(PadRenderModes.RawName(Mode))),
            ("stateVersions", VersionsArray(StateVersions)),
            ("surfaces", StringsArray(Surfaces)),
            ("themes", StringsArray(Themes)),
            ("maxStateBytes", J.N((ulong)MaxStateBytes)),
        });
    }

    /// The highest version both this phone and the host speak, or null.
    public ulong? AgreedVersion()
    {
        // Takes the highest version both sides share; for example, phone versions [3, 1, 2]
        // against host {1} give 1, and no overlap gives null.
        ulong? agreed = null;
        foreach (ulong version in StateVersions)
        {
            if (Array.IndexOf(PadStateLimits.StateVersions, version) >= 0
                && (!agreed.HasValue || version > agreed.Value))
            {
                agreed = version;
            }
        }
        return agreed;
    }

    /// The surface names this phone both advertised and the host knows.
    public HashSet<string> StreamedSurfaces()
    {
        return new HashSet<string>(Surfaces.Where(s => PadStateLimits.Surfaces.Contains(s)));
    }

    /// Which of the nine keys the phone draws from the model itself. A placeholder
    /// key is native only when at least one other key is bound and all bound keys
    /// are native. Other render modes and incompatible caps draw nothing natively.
    public bool[] Native(string[] keys, string theme)
    {
        // A non-phone mode, no agreed version or a key list that is not nine long makes every key
        // non-native.
        if (Mode != PadRenderMode.Phone || !AgreedVersion().HasValue || keys.Length != 9)
        {
            return new bool[9];
        }
        HashSet<string> streamed = StreamedSurfaces();
        // A surface counts as drawn only if it is streamed; a themed surface additionally needs a
        // theme that the phone advertised and that is on the host's native list.
        bool Drawn(string surface)
        {
            if (!streamed.Contains(surface)) { return false; }
            if (!PadStateLimits.ThemedSurfaces.Contains(surface)) { return true; }
            return Themes.Contains(theme) && PadStateLimits.NativeThemes.Contains(theme);
        }
        var result = new bool[9];
        for (int key = 0; key < 9; key++)
        {
            result[key] = keys[key] != null && Drawn(keys[key]);
        }
        // Collects the bound keys that are not placeholders, which decide the placeholder outcome.
        var real = new List<int>();
        for (int key = 0; key < 9; key++)
        {
            if (keys[key] != null && keys[key] != "placeholder") { real.Add(key); }
        }
        // Example: keys tile, tile, placeholder with the rest null and tile drawn give real = {0,
        // 1}, so the placeholder is native; if no real key is bound, it is not.
        bool placeholderNative = real.Count > 0;
        foreach (int key in real)
        {
            placeholderNative = placeholderNative && result[key];
        }
        for (int key = 0; key < 9; key++)
        {
            // This overrides the value set in the first loop, where placeholder, not being a known
            // surface, was false.
            if (keys[key] == "placeholder") { result[key] = placeholderNative; }
        }
        return result;
    }

    /// <summary>
    /// Versions keep their stored order, unlike the sorted string sets.
    /// </summary>
    private static JArr VersionsArray(ulong[] versions)
    {
        var output = new JArr();
        foreach (ulong version in versions) { output.Add(J.N(version)); }
        return output;
    }

    private static JArr StringsArray(HashSet<string> values)
    {
        var output = new JArr();
        foreach (string value in values.OrderBy(s => s, StringComparer.Ordinal))
        {
            output.Add(J.S(value));
        }
        return output;
    }
}

/// Structural diff of two state models as `set`, `remove` and `append` ops; a
/// path is an array of object keys and array indices. Arrays of equal length are
/// compared element by element, other changed arrays are set whole, and a string
/// that extends a non-empty old one becomes a suffix-only `append`.
public static class PadStateDiff
{
    /// Returns the ops that turn the old model into the new one; empty when equal.
    public static List<JObj> Ops(JObj oldModel, JObj newModel)
    {
        var ops = new List<JObj>();
        ObjectDiff(oldModel, newModel, new List<JVal>(), ops);
        return ops;
    }

    private static void ObjectDiff(
        JObj oldModel, JObj newModel, List<JVal> path, List<JObj> ops)
    {
        // Removals come first and keys are visited in ordinal order, so the same two models always
        // produce the same op list.
        foreach (string key in oldModel.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!newModel.ContainsKey(key))
            {
                ops.Add(Op("remove", Path(path, J.S(key)), null));
            }
        }
        foreach (string key in newModel.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            JVal value = newModel.Get(key);
            if (!oldModel.TryGetValue(key, out JVal oldValue))
            {
                // A key that is new is set whole, even when its value is an object.
                ops.Add(Op("set", Path(path, J.S(key)), value));
                continue;
            }
            Diff(oldValue, value, Path(path, J.S(key)), ops);
        }
    }

    private static void Diff(JVal old, JVal @new, List<JVal> path, List<JObj> ops)
    {
        // Equal values emit nothing, which also stops the recursion at unchanged subtrees.
        if (PadJson.Equal(old, @new)) { return; }
        if (old is JObj oldObj && @new is JObj newObj)
        {
            ObjectDiff(oldObj, newObj, path, ops);
            return;
        }
        // Example: going from [a, b] to [a, c] yields one set at index 1, while going from [a] to
        // [a, b] sets the whole array.
        if (old is JArr oldArr && @new is JArr newArr && oldArr.Count == newArr.Count)
        {
            for (int index = 0; index < newArr.Count; index++)
            {
                Diff(oldArr[index], newArr[index], Path(path, J.N((ulong)index)), ops);
            }
            return;
        }
        // Example: "ab" to "abc" gives append "c"; an empty old string fails this test and takes
        // the set path, and equal strings have already returned, so a suffix is never empty.
        if (old is JStr oldStr && @new is JStr newStr
            && oldStr.Value.Length > 0 && newStr.Value.StartsWith(oldStr.Value, StringComparison.Ordinal))
        {
            ops.Add(Op("append", path, J.S(newStr.Value.Substring(oldStr.Value.Length))));
            return;
        }
        // This catches type changes, arrays of different length and strings that do not extend the
        // old value.
        ops.Add(Op("set", path, @new));
    }

    private static JObj Op(string name, List<JVal> path, JVal value)
    {
        var obj = new JObj();
        obj.Set("op", J.S(name));
        var pointer = new JArr();
        foreach (JVal element in path) { pointer.Add(element); }
        obj.Set("path", pointer);
        // Remove ops are written with no value field.
        if (value != null) { obj.Set("value", value); }
        return obj;
    }

    private static List<JVal> Path(List<JVal> path, JVal element)
    {
        // Each level gets a fresh list, so sibling paths never share one list.
        return new List<JVal>(path) { element };
    }
}

/// Applies diff ops to a copy of a state model: any unknown op, unknown path, or
/// type mismatch fails the whole frame, so the caller keeps the last good state
/// rather than admitting a half-applied one.
public static class PadStateApplier
{
    /// Returns a new model; `state` itself is never mutated.
    public static JObj Apply(List<JObj> ops, JObj state)
    {
        // Ops are applied in order to the clone, each one seeing the result of those before it.
        JObj result = state.Clone();
        foreach (JObj op in ops)
        {
            // Every op needs a string name and a non-empty path, because an empty path names no
            // field.
            if (op.Get("op") is not JStr name || op.Get("path") is not JArr path || path.Count == 0)
            {
                throw new PadException(PadFailureKind.ProtocolViolation, "badOp");
            }
            // A missing value stays null; set and append reject it below, and remove ignores it.
            JVal value = op.TryGetValue("value", out JVal found) ? found : null;
            if (ApplyAt(name.Value, value, path.Items, 0, result) is not JObj applied)
            {
                throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
            }
            result = applied;
        }
        return result;
    }

    private static JVal ApplyAt(
        string name, JVal value, IReadOnlyList<JVal> path, int at, JVal node)
    {
        // Each call consumes one path element: string keys index objects and numbers index arrays,
        // and any other pairing is badPath.
        JVal element = path[at];
        bool terminal = at == path.Count - 1;
        if (node is JObj obj && element is JStr key)
        {
            if (terminal)
            {
                switch (name)
                {
                    case "set":
                        if (value == null) { throw new PadException(PadFailureKind.ProtocolViolation, "badOp"); }
                        obj.Set(key.Value, value);
                        break;
                    case "remove":
                        // Removing a key that is absent fails instead of being ignored.
                        if (!obj.Remove(key.Value))
                        {
                            throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
                        }
                        break;
                    case "append":
                        // Append needs an existing string field and never creates one.
                        if (obj.Get(key.Value) is not JStr old || value is not JStr suffix)
                        {
                            throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
                        }
                        obj.Set(key.Value, J.S(old.Value + suffix.Value));
                        break;
                    default:
                        throw new PadException(PadFailureKind.ProtocolViolation, "badOp");
                }
                return obj;
            }
            JVal child = obj.Get(key.Value);
            // Intermediate keys must already exist, because the applier never creates parent
            // nodes.
            if (child == null)
            {
                throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
            }
            obj.Set(key.Value, ApplyAt(name, value, path, at + 1, child));
            return obj;
        }
        // An index above int.MaxValue is not matched here and falls through to badPath.
        if (node is JArr arr && PadJson.Number(element) is ulong number && number <= int.MaxValue)
        {
            int index = (int)number;
            // Only existing slots can be addressed, so arrays never grow; a length change arrives
            // from the diff as a set of the whole array.
            if (index >= arr.Count)
            {
                throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
            }
            if (terminal)
            {
                // Arrays have no remove case, so a remove at an index fails as badOp.
                switch (name)
                {
                    case "set":
                        if (value == null) { throw new PadException(PadFailureKind.ProtocolViolation, "badOp"); }
                        arr.Set(index, value);
                        break;
                    case "append":
                        if (arr[index] is not JStr old || value is not JStr suffix)
                        {
                            throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
                        }
                        arr.Set(index, J.S(old.Value + suffix.Value));
                        break;
                    default:
                        throw new PadException(PadFailureKind.ProtocolViolation, "badOp");
                }
                return arr;
            }
            arr.Set(index, ApplyAt(name, value, path, at + 1, arr[index]));
            return arr;
        }
        throw new PadException(PadFailureKind.ProtocolViolation, "badPath");
    }
}
