namespace Veltaro.Sessions;

/// <summary>Token bucket; the caller passes the timestamp.</summary>
public struct TokenBucket(double rate, int burst)
{
    public readonly double Rate = rate;
    public readonly double Burst = burst;
    private double tokens = burst;
    private DateTimeOffset? last;

    /// <summary>null admits; else the whole retryAfter seconds the caller refuses with.</summary>
    public int? Take(DateTimeOffset t)
    {
        // Refill is proportional to elapsed time and capped at Burst. If the clock goes backwards,
        // elapsed time counts as zero and no tokens are removed.
        if (last is { } l) tokens = Math.Min(Burst, tokens + Math.Max(0, (t - l).TotalSeconds) * Rate);
        last = t;
        // The wait is the time needed to refill to one token, rounded up, with a minimum of 1. For
        // example, at rate 0.5 with 0.2 tokens left, the wait is ceil(1.6) = 2 seconds.
        if (tokens < 1)
            return Math.Max(1, (int)Math.Ceiling((1 - tokens) / Rate));
        tokens -= 1;
        return null;
    }
}
