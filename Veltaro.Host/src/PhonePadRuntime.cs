/*
 * Runs the phone pad: a host that phones connect to, an account-backed phone list that authorises
 * them, and an away runtime that keeps approved phones usable while the computer is away. Host,
 * away and account callbacks arrive on other threads and are queued onto two serial continuation
 * chains. One chain keeps presses and releases in order. The other applies state changes under
 * stateGate. ApplySetting derives the enabled state from sign-in, the saved preference and away
 * entitlement. It then starts or stops the phone list and host and republishes the host's offer to
 * the account. Started must run before anything is enabled, and Dispose tears down timers,
 * subscriptions, the away runtime and the host.
 */
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Veltaro.PhonePad.Windows;
using Veltaro.Sessions;
using Veltaro.Render;
using SkiaSharp;

namespace Veltaro.Host;

public sealed partial class PhonePadRuntime : IDisposable
{
    /// <summary>
    /// Key in the defaults store through EnabledKey: read by Preference and written by
    /// SetPreference.
    /// </summary>
    public const string StandardEnabledKey = "veltaro.app.phonePadEnabled";
    public const string EnterpriseEnabledKey = "com.veltaro.enterprise.phonepad.enabled";

    private readonly PhonePadDefaults defaults;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string> log;
    /// <summary>
    /// Records failures from the input chain and is reset after any delivery that completes without
    /// throwing.
    /// </summary>
    private readonly RepeatedLogThrottle inputErrorThrottle;
    /// <summary>
    /// Records failures from the state queue and from ApplySettingLogged, and is reset after their
    /// next success.
    /// </summary>
    private readonly RepeatedLogThrottle padErrorThrottle;
    /// <summary>
    /// Only one input callback runs per press, in the order onInputAway, onInput, then onContact.
    /// onContact also receives the release (-1, false) when input is cancelled.
    /// </summary>
    private readonly Action<int, bool> onContact;
    private readonly Action<int, bool, PadInputTicket>? onInput;
    private readonly Action<int, bool, PadInputTicket, bool>? onInputAway;
    /// <summary>
    /// Appends work to inputChain under inputChainGate, so each item starts only after the previous
    /// one has finished, on the thread pool. The continuation runs whatever the prior task's
    /// outcome was. Exceptions are caught inside the body, so one failing delivery neither stops
    /// nor reorders the ones queued behind it.
    /// </summary>
    private void DeliverInOrder(Action work)
    {
        lock (inputChainGate)
        {
            inputChain = inputChain.ContinueWith(_ =>
            {
                try
                {
                    work();
                    inputErrorThrottle.Clear();
                }
                catch (Exception ex)
                {
                    inputErrorThrottle.Record(ex);
                }
            }, CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Guards almost all mutable state below. Callers that touch that state, including
    /// PhonesChanged and ApplySetting, expect it to be held already.
    /// </summary>
    private readonly object stateGate = new();
    /// <summary>
    /// The chain locks are separate from stateGate, so queuing work never waits on a thread that
    /// holds stateGate.
    /// </summary>
    private readonly object inputChainGate = new();
    private Task inputChain = Task.CompletedTask;
    private readonly object stateChainGate = new();
    private Task stateChain = Task.CompletedTask;
    /// <summary>
    /// Same serial pattern as DeliverInOrder, on its own chain so slow state work does not hold up
    /// input. Failures are recorded with an exception signature, so the throttle can treat repeats
    /// of the same failure as one.
    /// </summary>
    private void HopToStateQueue(Action work)
    {
        lock (stateChainGate)
        {
            stateChain = stateChain.ContinueWith(_ =>
            {
                try
                {
                    work();
                    padErrorThrottle.Clear();
                }
                catch (Exception ex)
                {
                    padErrorThrottle.Record(
                        RepeatedLogThrottle.ExceptionSignature(ex),
                        $"PHONE_PAD_ERROR marshal {ex}");
                }
            }, CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
    private readonly AccountPhones accountPhones;
    /// <summary>
    /// Ids the host refused before a handshake. Ordinal comparison. They show as UpdateRequired
    /// rows and are dropped once the phone leaves the account or asks for approval.
    /// </summary>
    private readonly HashSet<string> unsupportedPhones = new(StringComparer.Ordinal);
    private AccountController? account;
    private string? lastVerifiedRole;
    /// <summary>
    /// Acts only on the edge from no role to a role. The first non-null role refreshes the phone
    /// list (when started and applied) and the away entitlement. Later roles are just stored. A
    /// null role resets the edge, so the next non-null role counts as first again. Callers hold
    /// stateGate.
    /// </summary>
    private void VerifiedRole(string? role)
    {
        bool first = role is not null && lastVerifiedRole is null;
        lastVerifiedRole = role;
        if (first && started && appliedEnabled) accountPhones?.Refresh();
        if (first) away?.RefreshEntitlementAndReconcileAsync();
    }

    private AwayRuntime? away;
    /// <summary>
    /// Last entitlement seen from the away runtime. PhoneEnabled depends on it, so ApplySetting
    /// reruns only when it flips.
    /// </summary>
    private bool lastAwayEntitled;
    /// <summary>
    /// Chains onto the existing OnCoreAccessChange delegate, so earlier observers still run first.
    /// The allowed value is ignored and apply recomputes from current state.
    /// </summary>
    private static void ObserveCoreAccess(AccountController observed, Action apply)
    {
        Action<bool>? previous = observed.OnCoreAccessChange;
        observed.OnCoreAccessChange = allowed =>
        {
            previous?.Invoke(allowed);
            apply();
        };
    }
    // ApplySetting can throw. Log it, do not crash the host.
    private void ApplySettingLogged()
    {
        // A success clears the throttle, so a later failure is logged afresh.
        try { ApplySetting(); padErrorThrottle.Clear(); }
        catch (Exception ex) { padErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(ex),
            $"PHONE_PAD_ERROR apply {ex}"); }
    }

    /// Pending decision. Null when nothing is waiting.
    private PhonePadPendingApproval? pendingApproval;
    /// <summary>
    /// DecideApproval asks it whether a request identity may decide the pending approval. Every
    /// place that clears pendingApproval also calls SetPending(null) to keep the two in step.
    /// </summary>
    private readonly PhoneApprovalGate approvalGate;
    /// True while DecideApproval removes the pending row and calls host/store
    /// approval methods. Reentrant store callbacks return before PhonesChanged
    /// while this is true.
    private bool decidingApproval;
    private Action<PhonePadPendingApproval>? approvalRequested;
    private bool hostApprovalSubscribed;
    /// <summary>
    /// One-shot timer that wakes the UI when the soonest approval limit ends. Its target time is
    /// kept so a resync aimed within 0.25 s of it leaves the timer alone.
    /// </summary>
    private System.Threading.Timer? approvalLimitTimer;
    private DateTimeOffset? approvalLimitTimerTarget;
    private bool disposed;
    /// <summary>
    /// Written on the input chain and read without a lock by the properties below, hence volatile.
    /// </summary>
    private volatile string? activeInputConnectionId;

    public event Action? Changed;

    public TimeSpan ApprovalArmingRemaining
    {
        get
        {
            lock (stateGate)
            {
                // Zero when nothing is pending, whatever the gate holds.
                return pendingApproval is not null ? approvalGate.ArmingRemaining : TimeSpan.Zero;
            }
        }
    }

    internal string? ActiveInputConnectionId => activeInputConnectionId;

    public bool IsActivePhoneAwayAuthorized
    {
        get
        {
            // Read once into a local so the null check and the away query see the same id.
            string? connectionId = activeInputConnectionId;
            return connectionId is not null && (away?.IsAwayConnectionAllowedWhileLocked(connectionId) ?? false);
        }
    }

    public bool KeepPhoneAliveWhileAway
    {
        get
        {
            // Snapshot of away so every check in the expression uses the same runtime.
            var current = away;
            return current is not null && current.IsAwayActive && current.AllowedOnThisPc && host.Status.Connected > 0;
        }
    }

    public AwayRuntime? Away => away;

    public PhonePadHost Host => host;

    public event Action<PhonePadPendingApproval>? ApprovalRequested
    {
        // The host event is attached only while at least one handler exists. The flag flips under
        // stateGate, so racing adds attach the host handler once. The attach itself happens after
        // the lock is released.
        add
        {
            bool subscribe = false;
            lock (stateGate)
            {
                approvalRequested += value;
                if (approvalRequested is not null && !hostApprovalSubscribed)
                {
                    hostApprovalSubscribed = true;
                    subscribe = true;
                }
            }
            if (subscribe) host.ApprovalRequested += OnHostApprovalRequested;
        }
        // Detaches from the host only when the last handler leaves, again outside stateGate.
        remove
        {
            bool unsubscribe = false;
            lock (stateGate)
            {
                approvalRequested -= value;
                if (approvalRequested is null && hostApprovalSubscribed)
                {
                    hostApprovalSubscribed = false;
                    unsubscribe = true;
                }
            }
            if (unsubscribe) host.ApprovalRequested -= OnHostApprovalRequested;
        }
    }

    private void OnHostApprovalRequested(PhonePadHost.PadApprovalRequest req)
    {
        // Host dispatch thread. Short stateGate hop. This must not reenter host.
        HopToStateQueue(() =>
        {
            Action<PhonePadPendingApproval>? handler;
            PhonePadPendingApproval pending;
            lock (stateGate)
            {
                if (host.IsDisplayAway) return;
                unsupportedPhones.Remove(req.Phone.Id);
                var platform = accountPhones?.Phones.FirstOrDefault(p => p.Id == req.Phone.Id)?.Platform ?? "";
                pending = new PhonePadPendingApproval(
                    req.Phone.Id, req.Phone.Label, platform, req.Code, req.ConnectionID,
                    req.ViaRelay, clock() + TimeSpan.FromSeconds(120), (byte[])req.Phone.PublicKey.Clone());
                pendingApproval = pending;
                approvalGate.SetPending(pending.Identity);
                SyncApprovalLimitTimerFromCurrentStateLocked();
                // Copy under stateGate, invoke after leaving it.
                handler = approvalRequested;
                var change = Changed;
                // Changed fires inside the lock. Only the approval handler is deferred until after
                // leaving it.
                if (change is not null) change();
            }
            if (handler is not null) handler(pending);
        });
    }
    /// Host dispatch thread. The host no longer has a live record for the connection.
    private void OnHostApprovalEnded(string phoneId)
    {
        // Clears the pending approval only if it belongs to this phone. Either way the timer is
        // resynced, because ending a handshake can change the host's limits.
        HopToStateQueue(() =>
        {
            lock (stateGate)
            {
                var pending = pendingApproval;
                if (pending is null || pending.PhoneId != phoneId) { SyncApprovalLimitTimerFromCurrentStateLocked(); return; }
                pendingApproval = null;
                approvalGate.SetPending(null);
                SyncApprovalLimitTimerFromCurrentStateLocked();
                Changed?.Invoke();
            }
        });
    }
    /// Host dispatch thread. The host refused a connection before starting the
    /// handshake, so no approval request will come for it. Show the warning row so
    /// the person is not left wondering why their phone is being ignored.
    private void OnHostApprovalUnsupported(string phoneId)
    {
        // Ignored for phones the account list has no candidate for. Changed fires only the first
        // time a phone is added, since HashSet.Add returns false on a duplicate.
        HopToStateQueue(() =>
        {
            lock (stateGate)
            {
                if (accountPhones?.Candidate(phoneId) is null) return;
                if (unsupportedPhones.Add(phoneId)) Changed?.Invoke();
            }
        });
    }
    /// Passes the away state to the away runtime, or to the host when there is none.
    /// Going away drops any pending approval and raises Changed under stateGate.
    public void SetDisplayAway(bool isAway)
    {
        // The pending approval is cleared before away mode is entered, so DecideApproval has
        // nothing to approve once the computer is away.
        if (isAway)
        {
            lock (stateGate)
            {
                pendingApproval = null;
                approvalGate.SetPending(null);
            }
        }
        if (away is not null)
        {
            away.SetDisplayAway(isAway);
        }
        else
        {
            host.SetDisplayAway(isAway);
        }
        if (isAway)
        {
            lock (stateGate) { Changed?.Invoke(); }
        }
    }
    private readonly PhonePadHost host;
    private bool started;
    private bool appliedEnabled;
    private string? loggedDecision;
    private string? loggedHostState;
    private string? notice;
    private PadHostStateKind availability = PadHostStateKind.Starting;
    private bool publishing;
    private (bool Offering, string? Fingerprint) publishedIntent;
    private string publishedName = "";
    private string publishedVersion = "";
    private DateTimeOffset publishedAt;
    private DateTimeOffset retryAfter = DateTimeOffset.MinValue;
    /// Periodic recheck of the published host state while started.
    private System.Threading.Timer? padHostCheckTimer;
    private DateTimeOffset lastPadHostCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// The timer ticks every 0.5 s, but a publish check runs at most once per 60 s. With
    /// lastPadHostCheck at MinValue, the first tick after start checks at once.
    /// </summary>
    private void PollPadHost()
    {
        if (!started)
        {
            return;
        }
        if (clock() - lastPadHostCheck >= TimeSpan.FromSeconds(60))
        {
            lastPadHostCheck = clock();
            PublishPadHostIfNeeded();
        }
    }

    public PhonePadRuntime(
        Action<int, bool>? onContact = null,
        Func<DateTimeOffset>? clock = null,
        Action<string>? log = null,
        PhonePadHostConfiguration? hostConfiguration = null,
        PhonePadDefaults? defaults = null,
        IPadPhonesStorage? phonesStorage = null,
        AccountController? account = null,
        Action<int, bool, PadInputTicket>? onInput = null,
        Action<int, bool, PadInputTicket, bool>? onInputAway = null,
        AwayEntitlementProvider? awayEntitlementProvider = null,
        IRelayWebSocketFactory? awayWsFactory = null,
        IRelayKeyStorage? awayKeyStorage = null,
        string? awayRelayDirectory = null,
        IPadPhonesStorage? confirmedPhonesStorage = null)
    {
        // Every argument is optional. Missing callbacks become no-ops, the clock defaults to
        // UtcNow and the phone list store defaults to the DPAPI store.
        this.onInput = onInput;
        this.onInputAway = onInputAway;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.log = log ?? (static _ => { });
        inputErrorThrottle = new RepeatedLogThrottle(
            "PHONE_INPUT_ERROR", this.log, clock: this.clock);
        padErrorThrottle = new RepeatedLogThrottle(
            "PHONE_PAD_ERROR", this.log, clock: this.clock);
        this.onContact = onContact ?? ((_, _) => { });
        this.defaults = defaults ?? new PhonePadDefaults();
        approvalGate = new PhoneApprovalGate(this.clock);
        this.account = account;
        // The confirm store is, in order: the one passed in, an in-memory store when a list store
        // was injected, otherwise the DPAPI confirm store.
        IPadPhonesStorage listStorage = phonesStorage ?? new DpapiPadPhonesStorage();
        // An injected list store gets an in-memory confirm store unless one is passed.
        IPadPhonesStorage confirmedStorage = confirmedPhonesStorage
            ?? (phonesStorage is not null
                ? new MemoryPadPhonesStorage()
                : new DpapiPadConfirmedPhonesStorage());
        // fetch reads this.account at call time, so an account attached later is used. With no
        // account, a fetch reports Unavailable.
        accountPhones = new AccountPhones(
            fetch: () => this.account is { } current ? current.FetchPadPhones()
                : Task.FromResult<AccountPhonesFetch>(new AccountPhonesFetch.Unavailable()),
            storage: listStorage,
            confirmedStorage: confirmedStorage)
        {
            // Both callbacks take stateGate because PhonesChanged and PhonePadSignedOut expect it
            // to be held.
            OnChange = () =>
            {
                lock (stateGate)
                {
                    PhonesChanged();
                }
            },
            OnSignedOut = () =>
            {
                lock (stateGate)
                {
                    PhonePadSignedOut();
                }
            },
        };
        // The phone list is the host's authorizer, so the host decides connections against the
        // account's phones.
        host = new PhonePadHost(WithAuthorizer(hostConfiguration ?? new PhonePadHostConfiguration(), accountPhones));
        host.StateChanged += status =>
            // Host dispatch thread. Marshal onto the state queue.
            HopToStateQueue(() =>
                {
                    lock (stateGate)
                    {
                        LogHostState();
                        PublishPadHostIfNeeded();
                        Changed?.Invoke();
                    }
                });
        host.ApprovalEnded += OnHostApprovalEnded;
        host.ApprovalUnsupported += OnHostApprovalUnsupported;
        // Invalid tickets are dropped. Their connection does not become active and no callback
        // runs. The finally block acknowledges every received input to the host, even when a
        // handler throws.
        host.InputReceived += (id, control, down, ticket) =>
                // Host dispatch thread. Input is delivered in order.
                DeliverInOrder(() =>
                {
                    try
                    {
                        if (ticket.IsValid)
                        {
                            activeInputConnectionId = id;
                            bool awayAllowed = away?.IsAwayConnectionAllowedWhileLocked(id) ?? false;
                            if (onInputAway is not null) onInputAway(control, down, ticket, awayAllowed);
                            else if (onInput is not null) onInput(control, down, ticket);
                            else this.onContact(control, down);
                        }
                    }
                    finally { host.InputDelivered(); }
                });
        // The release goes on the input chain, so it cannot overtake a press queued before it. The
        // active id is cleared only if it still names the cancelled connection, so a newer
        // connection keeps its id.
        host.InputCancelled += id =>
            // Host thread. Release rides the same order as presses.
            DeliverInOrder(() =>
            {
                this.onContact(-1, false);
                if (activeInputConnectionId == id) activeInputConnectionId = null;
            });
        host.Log += line => this.log(line);
        lastAwayEntitled = false;
        // The away runtime reads the enabled state, phone metadata and confirmations back from
        // this object. The two lookups take stateGate.
        away = new AwayRuntime(host, this.defaults, this.log, awayKeyStorage,
            relayDirectory: awayRelayDirectory,
            isPhonePadActive: () => PhoneEnabled,
            phoneMetadataProvider: id =>
            {
                lock (stateGate)
                {
                    var p = accountPhones?.Phones.FirstOrDefault(x => x.Id == id);
                    return p is null ? null : (label: p.Label, platform: p.Platform);
                }
            },
            wsFactory: awayWsFactory,
            entitlementProvider: awayEntitlementProvider,
            isConfirmedPhone: id =>
            {
                lock (stateGate)
                {
                    // Reports no phone as confirmed until the first list load has finished and the
                    // confirm store can be read.
                    return accountPhones is { HasLoadedPhoneList: true, IsConfirmedStoreUnreadable: false }
                        && accountPhones.ConfirmedIds.Contains(id);
                }
            });
        // AwayRuntime may raise Changed on other threads. Marshal every edge onto
        // the serial state queue.
        away.Changed += () => HopToStateQueue(() =>
        {
            lock (stateGate)
            {
                // Settings are reapplied only on an entitlement edge and only once started.
                // Changed fires on every away change.
                bool nowEntitled = away!.IsEntitled;
                if (nowEntitled != lastAwayEntitled)
                {
                    lastAwayEntitled = nowEntitled;
                    if (started) ApplySettingLogged();
                }
                Changed?.Invoke();
            }
        });
        if (account is not null) away.AttachAccount(account);
        if (account is not null) account.Changed += () => HopToStateQueue(() =>
            {
                lock (stateGate)
                {
                    ApplySettingLogged();
                }
            });
        if (account is not null)
        {
            // Account controller events run on background threads.
            account.OnSignedOut = (Action)Delegate.Combine(account.OnSignedOut,
                new Action(() => HopToStateQueue(() =>
                {
                    lock (stateGate)
                    {
                        PhonePadSignedOut();
                    }
                })))!;
        }
        if (account is not null) ObserveCoreAccess(account, () => HopToStateQueue(() =>
            {
                lock (stateGate)
                {
                    ApplySettingLogged();
                }
            }));
    }

    /// Desktop shell calls this after it assigns the runtime's Account.
    public void AttachAccount(AccountController next)
    {
        // The swap happens under stateGate because ApplySetting and PublishPadHostIfNeeded read
        // account.
        lock (stateGate)
        {
            account = next;
        }
        away?.AttachAccount(next);
        // These callbacks go to the thread pool with Task.Run rather than the serial state queue,
        // and each takes stateGate before applying.
        next.Changed += () => Task.Run(() =>
        {
            lock (stateGate)
            {
                ApplySettingLogged();
            }
        });
        next.OnSignedOut = (Action)Delegate.Combine(next.OnSignedOut, new Action(() => Task.Run(() =>
        {
            lock (stateGate)
            {
                PhonePadSignedOut();
            }
        })))!;
        ObserveCoreAccess(next, () => Task.Run(() =>
        {
            lock (stateGate)
            {
                ApplySettingLogged();
            }
        }));
        // Keeps the previous role handler and calls it first. The role is recorded on the thread
        // pool under stateGate.
        var previousRole = next.OnVerifiedRole;
        next.OnVerifiedRole = role =>
        {
            previousRole?.Invoke(role);
            Task.Run(() =>
            {
                lock (stateGate)
                {
                    VerifiedRole(role);
                }
            });
        };
        // Applies once right away, so the new account's sign-in state takes effect without waiting
        // for an event.
        Task.Run(() =>
        {
            lock (stateGate)
            {
                ApplySettingLogged();
            }
        });
    }

    /// Sign-out clears confirmations, pending decisions and quarantined phones.
    private void PhonePadSignedOut()
    {
        // Runs under stateGate. Resetting retryAfter and publishedAt lets the next signed-in
        // session publish at once instead of waiting out a failed attempt or the 24-hour repeat
        // window. appliedEnabled is cleared directly and the host is told through SignedOut, so
        // the next ApplySetting sees an off-to-on edge. PublishPadHostIfNeeded returns at once
        // while no token is held.
        pendingApproval = null;
        approvalGate.SetPending(null);
        unsupportedPhones.Clear();
        accountPhones?.Stop();
        accountPhones?.Clear(started);
        appliedEnabled = false;
        retryAfter = DateTimeOffset.MinValue;
        publishedAt = DateTimeOffset.MinValue;
        away?.OnSignedOut();
        host.SignedOut();
        log("PHONEPAD signed out");
        PublishPadHostIfNeeded();
        Changed?.Invoke();
    }

    /// One store edge. A changed key under a pending approval drops that approval,
    /// then the host reauthorizes against the current list.
    private void PhonesChanged()
    {
        // DecideApproval ends with its own PhonesChanged once it lets go.
        if (decidingApproval) return;
        // Runs under stateGate. The pending approval is dropped when its phone left the list or
        // its key bytes no longer match, because an approval must confirm the exact key the phone
        // presented.
        var pending = pendingApproval;
        if (pending is not null)
        {
            var candidate = accountPhones?.Candidate(pending.PhoneId);
            if (candidate is null || !candidate.PublicKey.SequenceEqual(pending.PublicKey))
            {
                pendingApproval = null;
                approvalGate.SetPending(null);
            }
        }
        // Drop quarantine only for phones no longer on the account.
        if (unsupportedPhones.Count > 0)
        {
            unsupportedPhones.RemoveWhere(
                id => accountPhones?.Candidate(id) is null);
        }
        // Lets the host recheck its open connections against the changed list.
        host.Reauthorize();
        // Only once the first account list load settles.
        if (accountPhones is { HasLoadedPhoneList: true, IsConfirmedStoreUnreadable: false })
        {
            // The away runtime learns the confirmed set only once the list is loaded and the
            // confirm store is readable, so it never acts on a partial set.
            away?.OnAuthorizedPhonesChanged(accountPhones.ConfirmedIds);
            away?.TryAutoEnrolConnectedPhones();
        }
        SyncApprovalLimitTimerFromCurrentStateLocked();
        Changed?.Invoke();
    }
    public bool DecideApproval(PhoneApprovalIdentity request, bool approve)
    {
        // Never accept a decision that reaches us while the computer is away.
        if (host.IsDisplayAway)
        {
            lock (stateGate)
            {
                pendingApproval = null;
                approvalGate.SetPending(null);
            }
            Changed?.Invoke();
            return false;
        }

        PhonePadPendingApproval pending;
        lock (stateGate)
        {
            var p = pendingApproval;
            if (p is null) return false;
            if (clock() >= p.ExpiresAt)
            {
                pendingApproval = null;
                approvalGate.SetPending(null);
                Changed?.Invoke();
                return false;
            }
            if (!approvalGate.CanDecide(request)) return false;
            pending = p;
            pendingApproval = null;
            approvalGate.SetPending(null);
            // The approval is taken out under the lock, so a second caller finds nothing pending.
            // The store and host calls then run outside the lock. While they run, decidingApproval
            // makes store-triggered PhonesChanged calls return early.
            decidingApproval = true;
        }
        bool ok;
        try
        {
            if (approve)
            {
                // Confirms the key in the shared list first.
                bool confirmed = accountPhones?.Confirm(pending.PhoneId, pending.PublicKey) ?? false;
                host.DecideApproval(pending.ConnectionId, confirmed);
                lock (stateGate)
                {
                    notice = confirmed ? null : "That phone is no longer on your account, so it was not allowed.";
                }
                ok = confirmed;
            }
            else
            {
                accountPhones?.Deny(pending.PhoneId, pending.PublicKey);
                host.DecideApproval(pending.ConnectionId, false);
                lock (stateGate)
                {
                    notice = null;
                }
                ok = true;
            }
        }
        finally
        {
            // One PhonesChanged replaces the ones skipped while deciding, so the UI, host and
            // timer catch up whatever path was taken.
            lock (stateGate)
            {
                unsupportedPhones.Remove(pending.PhoneId);
                decidingApproval = false;
                PhonesChanged();
            }
        }
        return ok;
    }

    public void UnblockPhone(string id)
    {
        accountPhones?.Unblock(id);
    }

    /// Resets the host's approval hold-off for the phone's key so it may ask again
    /// right away. Refused while the computer is away.
    public bool LetPhoneAskAgain(string phoneId)
    {
        if (host.IsDisplayAway) return false;
        byte[] publicKey;
        lock (stateGate)
        {
            var hit = accountPhones?.Phones.FirstOrDefault(p => p.Id == phoneId);
            if (hit is null) return false;
            publicKey = (byte[])hit.PublicKey.Clone();
        }
        host.ResetApprovalHoldOff(publicKey);
        lock (stateGate)
        {
            SyncApprovalLimitTimerFromCurrentStateLocked();
            Changed?.Invoke();
        }
        return true;
    }

    /// Finds the soonest moment a global or per-phone approval limit runs out and
    /// keeps the wake-up timer aimed at it.
    private void SyncApprovalLimitTimerFromCurrentStateLocked()
    {
        // Skips confirmed, denied, unsupported and currently pending phones, the same rows UiState
        // does not show as HeldOff. For example, a global limit of 30 s with phone A held off 12 s
        // and phone B 45 s gives 12 s. Hold-offs are looked up by the Base64 public key.
        if (disposed)
        {
            SyncApprovalLimitTimerLocked(null);
            return;
        }
        var limits = host.GetApprovalLimits();
        var phones = accountPhones?.Phones ?? Array.Empty<AccountPhone>();
        var confirmed = accountPhones?.ConfirmedIds;
        var denied = accountPhones?.DeniedIds;
        var pendingNow = pendingApproval is { } pend && clock() < pend.ExpiresAt ? pend : null;
        double? due = limits.LimitRemainingSeconds is { } globalSec && globalSec > 0 ? globalSec : null;
        foreach (var p in phones)
        {
            if (confirmed is not null && confirmed.Contains(p.Id)) continue;
            if (denied is not null && denied.Contains(p.Id)) continue;
            if (unsupportedPhones.Contains(p.Id) || pendingNow?.PhoneId == p.Id) continue;
            if (limits.HeldOffByKey.TryGetValue(Convert.ToBase64String(p.PublicKey), out var wait) && wait > 0)
            {
                due = due is { } soonest ? Math.Min(soonest, wait) : wait;
            }
        }
        SyncApprovalLimitTimerLocked(due);
    }

    /// <summary>
    /// Adds 0.5 s so the timer fires just after the limit ends. For example, 12 s remaining gives
    /// 12.5 s and a due time of 12500 ms. The due time is clamped to between 500 and 2147483646 ms,
    /// and a period of -1 makes the timer one-shot. A null or non-positive time removes the timer.
    /// </summary>
    private void SyncApprovalLimitTimerLocked(double? earliestRemainingSeconds)
    {
        if (disposed || earliestRemainingSeconds is not { } remaining || remaining <= 0)
        {
            approvalLimitTimer?.Dispose();
            approvalLimitTimer = null;
            approvalLimitTimerTarget = null;
            return;
        }
        double delaySeconds = remaining + 0.5;
        DateTimeOffset target = clock() + TimeSpan.FromSeconds(delaySeconds);
        // A timer already aimed close enough to the same moment is left alone.
        if (approvalLimitTimer is not null && approvalLimitTimerTarget is { } current
            && Math.Abs((target - current).TotalSeconds) <= 0.25)
        {
            return;
        }
        approvalLimitTimer?.Dispose();
        approvalLimitTimerTarget = target;
        long dueMilliseconds = Math.Clamp((long)Math.Ceiling(delaySeconds * 1000), 500L, 2147483646L);
        approvalLimitTimer = new System.Threading.Timer(_ => OnApprovalLimitTimerFired(), null, dueMilliseconds, -1L);
    }

    private void OnApprovalLimitTimerFired()
    {
        // Runs on a timer thread and hops to the state queue. The fired timer is dropped before
        // the resync, so a new one is created if another limit is still running. Changed lets
        // held-off rows move on.
        HopToStateQueue(() =>
        {
            lock (stateGate)
            {
                if (disposed) return;
                approvalLimitTimer?.Dispose();
                approvalLimitTimer = null;
                approvalLimitTimerTarget = null;
                SyncApprovalLimitTimerFromCurrentStateLocked();
                Changed?.Invoke();
            }
        });
    }

    public void AcknowledgeApprovalNotice()
    {
        // Changed is raised under stateGate to match the other state edges.
        accountPhones?.AcknowledgeNotice();
        lock (stateGate)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Removes the phone locally first, so it disconnects at once, then asks the account. Success
    /// refreshes the list. Failure leaves a notice saying the phone stays disconnected until the
    /// next list update. Without an account, only the local removal happens.
    /// </summary>
    public async Task RemovePhone(string id)
    {
        lock (stateGate)
        {
            notice = null;
            unsupportedPhones.Remove(id);
        }
        accountPhones?.Remove(id);
        if (account is not null)
        {
            bool removed = await account.RemovePhone(id).ConfigureAwait(false);
            lock (stateGate)
            {
                if (removed)
                {
                    accountPhones?.Refresh();
                }
                else
                {
                    notice = "Couldn't remove the phone from your account. It stays disconnected from this computer until the next phone list update.";
                }
                Changed?.Invoke();
            }
        }
    }

    public PhonePadUiState UiState
    {
        get
        {
            // Row state precedence is Confirmed, Blocked, UpdateRequired, HeldOff, then Waiting.
            // The phone with a live pending approval is never shown as HeldOff. A held-off row
            // with 30 s left gets until set to now plus 30 s. The getter also resyncs the wake-up
            // timer to the soonest limit it found, and expiresAt reflects only the global limit.
            lock (stateGate)
            {
                var status = host.Status;
                var timeNow = clock();
                var liveStore = accountPhones?.Phones ?? Array.Empty<AccountPhone>();
                var connectedStore = status.ConnectedPhoneIDs;
                var storeConfirmed = accountPhones?.ConfirmedIds;
                var storeDenied = accountPhones?.DeniedIds;
                var pendingNow = pendingApproval is { } pend && timeNow < pend.ExpiresAt ? pend : null;
                // Held off rows are keyed by the key.
                var limits = host.GetApprovalLimits();
                double? earliestRemainingSeconds =
                    limits.LimitRemainingSeconds is { } globalSec && globalSec > 0 ? globalSec : null;
                DateTimeOffset? expiresAt =
                    earliestRemainingSeconds is { } ar ? timeNow + TimeSpan.FromSeconds(ar) : null;
                // Accumulated limit for the timer sync below.
                var rowLimitDue = earliestRemainingSeconds;
                var rows = new List<PhonePadPhoneRow>(liveStore.Count);
                foreach (var p in liveStore)
                {
                    PhonePadPhoneState state;
                    DateTimeOffset? until = null;
                    if (storeConfirmed is not null && storeConfirmed.Contains(p.Id))
                    {
                        state = PhonePadPhoneState.Confirmed;
                    }
                    else if (storeDenied is not null && storeDenied.Contains(p.Id))
                    {
                        state = PhonePadPhoneState.Blocked;
                    }
                    else if (unsupportedPhones.Contains(p.Id))
                    {
                        state = PhonePadPhoneState.UpdateRequired;
                    }
                    else if (pendingNow?.PhoneId != p.Id
                        && limits.HeldOffByKey.TryGetValue(
                               Convert.ToBase64String(p.PublicKey), out var wait)
                        && wait > 0)
                    {
                        state = PhonePadPhoneState.HeldOff;
                        until = timeNow + TimeSpan.FromSeconds(wait);
                        rowLimitDue = rowLimitDue is { } r ? Math.Min(r, wait) : wait;
                    }
                    else
                    {
                        state = PhonePadPhoneState.Waiting;
                    }
                    rows.Add(new PhonePadPhoneRow(p.Id, p.Label, p.Platform,
                        connectedStore.Contains(p.Id), p.LastSeenAt, state, until));
                }
                SyncApprovalLimitTimerLocked(rowLimitDue);
                var migrated = accountPhones?.MigratedPhones.Select(p => p.Label).ToList() ?? new();
                return new PhonePadUiState(
                    Preference,
                    GateMet,
                    status.Running,
                    status.Connected,
                    status.Error,
                    accountPhones?.IsExpired ?? false,
                    notice,
                    account?.Profile?.Email,
                    rows,
                    pendingNow,
                    accountPhones?.NoticePending ?? false,
                    migrated,
                    accountPhones?.HasLoadedPhoneList ?? false,
                    accountPhones?.IsConfirmedStoreUnreadable ?? false,
                    expiresAt);
            }
        }
    }

    /// True when the organisation sets the preference through Group Policy, and
    /// the toggle should be drawn as fixed rather than as an option.
    public bool PolicyManaged => false;

    /// <summary>
    /// changed is computed before the write, so Changed fires only when the stored value actually
    /// differs. It is raised outside stateGate.
    /// </summary>
    public void SetPreference(bool enabled)
    {
        bool changed = Preference != enabled;
        defaults.SetBool(EnabledKey, enabled);
        lock (stateGate) { ApplySetting(); }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// ApplySetting calls SetEnabled only on a change, so the explicit SetEnabled(true) prods an
    /// already enabled host to try again.
    /// </summary>
    public void Retry()
    {
        lock (stateGate)
        {
            ApplySetting();
            if (appliedEnabled) host.SetEnabled(true);
        }
    }

    /// <summary>
    /// Repeated states are ignored. The host is told outside stateGate, and FrameDemand reads the
    /// stored value.
    /// </summary>
    public void SetAvailability(PadHostStateKind state)
    {
        lock (stateGate)
        {
            if (availability == state) return;
            availability = state;
        }
        host.SetAvailability(state);
    }

    private string EnabledKey => StandardEnabledKey;

    public bool Preference => defaults.GetBool(EnabledKey);

    /// The prerequisite added to the user's preference. Until it is met nothing
    /// may advertise, so a phone must never find the computer.
    public bool GateMet => account is { IsSignedIn: true };

    private bool Active => started && PhoneEnabled;

    public void Started()
    {
        // started is set before ApplySetting so Active can be true on the first apply. ??= keeps a
        // second call from creating another poll timer. Each tick goes to the thread pool so the
        // timer thread never blocks on stateGate.
        lock (stateGate)
        {
            started = true;
            log($"PHONE_PAD preference file={defaults.FilePath} key={EnabledKey}");
            ApplySetting();
            if (account?.IsSignedIn ?? false) away?.RefreshEntitlementAndReconcileAsync();
            // Start after ApplySetting so the first publish tick sees hosting state from
            // this launch.
            padHostCheckTimer ??= new System.Threading.Timer(_ =>
                // Fires on a timer thread. The whole poll reads stateGate-guarded state.
                Task.Run(() => { lock (stateGate) { PollPadHost(); } }),
                null, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5));
        }
    }

    public void Stopped()
    {
        // The poll timer always stops. The phone list and host are torn down only if the pad had
        // been applied as enabled.
        lock (stateGate)
        {
            started = false;
            padHostCheckTimer?.Dispose();
            padHostCheckTimer = null;
            if (!appliedEnabled)
            {
                return;
            }
            appliedEnabled = false;
            accountPhones?.Stop();
            host.SignedOut();
        }
    }

    private void ApplySetting()
    {
        // Runs under stateGate. The list is rebound to the current account's owner before anything
        // reads it.
        accountPhones?.Bind(account?.PhoneListOwner);
        // Drop quarantine only when the phone is off the account.
        if (unsupportedPhones.Count > 0)
        {
            unsupportedPhones.RemoveWhere(
                id => accountPhones?.Candidate(id) is null);
        }
        bool next = Active;
        // The decision line is logged only when it differs from the last one, so repeated applies
        // do not flood the log.
        string decision = $"PHONE_PAD apply started={started} gate={GateMet} pref={Preference} -> {(next ? "on" : "off")}";
        if (decision != loggedDecision)
        {
            loggedDecision = decision;
            log(decision);
        }
        // On enable, the away relay setting is synced before the host starts. On disable, the list
        // stops and in-flight input is cancelled before the host is switched off. The away runtime
        // and the publish step run on every apply, whether or not anything changed.
        if (next != appliedEnabled)
        {
            appliedEnabled = next;
            if (next)
            {
                away?.SyncAllowRelayBeforeHostEnable();
                accountPhones?.Start();
            }
            else
            {
                accountPhones?.Stop();
                host.CancelInput();
            }
            host.SetEnabled(next);
        }
        away?.NotifyPhonePadStateChanged();
        PublishPadHostIfNeeded();
        // No Changed here. Callers raise it themselves.
    }

    private void LogHostState()
    {
        var status = host.Status;
        // The port is read only while the host runs and is 0 otherwise. Identical state lines are
        // logged once.
        int configuredPort = status.Running
            ? host.Configuration.Defaults.GetInt("veltaro.app.phonePadPort")
            : 0;
        string state = $"PHONE_PAD host running={status.Running} port={configuredPort} advertised={host.Configuration.Registrar.IsRegistered} " +
            $"connected={status.Connected} error={status.Error ?? "none"}";
        if (state == loggedHostState)
        {
            return;
        }
        loggedHostState = state;
        log(state);
    }

    public void Locked()
    {
        IReadOnlySet<string> snapshot;
        lock (stateGate)
        {
            // The confirmed set is snapshotted under stateGate. An empty set is passed when the
            // list is not loaded or the confirm store is unreadable, rather than a possibly
            // incomplete one. The away runtime switches to away before the host is locked.
            pendingApproval = null;
            approvalGate.SetPending(null);
            snapshot = (accountPhones is { HasLoadedPhoneList: true, IsConfirmedStoreUnreadable: false })
                ? accountPhones.ConfirmedIds
                : new HashSet<string>(StringComparer.Ordinal);
        }
        away?.SetDisplayAway(true);
        host.Locked(snapshot);
        lock (stateGate)
        {
            Changed?.Invoke();
        }
    }

    public void CancelInput()
    {
        host.CancelInput();
    }

    /// <summary>
    /// Needs sign-in. After that, either the preference or away entitlement turns the pad on. For
    /// example, preference off but entitled gives true.
    /// </summary>
    public bool PhoneEnabled => GateMet && (Preference || (away?.IsEntitled ?? false));

    public IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> FrameDemand
    {
        get
        {
            // Status is read outside stateGate. Only availability is read under it.
            var status = host.Status;
            bool available;
            lock (stateGate) available = PadHostStates.IsAvailable(availability);
            return ResolveFrameDemand(status, available);
        }
    }

    /// Which keys of which layouts need images: none without a connection or
    /// availability, the default pad before anything is negotiated, otherwise
    /// what the host publishes in ImageLayouts.
    public static IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> ResolveFrameDemand(
        PhonePadStatus status, bool available)
    {
        // With no connection or no availability, no images are wanted. With nothing negotiated and
        // no layouts, the default pad gets keys 0 through 8 (Enumerable.Range(0, 9)). Otherwise
        // each published layout is kept unless its key set is empty.
        if (status.Connected == 0 || !available)
            return new Dictionary<PadTileLayout, IReadOnlySet<int>>();
        // Nothing negotiated yet and the phone wants the first state: send nothing.
        if (status.ImageKeys is null && status.StateWanted)
            return new Dictionary<PadTileLayout, IReadOnlySet<int>>();
        if (status.ImageKeys is null
            && status.Layouts.Count == 0
            && status.Connected > 0)
        {
            return new Dictionary<PadTileLayout, IReadOnlySet<int>>
            {
                [PadTileLayout.Pad236] = new HashSet<int>(Enumerable.Range(0, 9)),
            };
        }
        return status.ImageLayouts
            .Where(pair => pair.Value.Count > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// Renders the images a phone's pads are missing and hands them to the host.
    public void PublishTiles(
        IReadOnlyList<AgentSession> tiles,
        TileRenderer.TileStyle style)
    {
        // The stamp is UTC ticks divided by 10, which is microseconds, and is shared by every
        // layout in this call. Keys are rendered in ascending order. Keys 0 to 7 take the session
        // at that index, or null past the end of the list. Higher keys always render with no
        // session.
        ulong stamp = (ulong)(DateTimeOffset.UtcNow.UtcTicks / 10);
        foreach (var (layout, demand) in FrameDemand)
        {
            var images = new List<(int Key, byte[] Tile)>();
            foreach (int key in demand.OrderBy(key => key))
            {
                var session = key <= 7 ? tiles.ElementAtOrDefault(key) : null;
                images.Add((key, TileRenderer.Render(session, style, layout.Size(key).Width)));
            }
            // Each layout is published separately with the same content map and stamp.
            host.Publish(0, 1, ContentMap(tiles, style), images, stamp, layout);
        }
    }

    /// <summary>
    /// One field per session joined with "|", with "veltaro" for a null slot, then the style. For
    /// example, one session with brightness 0.75, one-alarm colour on and text shown gives
    /// "id:Status:Title|style=0.75,1,0".
    /// </summary>
    public static string ContentMap(
        IReadOnlyList<AgentSession> tiles, TileRenderer.TileStyle style) =>
        string.Join("|", tiles.Select(session =>
            session is null
                ? "veltaro"
                : $"{session.Id}:{session.Status}:{session.Title}"))
        + "|style=" + style.BrightnessFactor.ToString("0.###")
        + "," + (style.OneAlarmColour ? 1 : 0)
        + "," + (style.TextHidden ? 1 : 0);

    public void Dispose()
    {
        bool subscribedApproval;
        lock (stateGate)
        {
            // disposed is set first under stateGate, so later timer syncs and fired callbacks stop
            // at their disposed check. Host handlers are detached outside the lock, and the host
            // is disposed last, after the away runtime and phone list stop.
            disposed = true;
            approvalLimitTimer?.Dispose();
            approvalLimitTimer = null;
            approvalLimitTimerTarget = null;
            subscribedApproval = hostApprovalSubscribed;
            hostApprovalSubscribed = false;
            approvalRequested = null;
            pendingApproval = null;
            approvalGate.SetPending(null);
            unsupportedPhones.Clear();
        }
        if (subscribedApproval)
        {
            host.ApprovalRequested -= OnHostApprovalRequested;
        }
        host.ApprovalEnded -= OnHostApprovalEnded;
        host.ApprovalUnsupported -= OnHostApprovalUnsupported;
        away?.Dispose();
        accountPhones?.Stop();
        lock (stateGate)
        {
            padHostCheckTimer?.Dispose();
            padHostCheckTimer = null;
        }
        host.Dispose();
    }

    /// <summary>
    /// Copies each listed setting and swaps in the given authorizer, falling back to the source's
    /// authorizer if it is null.
    /// </summary>
    private static PhonePadHostConfiguration WithAuthorizer(PhonePadHostConfiguration source, IPadAuthorizer authorizer) =>
        new()
        {
            Identity = source.Identity,
            TrustStorage = source.TrustStorage,
            Authorizer = authorizer ?? source.Authorizer,
            Registrar = source.Registrar,
            NetworkCategories = source.NetworkCategories,
            InterfaceAddresses = source.InterfaceAddresses,
            Policy = source.Policy,
            Defaults = source.Defaults,
            ServiceName = source.ServiceName,
            Domain = source.Domain,
            FixedPort = source.FixedPort,
            BindAddresses = source.BindAddresses,
            MonitorNetwork = source.MonitorNetwork,
            AllowLoopback = source.AllowLoopback,
        };

    private (bool Offering, string? Fingerprint)? PadHostIntent()
    {
        // Three outcomes. Withdraw (false, null) when inactive or when the host reports an error.
        // Offer with the fingerprint when the host is running. null while the host is still
        // starting, which publishes nothing.
        if (!Active)
        {
            return (false, null);
        }
        var status = host.Status;
        if (status.Running && status.Fingerprint is { } fingerprint)
        {
            return (true, fingerprint);
        }
        if (status.Error is not null)
        {
            return (false, null);
        }
        return null;
    }

    /// Posts at most once per intent, on entering or leaving the state and when
    /// the computer's name or version changes, and again after a day. A failed
    /// publish waits five minutes before the next attempt.
    private void PublishPadHostIfNeeded()
    {
        // Called under stateGate. It needs an account with a token, no publish in flight and the
        // retry time passed. publishing is set before the task starts, so another call under the
        // same lock cannot start a second one. now is captured before the task starts, so
        // publishedAt and retryAfter count from the moment the attempt started. A failed or
        // throwing attempt started at time T allows the next one at T plus five minutes. A blank
        // machine name is published as "Computer".
        var now = clock();
        if (account is not { Token: not null } || publishing || now < retryAfter)
        {
            return;
        }
        if (PadHostIntent() is not { } intent)
        {
            return;
        }
        string name = string.IsNullOrWhiteSpace(Environment.MachineName)
            ? "Computer"
            : Environment.MachineName.Trim();
        string version = "1.4.2";
        if (publishedIntent == intent && publishedName == name && publishedVersion == version &&
            now - publishedAt < TimeSpan.FromHours(24))
        {
            return;
        }
        // The task body takes stateGate, which this code can be running under.
        publishing = true;
        _ = Task.Run(async () =>
        {
            bool published;
            try
            {
                published = await account.PublishPadHost(
                    intent.Offering, intent.Fingerprint, name, version).ConfigureAwait(false);
            }
            catch (Exception)
            {
                published = false;
            }
            lock (stateGate)
            {
                publishing = false;
                if (published)
                {
                    publishedIntent = intent;
                    publishedName = name;
                    publishedVersion = version;
                    publishedAt = now;
                }
                else
                {
                    retryAfter = now + TimeSpan.FromMinutes(5);
                }
            }
        });
    }
}
