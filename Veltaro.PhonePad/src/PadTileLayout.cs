/*
 * Describes and validates the key geometry exchanged with the phone. The Pad and Rect factories
 * enforce the size ranges, and TryParse reads a request through those same factories, so any
 * parsed layout satisfies them. RequestObject writes the fields that TryParse reads. LayoutFields
 * gives the grid description for a layout record, and Size gives a key's pixel size, with key 8 as
 * the hub.
 */
using System;

namespace Veltaro.PhonePad;

/// The key geometry of the pad: a 3x3 grid of square keys, or a rectangle layout
/// of equal tiles plus one hub key (key 8) with its own size.
public readonly record struct PadTileLayout(
    PadTileKind Kind, int TileWidth, int TileHeight, int HubWidth, int HubHeight)
{
    /// <summary>
    /// A ready-made 3x3 pad using 236, one of the three sides that Pad accepts.
    /// </summary>
    public static PadTileLayout Pad236 { get; } =
        new PadTileLayout(PadTileKind.Pad3x3, 236, 236, 236, 236);

    /// A rectangle layout: tiles 96 to 1024 on each side, a hub 96 to 2048 wide
    /// and 48 to 512 tall; anything else is null.
    public static PadTileLayout? Rect(int tileWidth, int tileHeight, int hubWidth, int hubHeight)
    {
        if (tileWidth < 96 || tileWidth > 1024) { return null; }
        if (tileHeight < 96 || tileHeight > 1024) { return null; }
        if (hubWidth < 96 || hubWidth > 2048) { return null; }
        if (hubHeight < 48 || hubHeight > 512) { return null; }
        return new PadTileLayout(
            PadTileKind.Rect2x4, tileWidth, tileHeight, hubWidth, hubHeight);
    }

    /// A square 3x3 pad; only sides of 118, 236 and 354 are valid.
    public static PadTileLayout? Pad(int side)
    {
        if (side != 118 && side != 236 && side != 354) { return null; }
        return new PadTileLayout(PadTileKind.Pad3x3, side, side, side, side);
    }

    /// <summary>
    /// Example: 200-wide tiles with a 500-wide hub give 2 columns, and a 600-wide hub gives 4.
    /// </summary>
    public int RectColumns => HubWidth < 3 * TileWidth ? 2 : 4;

    /// The horizontal gap between tile columns, clamped to 0...32.
    public int RectGap
    {
        get
        {
            int horizontalCount = RectColumns - 1;
            // The spare hub width is split across the gaps: tiles of 200 with a hub of 860 over 4
            // columns give (860 - 800) / 3 = 20, and a hub of 500 over 2 columns gives 100,
            // clamped to 32; the divisor is never zero because there are always 2 or 4 columns.
            return Math.Min(32, Math.Max(0, (HubWidth - RectColumns * TileWidth) / horizontalCount));
        }
    }

    public static bool TryParse(JObj obj, out PadTileLayout layout)
    {
        layout = default;
        if (obj.Get("layout") is not JStr layoutToken) { return false; }
        PadTileKind? kind = PadTileKinds.FromName(layoutToken.Value);
        if (!kind.HasValue) { return false; }
        if (!Number16(obj, "tileWidth", out int tw) || !Number16(obj, "tileHeight", out int th)
            || !Number16(obj, "hubWidth", out int hw) || !Number16(obj, "hubHeight", out int hh))
        {
            return false;
        }
        // A 3x3 request must repeat one valid side in all four fields, and any other kind goes
        // through Rect's ranges.
        PadTileLayout? parsed = kind == PadTileKind.Pad3x3
            ? (tw == th && th == hw && hw == hh ? Pad(tw) : null)
            : Rect(tw, th, hw, hh);
        if (!parsed.HasValue) { return false; }
        layout = parsed.Value;
        return true;
    }

    public JObj RequestObject()
    {
        return J.O(new (string, JVal)[]
        {
            ("layout", J.S(PadTileKinds.RawName(Kind))),
            ("tileWidth", J.N((ulong)TileWidth)), ("tileHeight", J.N((ulong)TileHeight)),
            ("hubWidth", J.N((ulong)HubWidth)), ("hubHeight", J.N((ulong)HubHeight)),
        });
    }

    public (int Width, int Height) Size(int key)
    {
        // Key 8 is the hub; in a 3x3 pad the hub size equals the tile size, so every key gets the
        // same side.
        return key == 8 ? (HubWidth, HubHeight) : (TileWidth, TileHeight);
    }

    public JObj LayoutFields()
    {
        // Non-3x3 layouts are described as 4 rows by 2 columns plus a nine-tile count and the hub
        // size, while the 3x3 form carries only its grid and key size.
        return Kind != PadTileKind.Pad3x3
            ? J.O(new (string, JVal)[]
            {
                ("rows", J.N(4)), ("columns", J.N(2)),
                ("keyWidth", J.N((ulong)TileWidth)), ("keyHeight", J.N((ulong)TileHeight)),
                ("layout", J.S(PadTileKinds.RawName(Kind))),
                ("hubWidth", J.N((ulong)HubWidth)), ("hubHeight", J.N((ulong)HubHeight)),
                ("tiles", J.N(9)),
            })
            : J.O(new (string, JVal)[]
            {
                ("rows", J.N(3)), ("columns", J.N(3)),
                ("keyWidth", J.N((ulong)TileWidth)), ("keyHeight", J.N((ulong)TileHeight)),
            });
    }

    internal static bool Number16(JObj obj, string key, out int value)
    {
        value = 0;
        ulong? number = PadJson.Number(obj.Get(key));
        // Only values that PadJson.Number reads as a number up to 65535 pass, so a missing or
        // non-numeric field fails.
        if (number is not ulong n || n > 65535)
        {
            return false;
        }
        value = (int)n;
        return true;
    }
}
