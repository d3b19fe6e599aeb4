namespace Veltaro.Render;

/// <summary>Where keyboard focus sits when the pager bar opens with no prior focus target.
/// <para>Horizontal chrome focus is a three-slot ring. Previous and Next are pager moves, so they are preferred over the launcher, whose only action is navigation back. Already-owned focus choices are preserved entirely.</para>
/// <para>The provisional ring is rewired to the settled one once: keyboard-opened sheets open while the pager state may still be <c>Unknown</c>, and the user must not then wait for a metadata roundtrip with no visible focus.</para></summary>
public sealed class PagerOpenFocus
{
    public enum Target { Previous, Next, Menu }

    private Target? pending;

    /// <summary>
    /// Preference order is Previous, then Next, then Menu, which is returned even when neither move
    /// is enabled.
    /// </summary>
    public static Target Anchor(bool previousEnabled, bool nextEnabled) =>
        previousEnabled ? Target.Previous : nextEnabled ? Target.Next : Target.Menu;

    /// <returns>The target to focus now.</returns>
    public Target Open(bool previousEnabled, bool nextEnabled, bool modelKnown)
    {
        var target = Anchor(previousEnabled, nextEnabled);
        // Only an open with an unknown model leaves a provisional target to correct later.
        pending = modelKnown ? null : target;
        return target;
    }

    /// <returns>A target to correct focus onto, else null.</returns>
    public Target? Rewired(bool previousEnabled, bool nextEnabled, Target? focused)
    {
        var was = pending;
        // Cleared before any check, so the correction is offered at most once per open.
        pending = null;
        // If the user has already moved focus off the provisional target, their choice stands.
        if (was is not { } w || focused != w) return null;

        var settled = Anchor(previousEnabled, nextEnabled);
        // Returns null when the settled anchor matches, so focus is not reset to the same target.
        return settled != w ? settled : null;
    }
}
