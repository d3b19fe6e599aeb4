using System.Globalization;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The companion's visible local trial switch. This is not a protection: it is a devtest accelerator
/// gated by the app beta prefix plus one shared correlation second across every reference holder.
/// </summary>
public sealed class TrialSwitch
{
    public const string Slot = "trialSwitchedOn.v0.3";

    private readonly IReadOnlyList<ILicenseSlotStore> stores;
    private readonly bool honors;
    private bool on;
    private readonly object gate = new();

    public TrialSwitch(string appVersion, IReadOnlyList<ILicenseSlotStore> stores)
    {
        // The store list is copied, so later changes to the caller's list have no effect.
        this.stores = stores.ToArray();
        honors = BetaStatus.HonorsTrialSwitch(appVersion);
        // On versions that do not honour the switch it stays off and stores are never read or
        // written.
        if (!honors) return;

        string stamp = null;
        foreach (var store in this.stores)
        {
            // The first store in list order that holds a valid stamp sets the shared value.
            if (Parse(store.Read(Slot)) is { } value)
            {
                stamp = Format(value);
                break;
            }
        }
        if (stamp is null) return;

        on = true;
        // Repair, never overwrite: a holder already carrying its own stamp keeps it.
        foreach (var store in this.stores)
        {
            // Only stores with a missing or unparsable value receive the stamp.
            if (Parse(store.Read(Slot)) is null) store.Write(Slot, stamp);
        }
    }

    public static TrialSwitch Production(string appVersion)
        => new(appVersion, [new LicenseStoreSlots(new DpapiLicenseStore()), new RegistryLicenseStore()]);

    public bool IsOn { get { lock (gate) return on; } }

    /// <summary>Flip on only from a document whose Windows trial switch is on. Idempotent while on.</summary>
    public bool Record(BetaStatusDocument document)
    {
        if (!honors || document?.Windows?.Trial != "on") return false;
        // The flag is set under the lock, so concurrent callers write the stamp once; the writes
        // themselves happen outside the lock.
        lock (gate) { if (on) return false; on = true; }
        string stamp = Format(document.IssuedAt);
        // Write results are ignored, so one store can fail while the switch is still on in memory.
        foreach (var store in stores) store.Write(Slot, stamp);
        return true;
    }

    private static string Format(long seconds) => seconds.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero, negatives, non-numeric text and null all parse to null, which counts as no stamp.
    /// </summary>
    private static long? Parse(string text) => long.TryParse(
        text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
