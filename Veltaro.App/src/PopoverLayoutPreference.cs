namespace Veltaro.App;

public static class PopoverDismissal
{
    /// <summary>
    /// An overlay window stays open when focus moves elsewhere, whatever the setting says.
    /// </summary>
    public static bool ClosesOnDeactivate(bool hideOnClickElsewhere, bool overlay) =>
        hideOnClickElsewhere && !overlay;
}

/// <summary>
/// Which layout the tray window shows. Pure, so it stays testable on its own.
/// </summary>
public static class PopoverLayoutPreference
{
    // The picker's choices: the tag that is stored and the label that is shown.
    public static readonly (string Tag, string Label)[] Choices =
    [
        ("automatic", "Automatic"),
        ("keypad", "Keypad 3×3"),
        ("portrait", "Vertical 2×4"),
        ("landscape", "Landscape 4×2"),
        ("list", "List"),
    ];

    /// <summary>
    /// The shape to use right now. An explicit choice wins. Otherwise a connected
    /// keypad gives the keypad, as does having no primary phone; a primary phone
    /// uses its stored posture, or portrait when none is stored.
    /// </summary>
    public static PopoverFormFactor Resolve(
        string preference,
        bool keypadConnected,
        string? primaryPhone,
        IReadOnlyDictionary<string, PopoverFormFactor>? orientations = null)
    {
        // "automatic" and any unknown tag fall through to the automatic rules.
        switch (preference)
        {
            case "keypad": return PopoverFormFactor.Keypad;
            case "portrait": return PopoverFormFactor.Portrait;
            case "landscape": return PopoverFormFactor.Landscape;
            case "list": return PopoverFormFactor.List;
        }
        if (keypadConnected)
            return PopoverFormFactor.Keypad;
        if (primaryPhone is null)
            return PopoverFormFactor.Keypad;
        // A primary phone with no stored posture gets portrait.
        return orientations != null && orientations.TryGetValue(primaryPhone, out var measured)
            ? measured
            : PopoverFormFactor.Portrait;
    }

    /// <summary>
    /// Reads the stored per-phone postures leniently, skipping anything damaged:
    /// a half-written store must not take the window down with it.
    /// </summary>
    public static IReadOnlyDictionary<string, PopoverFormFactor> ParseOrientations(
        IEnumerable<KeyValuePair<string, string>>? stored)
    {
        var measured = new Dictionary<string, PopoverFormFactor>();
        if (stored is null) return measured;
        foreach (var (id, posture) in stored)
        {
            // Empty ids or postures, and values other than the two known postures, are skipped
            // instead of failing the read.
            if (id.Length == 0 || posture is null || posture.Length == 0) continue;
            if (posture == "portrait") measured[id] = PopoverFormFactor.Portrait;
            else if (posture == "landscape") measured[id] = PopoverFormFactor.Landscape;
        }
        return measured;
    }
}
