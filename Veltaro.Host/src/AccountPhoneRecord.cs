using Veltaro.PhonePad;

namespace Veltaro.Host;

/// <summary>One phone as the account's pad/phones list names it.</summary>
public sealed class AccountPhoneRecord
{
    public string Id { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>The pad transport the phone speaks: 1, or <see cref="PadTransportv2.Version"/>.</summary>
    public byte Protocol { get; init; } = 1;
    public byte[] PublicKey { get; init; } = [];
    public string Platform { get; init; } = "";

    /// <summary>The phone pad's own row for this phone.</summary>
    public AccountPhone ToAccountPhone() => new(Id, DisplayName, Platform, PublicKey, null);
}

/// <summary>The newer pad transport a phone may announce.</summary>
public static class PadTransportv2
{
    public const byte Version = 2;
}

/// <summary>The account sign-in poll's timing limits, in seconds.</summary>
public static class AccountLimits
{
    /// <summary>The longest wait between two polls, whatever the server asks.</summary>
    public const int PollRetryCapSeconds = 30;
    /// <summary>A 429 lengthens the delay by at least this much.</summary>
    public const int RetryAfterIncrementSeconds = 5;
    /// <summary>The poll interval when the server names none.</summary>
    public const int DefaultPollIntervalSeconds = 5;
    public const int MinimumPollDelaySeconds = 1;
}
