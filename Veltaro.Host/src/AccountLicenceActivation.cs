using System.Diagnostics;
using Veltaro.Host.Licensing;

namespace Veltaro.Host;

/// <summary>Where the account-side removal of this computer's licence continues, or why it cannot start.</summary>
public sealed record LicenceRemovalStart(string? Url, string? Message);

/// <summary>Tracks verified-account activation for one running host.</summary>
public sealed class AccountLicenceActivation {
    private readonly AccountController account;
    private readonly LicenseBootstrap licence;
    private readonly object gate = new();
    private AccountLicenceNotice? notice;
    private Task completion = Task.CompletedTask;
    private string? verifiedAccount;
    private int generation;
    private int running;
    private bool launchAttempted;
    private bool signInPending;

    /// <summary>Raised after the attention state changes.</summary>
    public event Action? Changed;

    /// <summary>Completes after the current activation attempt. Never null.</summary>
    public Task Completion { get { lock (gate) return completion; } }

    /// <summary>The message for the account's activation state.</summary>
    public AccountLicenceNotice? Notice { get { lock (gate) return notice; } }

    /// <summary>Whether licence work is running.</summary>
    public bool Working { get { lock (gate) return running > 0; } }

    /// <summary>Whether the visible Activate command would do anything.</summary>
    public bool CanActivate {
        get {
            lock (gate) {
                // Read under the gate with the running count; account and licence state are
                // checked after the lock is released.
                if (running > 0 || verifiedAccount == null || !licence.IsReady) return false;
            }
            return account.IsSignedIn && !licence.BlocksAccountActivation();
        }
    }

    public AccountLicenceActivation(AccountController account, LicenseBootstrap licence) {
        this.account = account;
        this.licence = licence;
        account.OnProfileVerified += (profile, newSignIn) => ProfileVerified(profile, newSignIn);
        account.OnSignedOut += SignedOut;
        licence.Ready += LicenceReady;
        licence.Changed += LicenceChanged;
        // Licences already loaded raise no Ready event, so the handler runs once here to start any
        // pending attempt.
        if (licence.IsReady) LicenceReady();
    }

    public Task ProfileVerified(AccountProfile profile, bool newSignIn) {
        lock (gate) {
            verifiedAccount = profile.Id;
            // A fresh sign-in bumps the generation so an attempt still running for the previous
            // session stops being current.
            if (newSignIn) { signInPending = true; generation++; }
            // Only one attempt runs at a time; a re-verified profile without a new sign-in
            // relaunches only if no attempt was ever made.
            if (running == 0 && licence.IsReady && (signInPending || !launchAttempted))
                return StartAutomaticLocked(profile.Id);
            return completion;
        }
    }

    private void LicenceReady() {
        lock (gate) {
            // Waits for both a verified account and an idle host; whichever of profile
            // verification or licence readiness comes last starts the attempt.
            if (running > 0 || verifiedAccount is not { } id) return;
            if (signInPending || !launchAttempted) StartAutomaticLocked(id);
        }
    }

    private Task StartAutomaticLocked(string accountID) {
        launchAttempted = true;
        signInPending = false;
        // Counts as attempted even when skipped, so later ready or verify events do not retry
        // until a new sign-in.
        if (licence.AutomaticActivationOff || licence.BlocksAccountActivation()) {
            SetNoticeLocked(licence.AutomaticActivationOff ? AccountLicenceNotice.AutomaticOff : null);
            return completion;
        }
        // The ticket identifies this attempt; any later generation bump makes Current false and
        // discards its result.
        int ticket = ++generation;
        running++;
        notice = AccountLicenceNotice.Checking;
        completion = Run(accountID, ticket, true);
        Changed?.Invoke();
        return completion;
    }

    public Task ActivateFromAccount() {
        string? accountID;
        Task task;
        lock (gate) {
            accountID = account.Profile?.Id;
            verifiedAccount = accountID;
            launchAttempted = true;
            signInPending = false;
            int ticket = ++generation;
            // Still bumps the generation, so a stale automatic attempt cannot overwrite the
            // Reconnect notice.
            if (accountID == null || !account.IsSignedIn) {
                notice = AccountLicenceNotice.Reconnect;
                task = Task.CompletedTask;
            } else if (licence.BlocksAccountActivation()) {
                task = Task.CompletedTask;
            } else {
                running++;
                notice = AccountLicenceNotice.Checking;
                completion = task = Run(accountID, ticket, false);
            }
        }
        // Outside the lock because it can raise licence.Changed, whose handler takes the gate
        // again.
        if (accountID != null) licence.SetAccountAutomaticOff(false);
        Changed?.Invoke();
        return task;
    }

    private async Task Run(string accountID, int ticket, bool automatic) {
        AccountLicenceNotice? result = null;
        try {
            if (!Current(accountID, ticket)) return;
            string? token = await account.ValidToken().ConfigureAwait(false);
            if (token == null) {
                result = AccountLicenceNotice.Reconnect;
                return;
            }
            // Rechecked after the token await, since sign-out or a newer attempt may have happened
            // meanwhile.
            lock (gate) if (!Eligible(accountID, ticket)) return;
            // The callback lets licence work stop early once this attempt is superseded.
            bool changed = await licence.ApplyAccountLicences(token, () => Current(accountID, ticket)).ConfigureAwait(false);
            result = licence.AutomaticActivationOff ? licence.ActivationFailed
                : changed ? null : AccountLicenceNotice.Activated;
        } catch (AccountException exception) {
            // Only an unreachable service counts as a licence failure; any other account failure
            // asks the user to reconnect.
            result = exception.Kind != AccountErrorKind.Unavailable ? AccountLicenceNotice.Reconnect
                : AccountLicenceNotice.Unavailable;
        } catch (HttpRequestException) {
            result = AccountLicenceNotice.Unavailable;
        } catch (InvalidOperationException) {
            result = AccountLicenceNotice.Unavailable;
        } finally {
            lock (gate) {
                running--;
                // A superseded attempt keeps the current notice instead of writing its stale
                // result, but still raises Changed.
                SetNoticeLocked(generation == ticket ? result : notice);
            }
        }
    }

    private bool Current(string accountID, int ticket) {
        lock (gate) {
            // Same generation alone is not enough: the signed-in profile must still be the account
            // this attempt started for.
            return generation == ticket && verifiedAccount == accountID && account.Profile?.Id == accountID
                && account.IsSignedIn;
        }
    }

    private bool Eligible(string accountID, int ticket) =>
        Current(accountID, ticket) && !licence.BlocksAccountActivation();

    /// <summary>Stops waiting for the current automatic attempt.</summary>
    public void CancelAutomatic() {
        lock (gate) {
            // Does not stop Run; it only makes its result stale so the running count drops when it
            // finishes.
            generation++;
            notice = null;
            Changed?.Invoke();
        }
    }

    /// <summary>The account page, whose computer list decides what an account-delivered licence covers.</summary>
    private const string AccountPage = "https://veltaro.example/account";

    /// <summary>
    /// Starts removing an account-delivered licence. The account's computer list decides what is
    /// removed, so the user continues on the account page; that needs this computer still signed
    /// in, else the removal cannot start and the Message says why.
    /// </summary>
    public async Task<LicenceRemovalStart> BeginAccountRemoval() {
        // Any automatic attempt is dropped first so it cannot activate the licence again meanwhile.
        CancelAutomatic();
        return await account.ValidToken().ConfigureAwait(false) is null
            ? new LicenceRemovalStart(null, "This computer is signed out. Sign in again on the Account page, then remove it there.")
            : new LicenceRemovalStart(AccountPage, null);
    }

    /// <summary>
    /// Opens the account page in the browser, where the user signs in again before the computer
    /// list can change. The browser window shows the page's own title; <paramref name="title"/>
    /// names the step for the caller.
    /// </summary>
    public void OpenReauthenticationWindow(string title, string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    private void SignedOut() {
        lock (gate) { generation++; verifiedAccount = null; signInPending = false; notice = null; Changed?.Invoke(); }
    }

    private void LicenceChanged() {
        lock (gate) {
            // Shows AutomaticOff only when a manual Activate could still help, and clears only the
            // notice this handler set.
            if (licence.AutomaticActivationOff && account.IsSignedIn && !licence.BlocksAccountActivation())
                notice = AccountLicenceNotice.AutomaticOff;
            else if (notice == AccountLicenceNotice.AutomaticOff && !licence.AutomaticActivationOff)
                notice = null;
            Changed?.Invoke();
        }
    }

    private void SetNoticeLocked(AccountLicenceNotice? value) { notice = value; Changed?.Invoke(); }
}
