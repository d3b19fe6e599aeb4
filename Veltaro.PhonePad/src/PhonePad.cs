using System;
using System.Collections.Generic;

namespace Veltaro.PhonePad;

/// <summary>
/// Storage for the phones JSON; the default members make a backend without a pending file report
/// nothing pending, fail to commit, and throw a Persistence PadException from SavePending.
/// </summary>
public interface IPadPhonesStorage
{
    byte[] Load();

    void Save(byte[] json);

    void Delete();

    /// <summary>
    /// The default does nothing and reports success.
    /// </summary>
    bool KeepUnreadable() => true;

    void SavePending(byte[] json) =>
        throw new PadException(PadFailureKind.Persistence, "pending file not supported");

    bool CommitPending() => false;

    bool PendingExists() => false;

    void DiscardPending() { }
}

/// <summary>Test double implementing the pending-file mechanism in memory.</summary>
public sealed class MemoryPadPhonesStorage : IPadPhonesStorage
{
    /// <summary>
    /// Null means nothing is stored.
    /// </summary>
    private byte[]? json;
    private byte[]? pending;

    public int Saves { get; private set; }
    public int Deletes { get; private set; }
    public int KeepUnreadableCount { get; private set; }
    public int SavePendingCount { get; private set; }
    public int CommitPendingCount { get; private set; }
    public int DiscardPendingCount { get; private set; }
    public bool FailSavePending { get; set; }
    public bool FailKeepUnreadable { get; set; }
    public bool FailCommitPending { get; set; }
    public byte[]? KeptUnreadable { get; private set; }
    public byte[]? PendingBytes => pending is null ? null : (byte[])pending.Clone();

    /// <summary>
    /// Returns a copy, so callers cannot alter the stored bytes through the returned array.
    /// </summary>
    public byte[]? Load() => json is null ? null : (byte[])json.Clone();

    public void Save(byte[] json)
    {
        this.json = (byte[])json.Clone();
        Saves++;
    }

    public void Delete()
    {
        json = null;
        Deletes++;
    }

    /// <summary>
    /// Moves any stored bytes into KeptUnreadable and clears the main slot; with nothing stored it
    /// still returns true, and with FailKeepUnreadable it returns false and changes nothing.
    /// </summary>
    public bool KeepUnreadable()
    {
        KeepUnreadableCount++;
        if (FailKeepUnreadable) return false;
        if (json is not null)
        {
            KeptUnreadable = json;
            json = null;
        }
        return true;
    }

    public void SavePending(byte[] json)
    {
        // Counted before the failure check, so failed attempts are included in SavePendingCount.
        SavePendingCount++;
        if (FailSavePending)
            throw new PadException(PadFailureKind.Persistence, "simulated pending save failure");
        pending = (byte[])json.Clone();
    }

    /// <summary>
    /// Promotes the pending bytes to the main slot and counts it as a save; on failure or with
    /// nothing pending it returns false and leaves any pending bytes in place.
    /// </summary>
    public bool CommitPending()
    {
        CommitPendingCount++;
        if (FailCommitPending || pending is null) return false;
        json = pending;
        pending = null;
        Saves++;
        return true;
    }

    public bool PendingExists() => pending is not null;

    public void DiscardPending()
    {
        DiscardPendingCount++;
        pending = null;
    }
}

/// <summary>
/// Record equality compares PublicKey by array reference, not by content.
/// </summary>
public sealed record AccountPhone(
    string Id,
    string? Label,
    string Platform,
    byte[] PublicKey,
    string? AppVersion,
    string? CreatedAt = null,
    string? LastSeenAt = null);

/// <summary>Outcomes of fetching account phones.</summary>
public abstract record AccountPhonesFetch
{
    /// <summary>
    /// ServerTime and RefreshAfter come with the list.
    /// </summary>
    public sealed record Phones(
        IReadOnlyList<AccountPhone> List,
        DateTimeOffset ServerTime,
        double? RefreshAfter) : AccountPhonesFetch;

    public sealed record Unauthorized : AccountPhonesFetch;

    public sealed record Unavailable : AccountPhonesFetch;
}
