using System.Globalization;

namespace Veltaro.Sessions;

/// <summary>The four shared-policy state colours — the defaults before any customisation,
/// and what colour keys mode shows on every session's dot.</summary>
public sealed record StateColours(uint Done, uint Working, uint Waiting, uint Idle)
{
    public static readonly StateColours Defaults = new(
        Done: 0x22C55E,
        Working: 0xEAB308,
        Waiting: 0xEF4444,
        Idle: 0x6B7280);

    /// The policy keys in wire order — the payload's state_colours object.
    public static readonly string[] Keys = ["done", "working", "waiting", "idle"];

    /// The overrides stored in preferences, falling back to shipped defaults per key.
    public static StateColours FromStored(IReadOnlyDictionary<string, string> stored)
    {
        // A missing key or an unparsable stored string falls back per key, so one bad entry never
        // resets the others.
        uint Read(string key, uint fallback) =>
            stored is not null && stored.TryGetValue(key, out var value) &&
            Parse(value) is { } parsed ? parsed : fallback;

        var defaults = Defaults;
        return new StateColours(
            Read("done", defaults.Done),
            Read("working", defaults.Working),
            Read("waiting", defaults.Waiting),
            Read("idle", defaults.Idle));
    }

    /// The hex strings stored in preferences; defaults are the shipped colours.
    public IReadOnlyDictionary<string, string> Stored => new Dictionary<string, string>
    {
        ["done"] = Format(Done),
        ["working"] = Format(Working),
        ["waiting"] = Format(Waiting),
        ["idle"] = Format(Idle),
    };

    /// Keying by policy key, for raw text lookups.
    public uint? this[string key] => key switch
    {
        "done" => Done,
        "working" => Working,
        "waiting" => Waiting,
        "idle" => Idle,
        _ => null,
    };

    /// '#'-prefixed hex parse. Rejects malformed input; never throws.
    public static uint? Parse(string text)
    {
        // Only the six-digit form is accepted, so "#fff" or "#RRGGBBAA" yields null rather than a
        // partial value.
        if (text is not { Length: 7 } || text[0] != '#')
        {
            return null;
        }
        uint value = 0;
        foreach (var c in text.Skip(1))
        {
            var digit = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'A' and <= 'F' => c - 'A' + 10,
                >= 'a' and <= 'f' => c - 'a' + 10,
                _ => -1,
            };
            if (digit < 0)
            {
                return null;
            }
            // Six hex digits fill 24 bits, so the shift cannot overflow a uint; "#22c55e" gives
            // 0x22C55E.
            value = (value << 4) | (uint)digit;
        }
        return value;
    }

    /// <summary>
    /// Masking to 24 bits drops any alpha byte so the output always round-trips through Parse.
    /// </summary>
    public static string Format(uint colour) => "#" + (colour & 0xFFFFFFu).ToString("x6", CultureInfo.InvariantCulture);
}
