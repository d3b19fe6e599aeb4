namespace Veltaro.Sessions;

/// <summary>
/// Derived predicates over <see cref="SessionActivity"/> — queries, never persisted and never
/// stored as an enum case.
/// </summary>
public static class SessionActivityExtensions
{
  /// <summary>True iff an answer is needed now: permission or attention.</summary>
  public static bool IsWaiting(this SessionActivity a)
    => a == SessionActivity.WaitingPermission || a == SessionActivity.WaitingQuestion;

  /// <summary>True iff a turn is running or compacting.</summary>
  public static bool IsBusy(this SessionActivity a)
    => a == SessionActivity.Thinking || a == SessionActivity.Tool || a == SessionActivity.Streaming || a == SessionActivity.Compacting;
}
