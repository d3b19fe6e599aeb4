using System.Threading;
using System.Threading.Tasks;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// <summary>Owns a recovered install code for the process lifetime and keeps
/// the resumed claim off the render loop.</summary>
public sealed class InstallFunnel
{
    private static InstallFunnel? shared;

    private readonly InstallCodeStore store;
    private readonly InstallClaimClient claim;
    /// Diagnostic lines only; never the code.
    private readonly System.Action<string>? log;
    private readonly object gate = new();
    private string? claimed;
    private string? inFlight;
    /// <summary>
    /// This is set by Start. Until then, claims run with the default token, which is never
    /// cancelled.
    /// </summary>
    private CancellationToken lifetime;

    public InstallFunnel(
        InstallCodeStore store,
        InstallClaimClient claim,
        System.Action<string>? log = null)
    {
        this.store = store;
        this.claim = claim;
        this.log = log;
        var initial = store.Read();
        // Only a claimed code is exposed. A stored but unclaimed code stays hidden from buy links.
        claimed = initial is { Claimed: true } ? initial.Code : null;
    }

    public static InstallFunnel? Shared => shared;

    /// <summary>Sets the process-wide instance.</summary>
    public static void Attach(InstallFunnel funnel) => shared = funnel;

    /// <summary>The claimed code, or null while none is claimed.</summary>
    public string? Code { get { lock (gate) return claimed; } }

    /// <summary>Appends the claimed code to a buy URL; the URL is unchanged
    /// while no code is claimed.</summary>
    public string BuyUrl(string url) => Code is { } code ? InstallCode.AppendToUrl(url, code) : url;

    /// <summary>The process-wide buy URL, or the plain URL before the first recovery.</summary>
    public static string Buy(string url) => shared?.BuyUrl(url) ?? url;

    public void Start(CancellationToken token)
    {
        lifetime = token;
        var persisted = store.Read();
        // The store is read again because the state may have changed since construction.
        lock (gate) claimed = persisted is { Claimed: true } ? persisted.Code : null;
        // The resumed claim runs detached here.
        if (persisted is { Claimed: false })
        {
            Begin();
        }
    }

    /// <summary>Recovers a code handed to the running instance. Validates by
    /// storing: a state already claimed keeps its code and repeats no claim.
    /// An unclaimed state resumes its own code's claim rather than racing the
    /// handoff's.</summary>
    public bool Accept(string? code)
    {
        // When the save is refused but an unclaimed code is already stored, that stored code's
        // claim is resumed, and false is still returned.
        var stored = store.Save(code);
        log?.Invoke($"INSTALL_CODE stored={stored}");
        if (!stored)
        {
            var existing = store.Read();
            if (existing is null or { Claimed: true })
            {
                return false;
            }
        }
        Begin();
        return stored;
    }

    private void Begin() =>
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var code = await ClaimPendingAsync(lifetime).ConfigureAwait(false);
                if (code.HasValue)
                {
                    // Any outcome other than Claimed has already made ClaimPendingAsync forget the
                    // code.
                    log?.Invoke(code == InstallClaimOutcome.Claimed
                        ? "INSTALL_CLAIM claimed=true"
                        : "INSTALL_CLAIM claimed=false forgotten=true");
                }
            }
            catch (System.OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
            {
                log?.Invoke($"INSTALL_CLAIM error={exception.GetType().Name}");
            }
        });

    public async Task<InstallClaimOutcome?> ClaimPendingAsync(CancellationToken token)
    {
        var state = store.Read();
        if (state is null or { Claimed: true })
        {
            return null;
        }
        var code = state.Code;
        // Only one claim runs at a time. A concurrent caller gets null, just as it would when
        // there is nothing to claim.
        lock (gate)
        {
            if (inFlight is not null)
            {
                return null;
            }
            inFlight = code;
        }
        try
        {
            var outcome = await claim.ClaimAsync(code, token).ConfigureAwait(false);
            if (outcome == InstallClaimOutcome.Claimed)
            {
                store.MarkClaimed();
                lock (gate) claimed = code;
            }
            else
            {
                // Every outcome other than Claimed discards the stored code, so it will not be
                // retried.
                store.Forget();
                lock (gate) claimed = null;
            }
            return outcome;
        }
        finally
        {
            lock (gate)
            {
                // The slot is cleared only if it still holds this call's code.
                if (inFlight == code)
                {
                    inFlight = null;
                }
            }
        }
    }
}
