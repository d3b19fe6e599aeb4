/*
 * Keeps this computer's account sign-in in step with the account service and decides whether core
 * features may run. A saved credential is loaded at start, checked locally against its expiry and
 * a 30-day re-verification window, and re-verified against the profile endpoint each minute and
 * whenever connectivity returns. Sign-in uses a device-code handoff: it starts a request, opens
 * the browser on a checked verification page, and polls until a token arrives, the request expires
 * or it is cancelled. A semaphore serialises every change to shared state. Two counters,
 * generation and validation, let results that finish late recognise they are stale and drop
 * themselves. The same token then backs the licence key, sync secret, phone pad and checkout
 * requests.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Veltaro.PhonePad;

namespace Veltaro.Host
{
    public sealed class AccountController : IDisposable
    {
        /// <summary>
        /// Shape checks for server values: a token is exactly 43 URL-safe base64 characters, and a
        /// fingerprint is 64 lowercase hex digits.
        /// </summary>
        private static readonly Regex TokenShape = new Regex("^[A-Za-z0-9_-]{43}$");
        private static readonly Regex MachineIdShape = new Regex("^[A-Za-z0-9_-]{22}$");
        private static readonly Regex FingerprintShape = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// A sync code is the fixed prefix followed by eight groups of four characters from the
        /// base32 alphabet (A–Z and 2–7), joined by dashes.
        /// </summary>
        private static readonly Regex SyncCodeShape = new Regex("^ORB1-(?:[A-Z2-7]{4}-){7}[A-Z2-7]{4}$");

        private readonly IAccountCredentialStore store;
        private readonly IAccountNetworking client;
        /// <summary>
        /// Each delegate below defaults in the constructor to the real behaviour, so callers can
        /// inject a clock, a delay or a browser opener to drive time and I/O from outside.
        /// </summary>
        private readonly Action<Uri> openWebsite;
        private readonly Func<DateTimeOffset> now;
        private readonly Func<TimeSpan, CancellationToken, Task> pause;
        private readonly Func<string> machineID;
        private readonly bool monitorConnectivity;
        private readonly Action<string> log;
        /// <summary>
        /// Serialises all reads and writes of the credential, profile and status. It allows one
        /// holder at a time, and every public method acquires it and then releases it in a finally
        /// block.
        /// </summary>
        private readonly SemaphoreSlim actor = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards only the signing token source, which Stop and SignOut cancel without waiting for
        /// the semaphore.
        /// </summary>
        private readonly object signGate = new object();
        private AccountCredential credential;
        /// <summary>
        /// Bumped by Stop, SignOut, Invalidate and a committed sign-in. Async paths capture it
        /// before awaiting and discard their results if it has moved, so a sign-out cannot be
        /// overwritten by a sign-in reply that arrives late.
        /// </summary>
        private int generation;
        /// <summary>
        /// Bumped for each profile check, each invalidation and each offline transition. A profile
        /// reply is applied only if no newer check or invalidation has happened since the request
        /// left.
        /// </summary>
        private int validation;
        /// <summary>
        /// Cancellation source of the sign-in currently in progress, or null. The finally block of
        /// SignIn disposes it only when it is still that attempt's own source.
        /// </summary>
        private CancellationTokenSource signing;
        private Timer timer;
        private bool networkWatched;

        public AccountProfile Profile { get; private set; }
        public string CurrentDeviceId { get; private set; }
        public string Status { get; private set; } =
            "Sign in on veltaro.com to connect this computer.";
        public string UserCode { get; private set; } = "";
        public bool SigningIn { get; private set; } = false;
        public bool CoreAccessAllowed { get; private set; }
        public bool Available { get; }
        public event Action Changed;
        public Action<string> OnVerifiedRole { get; set; }
        public event Action<AccountProfile, bool> OnProfileVerified;
        public Action<bool> OnCoreAccessChange { get; set; }
        public Action OnSignedOut { get; set; }
        /// <summary>
        /// Handed out only after the profile has been verified online. Offline, or before the first
        /// check, this is null even when AllowsCoreUse is true.
        /// </summary>
        public string Token =>
            Profile != null && AllowsCoreUse ? credential?.Token : null;
        /// <summary>
        /// Unlike Token, this needs no verified profile, so a computer can stay signed in while
        /// offline within its validity window.
        /// </summary>
        public bool IsSignedIn => Available && AllowsCoreUse;
        /// <summary>
        /// Combines account and installation IDs, for example "acct/inst", so phone lists are
        /// scoped to one account on one installation.
        /// </summary>
        public string PhoneListOwner =>
            IsSignedIn && credential?.AccountID is string accountID
                ? accountID + "/" + credential.InstallationID : null;
        public bool AllowsCoreUse
        {
            get
            {
                // When accounts are unavailable, core use is never gated.
                if (!Available) return true;
                string token = credential?.Token;
                if (token == null || !TokenShape.IsMatch(token)) return false;
                if (!credential.VerifiedAt.HasValue ||
                    !credential.ExpiresAt.HasValue) return false;
                DateTimeOffset verified = credential.VerifiedAt.Value;
                DateTimeOffset expires = credential.ExpiresAt.Value;
                DateTimeOffset current = now();
                // Three conditions must all hold: verification is not in the future, expiry has
                // not passed, and verification is under 30 days old. For example, a credential
                // verified at day 0 that expires at day 60 stops allowing use at day 30, even
                // though it has not expired.
                return verified <= current && current < expires &&
                    current < verified.AddDays(30);
            }
        }

        public AccountController(
            bool? available = null, IAccountCredentialStore store = null,
            IAccountNetworking client = null, Func<string> machineID = null,
            Action<Uri> openWebsite = null, Func<DateTimeOffset> now = null,
            Func<TimeSpan, CancellationToken, Task> pause = null,
            bool monitorConnectivity = true, Action<string> log = null)
        {
            // Available defaults to true. A false value turns most operations into no-ops, and the
            // constructor sets CoreAccessAllowed to true to match AllowsCoreUse.
            Available = available ?? true;
            this.store = store ?? new AccountCredentialStore();
            this.client = client ?? new AccountClient();
            this.machineID = machineID ?? (() => MachineID.Resolve());
            // The default opener hands the URL to the shell, which opens it in the user's default
            // browser.
            this.openWebsite = openWebsite ?? (url => Process.Start(new ProcessStartInfo
            {
                FileName = url.ToString(),
                UseShellExecute = true
            }));
            this.now = now ?? (() => DateTimeOffset.UtcNow);
            this.pause = pause ?? ((delay, cancellationToken) =>
                Task.Delay(delay, cancellationToken));
            this.monitorConnectivity = monitorConnectivity;
            this.log = log;
            CoreAccessAllowed = !Available;
        }

        public void Dispose()
        {
            // Blocks on Stop so the timer is paused and pending state is cleared before the
            // semaphore and timer are disposed.
            Stop().GetAwaiter().GetResult();
            timer?.Dispose();
            if (networkWatched)
            {
                try
                {
                    // The handler is detached only if Start attached it, as tracked by
                    // networkWatched.
                    NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
                }
                catch (NetworkInformationException)
                {
                    // Shutdown continues if the platform watcher is unavailable.
                }
                networkWatched = false;
            }
            actor.Dispose();
            lock (signGate)
            {
                // Cancels a sign-in whose poll loop might still be waiting, then drops the source.
                signing?.Cancel();
                signing?.Dispose();
                signing = null;
            }
        }

        public async Task Start()
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                // When accounts are unavailable, Start loads nothing and starts no timer.
                if (!Available) return;
                try { credential = store.Load(); }
                catch (AccountException)
                {
                    // An unreadable store leaves the credential unset and starts no timer, so no
                    // refresh runs until Start is called again.
                    Status = "Your saved account could not be read.";
                    Changed?.Invoke();
                    return;
                }
                // Applies the loaded credential at once, so core access reflects the local
                // validity window before any network check.
                UpdateCoreAccess();
                if (timer == null)
                {
                    // Fires immediately and then every minute. Each tick starts a Refresh and
                    // discards its task; because Refresh waits on the semaphore, overlapping ticks
                    // queue rather than run together.
                    timer = new Timer(_ =>
                    {
                        _ = Refresh();
                    }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
                }
                else
                {
                    // A restart after Stop reuses the paused timer and makes it fire immediately
                    // again.
                    timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(1));
                }
                // Subscribes at most once for the controller's lifetime, and only when
                // connectivity monitoring was requested.
                if (monitorConnectivity && !networkWatched)
                {
                    networkWatched = true;
                    NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
                }
            }
            finally
            {
                actor.Release();
            }
        }

        private void NetworkChanged(
            object sender, NetworkAvailabilityEventArgs arguments)
        {
            // The returned task is not awaited, so the event thread does not wait for the network
            // check.
            ConnectivityChanged(arguments.IsAvailable);
        }

        private void CancelPendingSignIn()
        {
            lock (signGate)
            {
                // Only cancels. Disposal is left to the owning SignIn call, whose finally block
                // checks that the source is still its own.
                signing?.Cancel();
            }
        }

        public async Task Stop()
        {
            // Bumping generation and cancelling happen before waiting for the semaphore, so a
            // sign-in in flight sees the change even while this call waits its turn.
            Interlocked.Increment(ref generation);
            CancelPendingSignIn();
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                // Pauses the timer rather than disposing it, so Start can resume it.
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
                bool wasSigningIn = SigningIn;
                Profile = null;
                CurrentDeviceId = null;
                // Clears only the in-memory credential. The store is not touched, so the next
                // Start loads the saved sign-in again.
                credential = null;
                SigningIn = false;
                UserCode = "";
                // Passing null tells listeners there is no verified role any more.
                OnVerifiedRole?.Invoke(null);
                UpdateCoreAccess();
                Changed?.Invoke();
                if (wasSigningIn) Log("sign_in cancelled (stop)");
            }
            finally
            {
                actor.Release();
            }
        }

        public async Task ConnectivityChanged(bool connected)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!Available) return;
                if (connected)
                {
                    // Coming back online re-verifies at once instead of waiting for the next timer
                    // tick.
                    await RefreshCore().ConfigureAwait(false);
                    return;
                }
                // Bumping validation first makes any profile reply still in flight stale, so it
                // cannot put back the profile cleared below.
                validation++;
                // A credential that has expired is invalidated now. One that is still valid is
                // kept, so core use can carry on offline.
                CheckLocalExpiry();
                // The profile is dropped while offline, which makes Token null and pauses online
                // features until the next successful check.
                Profile = null;
                CurrentDeviceId = null;
                OnVerifiedRole?.Invoke(null);
                Status =
                    "Offline. A verified, unexpired sign-in keeps this computer working; " +
                    "sync waits for a connection.";
                UpdateCoreAccess();
                Changed?.Invoke();
            }
            finally
            {
                actor.Release();
            }
        }

        private void CheckLocalExpiry()
        {
            // Does nothing without an expiry. The credential checks below use null-conditional
            // access because the credential may be null.
            if (!Available || credential?.ExpiresAt.HasValue != true) return;
            DateTimeOffset expiresAt = credential.ExpiresAt.Value;
            bool expired = now() >= expiresAt;
            // Also treats a verification time in the future as expired. For example, if the clock
            // is moved back to before VerifiedAt, now() < VerifiedAt and the sign-in is
            // invalidated.
            bool renewalPolicyExpired = credential?.VerifiedAt != null &&
                (now() >= credential.VerifiedAt.Value.AddDays(30) ||
                 now() < credential.VerifiedAt.Value);
            if (expired || renewalPolicyExpired)
                Invalidate("Your sign-in expired. Sign in again.");
        }

        private void UpdateCoreAccess()
        {
            bool allowed = AllowsCoreUse;
            // Raises OnCoreAccessChange only when the value actually flips, so repeated refreshes
            // do not re-notify listeners.
            if (allowed == CoreAccessAllowed) return;
            CoreAccessAllowed = allowed;
            OnCoreAccessChange?.Invoke(allowed);
        }

        public async Task Refresh()
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try { await RefreshCore().ConfigureAwait(false); }
            finally { actor.Release(); }
        }

        /// <summary>
        /// newSignIn is passed on to OnProfileVerified so listeners can tell a fresh sign-in from a
        /// routine re-check. Callers must already hold the semaphore, since this method does not
        /// acquire it.
        /// </summary>
        private async Task RefreshCore(bool newSignIn = false)
        {
            if (!Available) return;
            if (credential == null)
            {
                // Reloads from the store when the credential was cleared, for example by Stop, so
                // a later refresh can pick the saved sign-in back up.
                try { credential = store.Load(); }
                catch (AccountException)
                {
                    Status = "Your saved account could not be read.";
                    Changed?.Invoke();
                    return;
                }
            }
            string token = credential?.Token;
            // Without a token there is nothing to verify, and the status message is left
            // unchanged.
            if (token == null) return;
            CheckLocalExpiry();
            // CheckLocalExpiry may have invalidated the credential and cleared its token. In that
            // case Invalidate has already set the status, so this method stops here.
            if (credential?.Token != token) return;
            validation++;
            // Captures both counters before the network await. The reply is applied only if
            // neither has moved in the meantime.
            int ticket = validation;
            int revision = generation;
            // Refuses to send a token that has already expired locally.
            if (credential?.ExpiresAt is not { } expires || now() >= expires)
            {
                Invalidate("Your sign-in expired. Sign in again.");
                return;
            }
            byte[] data;
            int status;
            try
            {
                (data, status) = await client.Request(
                    "profile", "GET", token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is AccountException or
                HttpRequestException or System.IO.IOException or
                TaskCanceledException or InvalidOperationException)
            {
                // A network failure clears the profile only if this check is still the newest, so
                // a failure cannot undo a later successful check or a sign-out.
                if (revision == generation && ticket == validation)
                    FailVerification();
                return;
            }
            if (revision != generation || ticket != validation) return;
            // A 401 means the server rejected the token, so it is wiped locally and saved. Any
            // other non-200 status only clears the profile and keeps the credential.
            if (status == 401)
            {
                Invalidate("This computer was signed out. Sign in again.");
                return;
            }
            if (status != 200)
            {
                FailVerification();
                return;
            }
            // Checked again after the await, because the token may have expired while the request
            // was outstanding.
            if (now() >= expires)
            {
                Invalidate("Your sign-in expired. Sign in again.");
                return;
            }
            AccountProfile profile;
            string serverSessionExpires;
            string currentDeviceID;
            try
            {
                JsonObject reply =
                    JsonNode.Parse(data) as JsonObject ?? throw new JsonException();
                profile = ParseProfile(
                    reply["profile"] as JsonObject ?? throw new JsonException());
                // sessionExpiresAt is optional; a missing value gives null, and the stored expiry
                // is then kept.
                serverSessionExpires = (string)reply["sessionExpiresAt"];
                currentDeviceID = ParseCurrentDeviceId(reply);
            }
            catch (Exception exception) when (
                exception is System.Text.Json.JsonException or
                FormatException or InvalidOperationException or InvalidCastException)
            {
                FailVerification();
                return;
            }
            DateTimeOffset verifiedAt = now();
            // Changes go to a clone, so the live credential is not partly updated if something
            // fails before the swap.
            AccountCredential updated = credential.Clone();
            updated.VerifiedAt = verifiedAt;
            updated.AccountID = profile.Id;
            if (serverSessionExpires is string expiresText)
            {
                DateTimeOffset? serverExpires = ParseDate(expiresText);
                // A server expiry is adopted only if it is still in the future at verification
                // time. It can extend or shorten the stored expiry.
                if (serverExpires is { } serverExpiry &&
                    serverExpiry > verifiedAt)
                    updated.ExpiresAt = serverExpiry;
            }
            // Limits writes to the store: it saves on the first verification, on an expiry or
            // account change, or once an hour has passed. With a one-minute timer and no other
            // change, a credential verified at 10:00 is saved again only at the first check from
            // 11:00 on.
            if (credential.VerifiedAt == null ||
                updated.ExpiresAt != credential.ExpiresAt ||
                updated.AccountID != credential.AccountID ||
                verifiedAt - credential.VerifiedAt.Value >= TimeSpan.FromHours(1))
            {
                // A failed save is ignored. The in-memory credential is still updated, and the
                // next hourly save tries again.
                try { store.Save(updated); }
                catch (AccountException) { }
            }
            credential = updated;
            Profile = profile;
            // A reply with no device ID keeps the device ID already known.
            if (!string.IsNullOrWhiteSpace(currentDeviceID))
                CurrentDeviceId = currentDeviceID;
            OnVerifiedRole?.Invoke(Profile.Role);
            OnProfileVerified?.Invoke(Profile, newSignIn);
            Status = "Signed in as " + Profile.Email;
            UpdateCoreAccess();
            Changed?.Invoke();
        }
        private void FailVerification()
        {
            Profile = null;
            CurrentDeviceId = null;
            OnVerifiedRole?.Invoke(null);
            Status = "Unable to verify your sign-in. Try again when connected.";
            UpdateCoreAccess();
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs in three phases. It claims the sign-in state under the semaphore, then talks to the
        /// server without holding it, and takes the semaphore again only briefly to apply each
        /// result. Any result is applied only while generation still equals its value at the start.
        /// </summary>
        public async Task SignIn(string label, string appVersion)
        {
            CancellationToken cancellation;
            CancellationTokenSource cancellationSource;
            int revisionAtStart;
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second call while a sign-in is already running does nothing.
                if (!Available || SigningIn) return;
                CheckLocalExpiry();
                SigningIn = true;
                UserCode = "";
                Status = "Opening veltaro.com to sign in…";
                Changed?.Invoke();
                // The generation captured here identifies this attempt. Stop, SignOut or
                // Invalidate bump it, which silences every later step of the attempt.
                revisionAtStart = generation;
                lock (signGate)
                {
                    if (signing != null && revisionAtStart != generation)
                    {
                        SigningIn = false;
                        Status = "The earlier sign-in was cancelled. Start again.";
                        Changed?.Invoke();
                        return;
                    }
                    // Disposes any source left by an earlier attempt before creating this
                    // attempt's own source.
                    signing?.Dispose();
                    signing = new CancellationTokenSource();
                    cancellationSource = signing;
                    cancellation = cancellationSource.Token;
                }
            }
            finally
            {
                actor.Release();
            }
            int startedGeneration = revisionAtStart;
            try
            {
                // These values are read after the semaphore has been released. The existing
                // account ID decides below whether the start request asks for a new installation.
                bool wasSignedIn =
                    IsSignedIn && credential?.Token != null && credential.AccountID != null;
                string username = wasSignedIn ? credential.AccountID : null;
                // The machine ID is normalised so it compares equal to the InstallationID stored
                // by an earlier sign-in.
                string desiredDeviceID = MachineID.Normalise(machineID());
                // Already signed in on this same installation with a verified profile: the sign-in
                // is finished locally with no network round trip.
                if (credential?.InstallationID == desiredDeviceID &&
                    Profile != null && credential?.Token != null)
                {
                    Log("sign_in complete (existing)");
                    await EndSignIn(startedGeneration, null).ConfigureAwait(false);
                    return;
                }
                JsonObject startBody = new JsonObject
                {
                    ["label"] = Truncate(label, 64),
                    ["platform"] = "windows",
                    ["appVersion"] = Truncate(appVersion, 40),
                    ["deviceId"] = desiredDeviceID,
                    ["installationId"] = username is null ? desiredDeviceID : null
                };
                Log("handoff start");
                byte[] data;
                int status;
                try
                {
                    (data, status) = await client.Request(
                        "handoff/start", "POST", null, startBody).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is AccountException or
                    HttpRequestException or System.IO.IOException or
                    TaskCanceledException or InvalidOperationException or
                    JsonException)
                {
                    Log("handoff_error " + exception.GetType().Name);
                    await actor.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Only this attempt, if it is still current, may reset the visible state.
                        // If Stop or SignOut ran meanwhile, they already set the status.
                        if (Volatile.Read(ref generation) == startedGeneration)
                        {
                            SigningIn = false;
                            UserCode = "";
                            // Connection-level failures get a check-the-connection message. Other
                            // failures, such as a rejected or unreadable request, get a generic
                            // message.
                            Status = exception is HttpRequestException or
                                System.IO.IOException or TaskCanceledException
                                ? "Could not reach veltaro.com. Check the connection and try again."
                                : "veltaro.com could not start sign-in.";
                            Changed?.Invoke();
                        }
                    }
                    finally
                    {
                        actor.Release();
                    }
                    return;
                }
                // A cancelled attempt returns without touching status, since the canceller owns
                // it.
                if (cancellation.IsCancellationRequested) return;
                if (status != 200)
                {
                    await actor.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (Volatile.Read(ref generation) == startedGeneration)
                        {
                            SigningIn = false;
                            Status = "veltaro.com could not start sign-in.";
                            Changed?.Invoke();
                        }
                    }
                    finally
                    {
                        actor.Release();
                    }
                    return;
                }
                string deviceCode, userCode, browserUrl;
                int expiresIn, intervalSeconds;
                DateTimeOffset serverIssuedAt;
                try
                {
                    JsonObject node = JsonNode.Parse(data) as JsonObject ??
                        throw new JsonException();
                    if (node["success"]?.GetValue<bool>() != true)
                        throw new JsonException();
                    deviceCode = node["deviceCode"]?.GetValue<string>();
                    userCode = node["userCode"]?.GetValue<string>();
                    // The verification URL is read first, then a fallback field, and an empty
                    // value fails the URI parse below.
                    browserUrl = node["verificationUrl"]?.GetValue<string>() ??
                        node["browserUrl"]?.GetValue<string>() ?? "";
                    expiresIn = node["expiresIn"]?.GetValue<int>() ?? 0;
                    // The poll interval is clamped to 2–60 seconds and defaults to 5. For example,
                    // 1 becomes 2 and 120 becomes 60.
                    intervalSeconds = Math.Min(
                        60, Math.Max(2, node["interval"]?.GetValue<int>() ?? 5));
                    serverIssuedAt =
                        ParseDate(node["issuedAt"]?.GetValue<string>() ?? "") ??
                        throw new JsonException();
                    // The request lifetime must be 60–900 seconds, and both codes must be present.
                    if (deviceCode == null || userCode == null ||
                        expiresIn is < 60 or > 900)
                        throw new JsonException();
                    Uri uri = new Uri(browserUrl);
                    bool officialHost = uri.Host.Equals(
                        "veltaro.com", StringComparison.OrdinalIgnoreCase) ||
                        uri.Host.EndsWith(".veltaro.com",
                            StringComparison.OrdinalIgnoreCase);
                    bool localDevelopmentHost = uri.Scheme == Uri.UriSchemeHttp &&
                        uri.IsLoopback && uri.Port > 0;
                    // The page opened must be exactly /signin/code, with no user info, query or
                    // fragment. It must be HTTPS on the default port at the official domain or one
                    // of its subdomains, or plain HTTP on a loopback host.
                    if (uri.UserInfo != "" ||
                        uri.AbsolutePath != "/signin/code" ||
                        uri.Query != "" || uri.Fragment != "" ||
                        !(uri.Scheme == Uri.UriSchemeHttps &&
                            uri.IsDefaultPort && officialHost ||
                            localDevelopmentHost))
                        throw new JsonException();
                }
                catch (Exception exception) when (exception is
                    System.Text.Json.JsonException or FormatException or
                    InvalidCastException or UriFormatException)
                {
                    await actor.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (Volatile.Read(ref generation) == startedGeneration)
                        {
                            SigningIn = false;
                            Status = "veltaro.com returned an invalid sign-in response.";
                            Changed?.Invoke();
                        }
                    }
                    finally
                    {
                        actor.Release();
                    }
                    return;
                }
                await actor.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (cancellation.IsCancellationRequested ||
                        Volatile.Read(ref generation) != startedGeneration)
                        return;
                    // The code is shown in the status as well, and the status names the host, so
                    // the user can compare it with what the browser shows.
                    UserCode = userCode;
                    Uri verificationUri = new Uri(browserUrl);
                    // The browser is opened while the semaphore is held, and only if the attempt
                    // has not been cancelled or superseded.
                    openWebsite(verificationUri);
                    Status =
                        $"Check that {verificationUri.Authority} matches the browser, " +
                        $"then enter code {userCode}.";
                    Changed?.Invoke();
                    Log("browser opened");
                }
                finally
                {
                    actor.Release();
                }
                // The deadline is counted from the server's issue time, not the local clock. A
                // clock that is behind therefore gets a longer window, and one that is ahead gets
                // a shorter one.
                DateTimeOffset expiresAt = serverIssuedAt.AddSeconds(expiresIn);
                int delaySeconds = intervalSeconds;
                int? committedGeneration = null;
                Log("polling");
                while (now() < expiresAt &&
                    !cancellation.IsCancellationRequested)
                {
                    try
                    {
                        // The first poll also waits one interval, so the user has time to enter
                        // the code.
                        await pause(
                            TimeSpan.FromSeconds(delaySeconds),
                            cancellation).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        Log("sign_in cancelled (poll)");
                        return;
                    }
                    byte[] pollData;
                    int pollStatus;
                    try
                    {
                        (pollData, pollStatus) = await client.Request(
                            "handoff/poll", "POST", null,
                            new JsonObject { ["deviceCode"] = deviceCode }).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is AccountException or
                        HttpRequestException or System.IO.IOException or
                        TaskCanceledException or InvalidOperationException or
                        JsonException)
                    {
                        // A failed poll request is retried after the same delay unless the attempt
                        // was cancelled.
                        if (cancellation.IsCancellationRequested)
                            return;
                        continue;
                    }
                    if (cancellation.IsCancellationRequested) return;
                    if (pollStatus is >= 500 and < 600 or 429)
                    {
                        // Server errors double the delay. A 429 uses the larger of double the
                        // delay and the delay plus the retry increment. Both are capped at one
                        // second over the retry cap. For example, a delay of 5 becomes 10 after a
                        // 503.
                        delaySeconds = Math.Min(
                            AccountLimits.PollRetryCapSeconds + 1,
                            Math.Max(delaySeconds * 2,
                                pollStatus == 429
                                    ? delaySeconds + AccountLimits.RetryAfterIncrementSeconds
                                    : delaySeconds));
                        continue;
                    }
                    // Any other non-200 status ends polling and the sign-in. The deadline path is
                    // not taken.
                    if (pollStatus != 200)
                    {
                        await EndSignIn(startedGeneration,
                            "veltaro.com could not complete sign-in.").ConfigureAwait(false);
                        return;
                    }
                    JsonObject timedNode;
                    try
                    {
                        timedNode = JsonNode.Parse(pollData) as JsonObject ??
                            throw new JsonException();
                        if (timedNode["success"]?.GetValue<bool>() != true)
                            throw new JsonException();
                        // The user has not yet confirmed. The next delay is recomputed from the
                        // server's hint plus random jitter, so many clients do not poll in
                        // lockstep.
                        if (timedNode["pending"]?.GetValue<bool>() == true)
                        {
                            Log("poll pending, waiting");
                            int millisecondsUntilExpiry =
                                Math.Max(1, (int)Math.Min(int.MaxValue,
                                    (expiresAt - now()).TotalMilliseconds));
                            int serverInterval = Math.Min(
                                AccountLimits.PollRetryCapSeconds,
                                Math.Max(1, timedNode["interval"]?.GetValue<int>() ??
                                    AccountLimits.DefaultPollIntervalSeconds));
                            // For example, a hint of 5 gives 5000 ms. The jitter bound is max(500,
                            // 1000) capped at 1000, so 1000. The wait is then 5000–5999 ms,
                            // rounded up to 5 or 6 seconds, but never past the deadline and never
                            // below the minimum delay.
                            int serverMilliseconds =
                                serverInterval * 1000;
                            int jitterMilliseconds =
                                Math.Min(1000,
                                    Math.Max(500, serverMilliseconds / 5));
                            Random jitter = Random.Shared;
                            delaySeconds = (int)Math.Ceiling(
                                (Math.Min(millisecondsUntilExpiry,
                                    serverMilliseconds + jitter.Next(
                                        jitterMilliseconds))) / 1000.0);
                            delaySeconds = Math.Max(
                                AccountLimits.MinimumPollDelaySeconds,
                                delaySeconds);
                            continue;
                        }
                    }
                    catch (Exception exception) when (exception is
                        System.Text.Json.JsonException or InvalidOperationException or
                        InvalidCastException)
                    {
                        await EndSignIn(startedGeneration,
                            "veltaro.com returned an invalid sign-in response.").ConfigureAwait(false);
                        return;
                    }
                    await actor.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Re-checked after the semaphore is acquired, because Stop or SignOut may
                        // have run during the last poll.
                        if (cancellation.IsCancellationRequested ||
                            Volatile.Read(ref generation) != startedGeneration)
                            return;
                        AccountProfile profile;
                        string serverSessionExpires;
                        string currentDeviceID, newToken;
                        try
                        {
                            JsonObject node = timedNode;
                            profile = ParseProfile(
                                node["profile"] as JsonObject ?? throw new JsonException());
                            serverSessionExpires =
                                node["sessionExpiresAt"]?.GetValue<string>();
                            currentDeviceID = ParseCurrentDeviceId(node);
                            string responseDeviceID =
                                node["deviceId"]?.GetValue<string>();
                            string channel =
                                node["completionChannel"]?.GetValue<string>() ?? "";
                            newToken = node["token"]?.GetValue<string>();
                            // The response is rejected if the token is malformed or the completion
                            // channel is unexpected. It is also rejected if, when a user was
                            // already signed in and the reply names a device, that device differs
                            // from the saved account ID or the installation has changed.
                            if (!TokenShape.IsMatch(newToken ?? "") ||
                                (channel != "" && channel != "device-auth") ||
                                (wasSignedIn && responseDeviceID != null &&
                                    (responseDeviceID != username ||
                                     desiredDeviceID != credential?.InstallationID)))
                            {
                                throw new JsonException();
                            }
                            if (responseDeviceID is string responseDevice)
                            {
                                username = responseDevice == desiredDeviceID
                                    ? null : responseDevice;
                            }
                        }
                        catch (Exception exception) when (exception is
                            System.Text.Json.JsonException or InvalidOperationException or
                            InvalidCastException)
                        {
                            SigningIn = false;
                            UserCode = "";
                            Status = "veltaro.com returned an invalid sign-in response.";
                            Changed?.Invoke();
                            return;
                        }
                        DateTimeOffset issuedAt = now();
                        DateTimeOffset? parsedSessionExpires =
                            serverSessionExpires == null
                                ? null
                                : ParseDate(serverSessionExpires);
                        // A missing, unreadable or already-past session expiry falls back to the
                        // handoff deadline.
                        if (parsedSessionExpires is not { } sessionExpires ||
                            sessionExpires <= issuedAt)
                            sessionExpires = expiresAt;
                        // The new credential always records this machine's normalised ID as the
                        // installation.
                        var replacement = new AccountCredential
                        {
                            Token = newToken,
                            AccountID = profile.Id,
                            InstallationID = desiredDeviceID,
                            ExpiresAt = sessionExpires,
                            VerifiedAt = issuedAt
                        };
                        try
                        {
                            Log("token obtained");
                            Profile = profile;
                            CurrentDeviceId = currentDeviceID;
                            OnVerifiedRole?.Invoke(profile.Role);
                            // The credential is saved before generation is bumped and before it
                            // goes live. If saving fails, the catch below rolls back the profile
                            // and role already published, and the credential is not replaced.
                            store.Save(replacement);
                            // Bumping generation marks this sign-in as the newest change. Any
                            // older in-flight work then drops its results, and the follow-up
                            // refresh below can verify it is still current.
                            Volatile.Write(ref generation, generation + 1);
                            committedGeneration = generation;
                            credential = replacement;
                            Status = "Signed in as " + profile.Email;
                            UpdateCoreAccess();
                            // True when the server reports a current device other than this
                            // installation. The follow-up refresh then confirms the profile and
                            // reports the sign-in itself.
                            bool channelChanged =
                                currentDeviceID != null &&
                                currentDeviceID != credential?.InstallationID;
                            SigningIn = false;
                            // When the server reports a different current device, the follow-up
                            // refresh below reports the new sign-in instead.
                            if (!channelChanged)
                            {
                                OnProfileVerified?.Invoke(profile, true);
                            }
                            Changed?.Invoke();
                            Log(channelChanged
                                ? "ok -> handoff refresh"
                                : "ok -> no refresh");
                        }
                        catch (AccountException)
                        {
                            // The server issued a token but it could not be stored. The profile is
                            // withdrawn so that nothing runs on a credential that would not
                            // survive a restart.
                            Profile = null;
                            CurrentDeviceId = null;
                            OnVerifiedRole?.Invoke(null);
                            SigningIn = false;
                            UserCode = "";
                            Status = "Signed in, but the secure credential store is unavailable.";
                            Changed?.Invoke();
                        }
                    }
                    finally
                    {
                        actor.Release();
                    }
                    // Only a committed sign-in can need the follow-up refresh. It runs only when
                    // the device still differs and nothing has bumped generation since the commit.
                    if (committedGeneration != null)
                    {
                        await actor.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (CurrentDeviceId != null &&
                                CurrentDeviceId != credential?.InstallationID &&
                                !cancellation.IsCancellationRequested &&
                                Volatile.Read(ref generation) == committedGeneration)
                                await RefreshCore(true).ConfigureAwait(false);
                        }
                        finally
                        {
                            actor.Release();
                        }
                    }
                    return;
                }
                // Reached only when the deadline passes or the attempt is cancelled.
                await ExpireSignIn(startedGeneration).ConfigureAwait(false);
            }
            finally
            {
                lock (signGate)
                {
                    // A newer SignIn may have replaced the source, so only this attempt's own
                    // source is disposed.
                    if (ReferenceEquals(signing, cancellationSource))
                    {
                        signing.Dispose();
                        signing = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the sign-in state and reports that the request expired, but only while the
        /// attempt's generation is still current.
        /// </summary>
        private async Task ExpireSignIn(int revision)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Volatile.Read(ref generation) != revision) return;
                SigningIn = false;
                UserCode = "";
                Status = "The sign-in request expired. Start again.";
                Changed?.Invoke();
                Log("sign_in expired");
            }
            finally
            {
                actor.Release();
            }
        }

        /// <summary>
        /// A null message keeps a signed-in status, as used on the existing-installation path.
        /// Otherwise the given message replaces the status.
        /// </summary>
        private async Task EndSignIn(int revision, string message)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Volatile.Read(ref generation) != revision) return;
                SigningIn = false;
                UserCode = "";
                if (message != null) Status = message;
                else if (Profile != null) Status = "Signed in as " + Profile.Email;
                Changed?.Invoke();
            }
            finally
            {
                actor.Release();
            }
        }

        public async Task SignOut()
        {
            // Generation is bumped and any sign-in is cancelled before waiting for the semaphore,
            // so a poll that finishes meanwhile is discarded.
            Interlocked.Increment(ref generation);
            CancelPendingSignIn();
            string revoked;
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                revoked = credential?.Token;
                bool wasSigningIn = SigningIn;
                Invalidate("Signed out on this computer.");
                if (wasSigningIn) Log("sign_in cancelled (sign-out)");
            }
            finally
            {
                actor.Release();
            }
            // Server-side revocation runs in the background after the local sign-out. It removes
            // the pad host entry and then the session, and each failure is ignored so the local
            // sign-out always stands.
            if (revoked != null)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await client.Request("pad/host", "DELETE", revoked, null)
                            .ConfigureAwait(false);
                    }
                    catch (Exception) { }
                    try
                    {
                        await client.Request("session", "DELETE", revoked, null)
                            .ConfigureAwait(false);
                    }
                    catch (Exception) { }
                });
        }

        /// <summary>
        /// Callers must hold the semaphore. It wipes the token, expiry and verification time but
        /// keeps the account and installation IDs, and saves the wiped credential so the sign-out
        /// survives a restart.
        /// </summary>
        private void Invalidate(string message)
        {
            Interlocked.Increment(ref generation);
            validation++;
            bool wasSignedIn = credential?.Token != null;
            Profile = null;
            CurrentDeviceId = null;
            SigningIn = false;
            UserCode = "";
            OnVerifiedRole?.Invoke(null);
            // OnSignedOut is raised only when there was a token to lose.
            if (wasSignedIn) OnSignedOut?.Invoke();
            if (credential != null)
            {
                credential.Token = null;
                credential.ExpiresAt = null;
                credential.VerifiedAt = null;
            }
            UpdateCoreAccess();
            if (credential != null)
            {
                try { store.Save(credential); }
                catch (AccountException)
                {
                    // If the cleared credential cannot be saved, the old token may come back on
                    // the next load. The status then asks the user to remove the computer from
                    // their account page instead of showing the normal message.
                    Status = "Sign-out could not be saved. Remove this computer from your account page.";
                    Changed?.Invoke();
                    return;
                }
            }
            Status = message;
            Changed?.Invoke();
        }

        /// <summary>
        /// The signed-in token after the local expiry check, for work that calls the account
        /// service on its own; null when this computer is not signed in.
        /// </summary>
        public async Task<string> ValidToken()
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                CheckLocalExpiry();
                return Token;
            }
            finally
            {
                actor.Release();
            }
        }

        /// <summary>
        /// The semaphore is released during the network call. A clone of the credential and the
        /// generation are captured beforehand and checked afterward, so a key is not returned for a
        /// session that was replaced or signed out meanwhile.
        /// </summary>
        public async Task<string> FetchLicenceKey(string expectedMachineID)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            string token;
            int revision;
            AccountCredential tokenOwner;
            JsonObject body;
            try
            {
                CheckLocalExpiry();
                token = Token;
                if (token == null || credential is not { } ownedCredential)
                    throw AccountException.Unavailable();
                // A machine ID that differs from the stored installation fails with 409 before any
                // request is sent.
                if (!string.Equals(ownedCredential.InstallationID,
                    expectedMachineID, StringComparison.Ordinal))
                    throw AccountException.Http(409);
                tokenOwner = ownedCredential.Clone();
                revision = generation;
            }
            finally
            {
                actor.Release();
            }
            body = new JsonObject { ["deviceId"] = tokenOwner.InstallationID };
            var (data, status) = await client.Request(
                "licence-key", "POST", token, body).ConfigureAwait(false);
            Log($"licence_key -> {status}");
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                if (revision != generation ||
                    credential?.Token != token ||
                    Profile == null)
                    throw AccountException.Unavailable();
                // A 401 signs this computer out and still throws, so the caller learns that the
                // request failed.
                if (status == 401)
                    Invalidate("This computer was signed out. Sign in again.");
                if (status != 200) throw AccountException.Http(status);
                try
                {
                    JsonObject node =
                        JsonNode.Parse(data) as JsonObject ?? throw new JsonException();
                    // The reply must hold exactly one property, "key". The key must start with the
                    // prefix, be 9–2048 characters long and contain no whitespace, so an empty
                    // value after the prefix is rejected.
                    if (node.Count != 1 ||
                        node["key"]?.GetValue<string>() is not { } key ||
                        !key.StartsWith("VELTARO-", StringComparison.Ordinal) ||
                        key.Length is <= 8 or > 2048 ||
                        key.Any(char.IsWhiteSpace))
                        throw new JsonException();
                    return key;
                }
                catch (Exception exception) when (exception is
                    System.Text.Json.JsonException or InvalidOperationException or
                    InvalidCastException or FormatException)
                {
                    throw AccountException.InvalidResponse();
                }
            }
            finally
            {
                actor.Release();
            }
        }

        /// <summary>
        /// The semaphore is held across the whole request, so other account operations wait until
        /// it finishes.
        /// </summary>
        public async Task LinkSync(string groupId, string auth)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                CheckLocalExpiry();
                string token = Token;
                if (token == null) throw AccountException.Unavailable();
                var body = new JsonObject { ["auth"] = auth, ["groupId"] = groupId };
                var (_, status) = await client.Request(
                    "sync", "POST", token, body).ConfigureAwait(false);
                if (status != 200) throw AccountException.Http(status);
            }
            finally
            {
                actor.Release();
            }
        }

        public async Task<string> FetchSyncSecret()
        {
            var (data, status) = await SyncSecretRequest("GET", null).ConfigureAwait(false);
            LogSyncSecret("GET", status, data);
            // A 404 with the error code no_sync_secret means no secret exists yet, which is
            // reported as null rather than as an error.
            if (status == 404 && ErrorField(data) == "no_sync_secret") return null;
            if (status != 200) throw AccountException.Http(status);
            return ParseSyncCode(data).code;
        }

        /// <summary>
        /// The step label only changes what is logged. The request itself is always a POST.
        /// </summary>
        public async Task<(string code, bool created)> StoreSyncSecret(
            string code, string step = "POST")
        {
            var body = new JsonObject { ["code"] = code };
            var (data, status) = await SyncSecretRequest("POST", body).ConfigureAwait(false);
            LogSyncSecret(step, status, data);
            if (status != 200) throw AccountException.Http(status);
            return ParseSyncCode(data);
        }

        public async Task RemoveSyncSecret()
        {
            var (_, status) = await SyncSecretRequest("DELETE", null).ConfigureAwait(false);
            if (status != 200) throw AccountException.Http(status);
        }

        /// <summary>
        /// Checks expiry and reads the token under the semaphore, and keeps holding it while the
        /// request runs.
        /// </summary>
        private async Task<(byte[] data, int status)> SyncSecretRequest(string method, JsonObject body)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                CheckLocalExpiry();
                string token = Token;
                if (token == null) throw AccountException.Unavailable();
                return await client.Request("sync-secret", method, token, body).ConfigureAwait(false);
            }
            finally
            {
                actor.Release();
            }
        }

        // Only the stable error code is recorded. The shared-code response is
        // the sync credential itself, so the code is never logged.
        private static string ErrorField(byte[] data)
        {
            try
            {
                // Returns the string error field, or null if the body is not a JSON object or has
                // no such string field.
                return (JsonNode.Parse(data) as JsonObject)?["error"] is JsonValue value &&
                    value.TryGetValue(out string text) ? text : null;
            }
            catch (Exception exception) when (exception is
                System.Text.Json.JsonException or ArgumentException or
                InvalidOperationException)
            {
                return null;
            }
        }

        private void LogSyncSecret(string step, int status, byte[] data)
        {
            log?.Invoke($"SYNC sync-secret {step} -> {status} {ErrorField(data) ?? "-"}");
        }

        private void Log(string line)
        {
            log?.Invoke("ACCOUNT " + line);
        }

        private static (string code, bool created) ParseSyncCode(byte[] data)
        {
            try
            {
                JsonObject node = JsonNode.Parse(data) as JsonObject ?? throw new System.Text.Json.JsonException();
                string code = node["code"]?.GetValue<string>() ?? throw new System.Text.Json.JsonException();
                // created counts as true only when it is present and is a JSON true. A missing or
                // non-boolean value gives false.
                bool wasCreated = node["created"] is JsonValue value && value.TryGetValue(out bool created) && created;
                if (!SyncCodeShape.IsMatch(code)) throw new System.Text.Json.JsonException();
                return (code, wasCreated);
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or
                InvalidOperationException or InvalidCastException or FormatException)
            {
                throw AccountException.InvalidResponse();
            }
        }
        /// <summary>
        /// Returns false instead of throwing for any local refusal or network failure. A true
        /// result means the server accepted the update.
        /// </summary>
        public async Task<bool> PublishPadHost(bool enabled, string fingerprint,
            string name, string appVersion)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                string token = Token;
                if (token == null) return false;
                // Enabling requires a well-formed fingerprint. Disabling sends a null fingerprint.
                if (enabled && (fingerprint == null ||
                    !FingerprintShape.IsMatch(fingerprint)))
                    return false;
                string safeName = Truncate(name.Trim(), 64);
                string safeVersion = Truncate(appVersion, 40);
                // The name is trimmed and cut to 64 characters and the version to 40. An empty
                // result for either refuses the request.
                if (safeName.Length == 0 || safeVersion.Length == 0) return false;
                var body = new JsonObject
                {
                    ["enabled"] = enabled,
                    ["fingerprint"] = enabled ? fingerprint : null,
                    ["name"] = safeName,
                    ["appVersion"] = safeVersion,
                    ["protocol"] = 2
                };
                byte[] data;
                int statusCode;
                try
                {
                    (data, statusCode) = await client.Request(
                        "pad/host", "POST", token, body).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is AccountException or
                    HttpRequestException or System.IO.IOException or
                    TaskCanceledException or InvalidOperationException)
                {
                    return false;
                }
                // A 401 triggers an immediate re-verification, which invalidates the token if the
                // profile endpoint rejects it too.
                if (statusCode == 401)
                    await RefreshCore().ConfigureAwait(false);
                // A successful reply may carry a renewed session expiry, which is adopted if it is
                // newer.
                if (statusCode == 200) AdoptRenewedExpiry(data, token);
                return statusCode == 200;
            }
            finally
            {
                actor.Release();
            }
        }

        public async Task<AccountPhonesFetch> FetchPadPhones()
        {
            await actor.WaitAsync().ConfigureAwait(false);
            byte[] data;
            int status;
            try
            {
                string token = Token;
                if (token == null) return new AccountPhonesFetch.Unavailable();
                try
                {
                    (data, status) = await client.Request(
                        "pad/phones", "GET", token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is AccountException or
                    HttpRequestException or System.IO.IOException or
                    TaskCanceledException or InvalidOperationException)
                {
                    return new AccountPhonesFetch.Unavailable();
                }
                // Re-verification runs while the semaphore is still held. Parsing below happens
                // after release, since it reads only the local reply.
                if (status == 401)
                    await RefreshCore().ConfigureAwait(false);
            }
            finally
            {
                actor.Release();
            }
            if (status != 200) return new AccountPhonesFetch.Unavailable();
            try
            {
                JsonObject node = JsonNode.Parse(data) as JsonObject ??
                    throw new JsonException();
                // A reply without a phones array is treated as unavailable, not as an empty list.
                if (node["phones"] is not JsonArray array) return new AccountPhonesFetch.Unavailable();
                var records = new System.Collections.Generic.List<AccountPhoneRecord>();
                foreach (JsonNode child in array)
                {
                    if (child is not JsonObject phone) continue;
                    string fingerprint = phone["phoneFingerprint"]?.GetValue<string>() ?? "";
                    string name = phone["displayName"]?.GetValue<string>() ?? "";
                    // Bad entries are skipped individually: a malformed fingerprint, an empty
                    // name, a name over 64 characters or a name with control characters.
                    if (!FingerprintShape.IsMatch(fingerprint) || name.Length == 0 ||
                        name.Length > 64 || name.Any(char.IsControl)) continue;
                    // The phone pad pins phones by their 32-byte public key, so an entry without
                    // one cannot be confirmed and is skipped like any other malformed entry.
                    byte[] publicKey = new byte[32];
                    // The buffer holds exactly 32 bytes. A longer decoded key fails to fit, and a
                    // shorter one fails the length check, so both are skipped.
                    if (!Convert.TryFromBase64String(phone["publicKey"]?.GetValue<string>() ?? "",
                        publicKey, out int keyLength) || keyLength != 32) continue;
                    byte protocol = 1;
                    // Protocol 2 maps to the v2 transport version. Any other or missing value
                    // stays at 1.
                    if (phone["protocol"]?.GetValue<int>() is 2)
                        protocol = PadTransportv2.Version;
                    records.Add(new AccountPhoneRecord
                    {
                        Id = phone["id"]?.GetValue<string>() ?? "",
                        Fingerprint = fingerprint,
                        DisplayName = name,
                        Protocol = protocol,
                        PublicKey = publicKey,
                        Platform = phone["platform"]?.GetValue<string>() ?? "ios"
                    });
                }
                return new AccountPhonesFetch.Phones(
                    records.Select(record => record.ToAccountPhone()).ToList(), now(), null);
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or
                FormatException or InvalidOperationException or InvalidCastException)
            {
                return new AccountPhonesFetch.Unavailable();
            }
        }

        public async Task<bool> RemovePhone(string id)
        {
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                string token = Token;
                if (token == null || id == null || id.Length == 0) return false;
                // The ID is escaped so it stays a single path segment.
                var path = "pad/phones/" + Uri.EscapeDataString(id);
                byte[] data;
                int status;
                try
                {
                    (data, status) = await client.Request(path, "DELETE", token)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is AccountException or
                    HttpRequestException or System.IO.IOException or
                    TaskCanceledException or InvalidOperationException)
                {
                    return false;
                }
                if (status == 401)
                    await RefreshCore().ConfigureAwait(false);
                return status == 200;
            }
            finally
            {
                actor.Release();
            }
        }
        /// <summary>
        /// Callers hold the semaphore. A renewal applies only to the token the request was made
        /// with, and only if the parsed expiry is in the future and differs from the current one. A
        /// failed save still updates the in-memory copy.
        /// </summary>
        private void AdoptRenewedExpiry(byte[] data, string token)
        {
            AccountCredential current = credential;
            if (current == null || current.Token != token) return;
            string expires;
            try
            {
                expires = (JsonNode.Parse(data) as JsonObject)?["sessionExpiresAt"]?.GetValue<string>();
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or
                InvalidOperationException)
            {
                return;
            }
            if (ParseDate(expires ?? "") is not { } renewed ||
                renewed <= now() || renewed == current.ExpiresAt) return;
            var updated = current.Clone();
            updated.ExpiresAt = renewed;
            try { store.Save(updated); }
            catch (AccountException) { }
            credential = updated;
        }

        internal static AccountProfile ParseProfile(JsonObject node)
        {
            // Fields are read with explicit casts, so a value of the wrong type throws and the
            // whole reply is rejected as invalid.
            string id = (string)node["id"];
            string email = (string)node["email"];
            string name = (string)node["displayName"];
            string role = (string)node["role"];
            bool updates = (bool)node["updateEmails"];
            // An empty ID or email is rejected.
            if (id.Length == 0 || email.Length == 0)
                throw new System.Text.Json.JsonException();
            // Developer and demo access are optional flags. They default to false when missing or
            // not booleans.
            bool isDeveloper =
                node["developer"] is JsonValue developer &&
                developer.TryGetValue(out bool developerValue) && developerValue;
            bool isDemoAccess =
                node["demoAccess"] is JsonValue demoAccess &&
                demoAccess.TryGetValue(out bool demoAccessValue) && demoAccessValue;
            return new AccountProfile(
                id, email, name, role, updates, isDeveloper, isDemoAccess);
        }

        /// <summary>
        /// Prefers a top-level deviceId. Otherwise it finds the entry in sessions whose id equals
        /// currentSession and takes its device_id. Either value is trimmed, and null means neither
        /// was found.
        /// </summary>
        internal static string ParseCurrentDeviceId(JsonObject reply)
        {
            if (reply["deviceId"] is JsonValue direct &&
                direct.TryGetValue(out string stable) &&
                !string.IsNullOrWhiteSpace(stable))
                return stable.Trim();
            if (reply["currentSession"] is JsonValue currentSession &&
                currentSession.TryGetValue(out string currentID) &&
                !string.IsNullOrWhiteSpace(currentID) &&
                reply["sessions"] is JsonArray sessions)
            {
                foreach (JsonNode node in sessions)
                {
                    if (node is not JsonObject session) continue;
                    if (session["id"] is JsonValue idValue &&
                        idValue.TryGetValue(out string id) &&
                        id == currentID &&
                        session["device_id"] is JsonValue deviceValue &&
                        deviceValue.TryGetValue(out string deviceID) &&
                        !string.IsNullOrWhiteSpace(deviceID))
                        return deviceID.Trim();
                }
            }
            return null;
        }
        public async Task<(Uri url, bool alreadyActive)> CreateAwayCheckoutUrlAsync()
        {
            // Only the token read is done under the semaphore. The checkout request runs without
            // it.
            if (!Available) return (null, false);
            string token;
            await actor.WaitAsync().ConfigureAwait(false);
            try
            {
                CheckLocalExpiry();
                token = Token;
            }
            finally
            {
                actor.Release();
            }
            // Any failure returns a null URL. Only a 409 sets alreadyActive to true.
            if (string.IsNullOrWhiteSpace(token)) return (null, false);

            try
            {
                var (data, status) = await client.AwayRequest(
                    "checkout", "POST", token, new JsonObject()).ConfigureAwait(false);
                if (status == 409)
                    return (null, true); // Away is already active.
                if (status != 200) return (null, false);
                // A body that is not an object gives a null node, and the URL check below then
                // rejects it.
                JsonObject node = JsonNode.Parse(data) as JsonObject;
                string urlText = node?["url"] is JsonValue urlValue &&
                    urlValue.TryGetValue(out string urlString) ? urlString : null;
                // Validate the server-provided URL before any caller opens it.
                if (!string.IsNullOrWhiteSpace(urlText) &&
                    Uri.TryCreate(urlText, UriKind.Absolute, out Uri parsed) &&
                    parsed.Scheme == Uri.UriSchemeHttps)
                {
                    // Stripe-hosted checkout: accept only a known Stripe host.
                    if (parsed.Host.Equals("checkout.stripe.com", StringComparison.OrdinalIgnoreCase) ||
                        parsed.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase))
                        return (parsed, false);
                }
                return (null, false);
            }
            catch (Exception exception) when (exception is
                AccountException or HttpRequestException or System.IO.IOException or
                TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
            {
                return (null, false);
            }
        }

        /// <summary>
        /// A text without an offset is taken as UTC, and the result is normalised to UTC.
        /// Unparseable text, including an empty string, gives null.
        /// </summary>
        public static DateTimeOffset? ParseDate(string text)
        {
            if (!DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTimeOffset date))
                return null;
            return date;
        }

        /// <summary>
        /// Cuts to the first maximum characters. For example, a 70-character label keeps its first
        /// 64.
        /// </summary>
        private static string Truncate(string value, int maximum) =>
            value.Length <= maximum ? value : value[..maximum];
    }
}
