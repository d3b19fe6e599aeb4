/*
 * Defines the single exception type for relay-core failures, tagged with a RelayCoreErrorKind and
 * free-text detail. Static factories build common cases and also fill typed properties, so callers
 * can inspect the values without parsing the message.
 */
namespace Veltaro.PhonePad.Relay;

using Veltaro.PhonePad;

/// <summary>Typed relay-core errors. Domain code MUST throw these, never Base64/Json/Crypto/Format exceptions.</summary>
public sealed class RelayCoreException : Exception
{
    public RelayCoreErrorKind Kind { get; }
    public string Detail { get; }

    /// <summary>
    /// These optional values stay null unless a factory or an object initializer sets them.
    /// </summary>
    public long? DeadlineMs { get; init; }
    public long? NowMs { get; init; }
    public ulong? Counter { get; init; }
    public ulong? LastCounter { get; init; }
    public ulong? StoredCounter { get; init; }
    public ulong? AttemptedCounter { get; init; }
    public int? CountValue { get; init; }

    /// <summary>
    /// The message is the kind name alone when detail is null, otherwise "Kind: detail".
    /// </summary>
    public RelayCoreException(RelayCoreErrorKind kind, string detail = null) : base(detail == null ? kind.ToString() : $"{kind}: {detail}")
    {
        Kind = kind;
        Detail = detail;
    }

    /// <summary>
    /// Example: Expired(100, 250) gives the message "Expired: deadline=100 now=250", with
    /// DeadlineMs 100 and NowMs 250.
    /// </summary>
    public static RelayCoreException Expired(long deadlineMs, long nowMs) =>
        new(RelayCoreErrorKind.Expired, $"deadline={deadlineMs} now={nowMs}") { DeadlineMs = deadlineMs, NowMs = nowMs };

    public static RelayCoreException ReplayedCounter(ulong counter, ulong last) =>
        new(RelayCoreErrorKind.ReplayedCounter, $"ctr={counter} last={last}") { Counter = counter, LastCounter = last };

    public static RelayCoreException CounterRegression(ulong stored, ulong attempted) =>
        new(RelayCoreErrorKind.CounterRegression, $"stored={stored} attempted={attempted}") { StoredCounter = stored, AttemptedCounter = attempted };

    /// <summary>
    /// Invariant culture keeps the count's text free of locale-specific formatting.
    /// </summary>
    public static RelayCoreException WithCount(RelayCoreErrorKind kind, int count) =>
        new(kind, count.ToString(System.Globalization.CultureInfo.InvariantCulture)) { CountValue = count };
}
