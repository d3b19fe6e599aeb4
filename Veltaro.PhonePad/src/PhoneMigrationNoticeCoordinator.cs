using System;
using System.Collections.Generic;

namespace Veltaro.PhonePad;

/// <summary>
/// Presents the one-time phone-migration notice after the phone host has settled and
/// acknowledges it exactly once, only after the native app reports dismissal.
/// </summary>
public sealed class PhoneMigrationNoticeCoordinator
{
    private readonly Action<IReadOnlyList<string>, Action, Action> present;
    private readonly Action acknowledge;
    private bool inFlight;
    private bool completed;

    public PhoneMigrationNoticeCoordinator(
        Action<IReadOnlyList<string>, Action, Action> present,
        Action acknowledge)
    {
        this.present = present;
        this.acknowledge = acknowledge;
    }

    /// <summary>
    /// Evaluates whether the notice should be presented now. Presents at most once per
    /// coordinator instance; <c>acknowledge</c> is called exactly once after the native
    /// layer confirms dismissal. A failure to show is non-fatal and keeps the notice pending.
    /// </summary>
    public bool Evaluate(
        bool hostRunning,
        bool accountBound,
        bool noticePending,
        IReadOnlyList<string> migratedPhones,
        bool listLoaded = true)
    {
        // While the notice is showing or already acknowledged, repeated evaluations never present
        // it again.
        if (completed || inFlight)
        {
            return false;
        }

        if (!hostRunning || !accountBound || !listLoaded || !noticePending)
        {
            return false;
        }

        if (migratedPhones is null || migratedPhones.Count <= 0)
        {
            return false;
        }

        // Set before presenting, so a callback fired synchronously from present passes its guard
        // and a reentrant Evaluate returns false.
        inFlight = true;
        // A copy, so the caller changing its list afterwards cannot alter what is shown.
        var phones = new List<string>(migratedPhones);
        present(phones, OnDismissed, OnFailedToShow);
        return true;
    }

    private void OnDismissed()
    {
        // Late or duplicate callbacks are ignored, which keeps acknowledge to a single call.
        if (!inFlight || completed)
        {
            return;
        }

        inFlight = false;
        // Marked complete before acknowledge runs, so a throw or a reentrant call cannot
        // acknowledge twice.
        completed = true;
        acknowledge();
    }

    private void OnFailedToShow()
    {
        if (!inFlight || completed)
        {
            return;
        }

        // Non-fatal: stay pending so a later refresh can retry.
        inFlight = false;
    }
}
