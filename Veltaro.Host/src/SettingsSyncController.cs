/*
 * Serializes every settings-sync operation through a one-slot semaphore: each public entry point
 * takes it, then calls private Core methods that assume it is held. Start sets up the hourly timer
 * and the local backup. When the service is available, it also begins observing runtime changes,
 * resumes a removal or revocation saved on disk, and runs a poll. Observed local edits are
 * recorded and then turned into a synchronization round after a two-second quiet period.
 * Connection state (transport, version, Connected, DisplayCode) is shared across all operations.
 * Stop bumps a generation counter that CheckGeneration compares against after awaits, and Failed
 * sets a backoff time and status message and raises Changed.
 */
using System.Text;
using System.Text.Json.Nodes;
using Veltaro.Device;

namespace Veltaro.Host;

/// <summary>The settings sync actor. Tray actions, visible prompts, backup restore, and the hourly poll
/// run one queued session at a time; runtime changes enter from the observation bridge.</summary>
public sealed partial class SettingsSyncController : IDisposable
{
    /// <summary>
    /// When false, Start, SetEnabled, StartNew, Join, RemoveGroup and RotateCode return early, and
    /// PollCore stops right after local backup maintenance.
    /// </summary>
    bool serviceAvailable;
    WindowsSettingsStore store;
    SettingsSyncBridge bridge;
    public AccountController? Account { get; set; }
    string directory;
    ISyncCodeStore codeStore;
    /// <summary>
    /// Kept apart from codeStore so that a pending removal or revocation can still reach its old
    /// group after codeStore is cleared or replaced.
    /// </summary>
    ISyncCodeStore removalCodeStore, revocationCodeStore;
    Func<SyncCode, ISyncTransport>? transportFactory;
    /// <summary>
    /// Order of preference: an injected factory, then an account-backed transport when Account is
    /// set, otherwise a direct server transport.
    /// </summary>
    ISyncTransport TransportFor(SyncCode code)
        => transportFactory != null ? transportFactory(code)
            : Account != null ? new AccountSyncTransport(code, Account)
              : new ServerTransport(code, baseUrl: "https://veltaro.com");
    Func<DateTimeOffset> now;
    Action<string>? log;
    /// <summary>
    /// One-slot gate for every operation. SemaphoreSlim is not reentrant, so code that already
    /// holds it must call the Core methods, never the public wrappers, or it would wait forever.
    /// </summary>
    SemaphoreSlim actor = new(1, 1);

    /// <summary>
    /// Built lazily by Prepare; null means no sync operation has needed it yet, and several methods
    /// treat that as nothing to do.
    /// </summary>
    SyncEngine? engine;
    public bool Enabled { get; private set; }
    public bool Connected { get; private set; }
    public string Status { get; private set; } = "";
    public bool NeedsChoice { get; private set; }
    public bool HasBackup { get; private set; }
    public string? DisplayCode { get; private set; }
    /// <summary>
    /// Starts with every category in WindowsSettings.SyncCategories; SetCategory adds and removes
    /// entries and persists the sorted set.
    /// </summary>
    readonly HashSet<string> categories = new(WindowsSettings.SyncCategories, StringComparer.Ordinal);
    public IReadOnlySet<string> Categories => categories;
    public event Action? Changed;
    public Action? OnApply { get; set; }

    ISyncTransport? transport;
    /// <summary>
    /// The remote version last known for the current transport. Connect resets it to "0", and
    /// RemoveGroup passes it to Write.
    /// </summary>
    string? version;
    System.Threading.Timer? timer;
    /// <summary>
    /// Replaced on every accepted local edit; cancelling the previous source drops that edit's
    /// pending round.
    /// </summary>
    CancellationTokenSource? debounce;
    bool working;
    /// <summary>
    /// Set by Failed to now plus the backoff delay.
    /// </summary>
    DateTimeOffset retryAfter;
    int failures;
    SyncDocument? lastRemote;
    string RemovalPath => Path.Combine(directory, "sync-removal.json");
    string RevocationPath => Path.Combine(directory, "sync-revocation.json");

    ISyncTransport? removalTransport, revocationTransport;
    Removal? removal;
    Revocation? revocation;

    bool started;
    /// <summary>
    /// Incremented by Stop. Long operations capture it first and call CheckGeneration after awaits,
    /// so a changed value aborts them as cancelled.
    /// </summary>
    int generation;
    /// <summary>
    /// Set to true only at the end of a successful ConnectAccountChecked; cleared by Start, Stop,
    /// SetEnabled and RemoveGroup.
    /// </summary>
    bool accountLinked;

    public void Dispose()
    {
        // Stop waits for the actor, so any running operation finishes before the semaphore is
        // disposed below; the wait blocks the calling thread.
        Stop().GetAwaiter().GetResult();
        timer?.Dispose();
        debounce?.Dispose();
        bridge.Dispose();
        actor.Dispose();
    }

    /// <summary>The lazily-built synchronization engine: the device identity is created once and kept in
    /// the app settings store, the engine is wired to the store-backed bridge, and the presence of a local
    /// backup is published.</summary>
    SyncEngine Prepare()
    {
        // Later calls reuse the cached engine, so the device ID and file paths are fixed on the
        // first call.
        if (engine != null) return engine;
        string deviceID = store.GetString("veltaro.app.syncDeviceID");
        // An empty string means no ID was ever stored; the new GUID is persisted so later runs
        // keep the same device identity.
        if (deviceID.Length == 0)
        {
            deviceID = Guid.NewGuid().ToString();
            store.Set("veltaro.app.syncDeviceID", JsonValue.Create(deviceID));
        }
        // The engine gets its own copy of the category set, which is why SetCategory assigns a
        // fresh copy rather than relying on shared state.
        engine = new SyncEngine(Path.Combine(directory, "sync.json"),
                                Path.Combine(directory, "sync-backup.json"),
                                deviceID, bridge.Rules, now)
        {
            Categories = new HashSet<string>(categories),
        };
        HasBackup = engine.HasBackup;
        return engine;
    }

    /// <summary>Bounds and sweeps the local safety copy without requiring the account service.</summary>
    void MaintainLocalBackup()
        => HasBackup = SyncEngine.MaintainBackup(
            Path.Combine(directory, "sync-backup.json"), now());

    /// <summary>Start-time setup: the hourly poll timer, then—when the service is available—runtime
    /// observation, resuming a retained removal or revocation, greeting an account signed in at launch,
    /// and a synchronization round for groups that are already on.</summary>
    public async Task Start()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Guards against a second Start; Stop clears the flag so Start can run again.
            if (started) return;
            started = true;
            accountLinked = false;

            // First fires one hour after Start, then hourly. The callback discards Poll's task,
            // which waits its turn on the actor like any other operation.
            timer = new System.Threading.Timer(_ => { _ = Poll(); },
                null, TimeSpan.FromSeconds(3600), TimeSpan.FromSeconds(3600));
            // A backup failure is reported as an invalid response and ends Start, though the timer
            // is already running and started is already true.
            try { MaintainLocalBackup(); }
            catch (SyncException) { Failed(SyncException.InvalidResponse()); return; }
            if (!serviceAvailable) return;

            bridge.StartObserving();
            // Greet an account signed in at launch when sync was never switched either way.
            if (Account is { IsSignedIn: true } && store.Get("veltaro.app.syncEnabled") == null)
            {
                Enabled = true;
                store.Set("veltaro.app.syncEnabled", true);
            }
            // Disabled and nothing left to finish on disk: no engine or transport is built.
            if (!Enabled && !File.Exists(RemovalPath) && !File.Exists(RevocationPath)) return;
            if (File.Exists(RemovalPath))
            {
                Removal? saved = LoadRemoval();
                // A removal whose 30-day window has passed is ignored, so nothing resumes it.
                if (saved != null && now() < saved.Until) removal = saved;
            }
            if (File.Exists(RevocationPath) && LoadRevocation() is { } savedRevocation)
                revocation = savedRevocation;
            if (!Enabled && removal == null && revocation == null) return;
            try
            {
                // A saved removal or revocation whose code cannot be loaded keeps its record but
                // gets no transport.
                if (removal != null)
                {
                    var code = removalCodeStore.Load();
                    if (code != null) removalTransport = TransportFor(code);
                }
                if (revocation != null)
                {
                    var code = revocationCodeStore.Load();
                    if (code != null) revocationTransport = TransportFor(code);
                }

                var engine = Prepare();
                if (Enabled) engine.Enable();
                // With an account, no code is connected here; PollCore runs directly.
                if (Account != null)
                {
                    await PollCore().ConfigureAwait(false);
                }
                else if (codeStore.Load() is { } code)
                {
                    // Without an account, the saved code is connected only when sync is on, but
                    // the poll still runs, since this point is also reached for a pending removal
                    // or revocation.
                    if (Enabled) Connect(code);
                    await PollCore().ConfigureAwait(false);
                }
                Changed?.Invoke();
            }
            catch (Exception error) when (error is SyncException or IOException or AccountException)
            {
                Failed(error);
            }
        }
        finally
        {
            actor.Release();
        }
    }

    public async Task Stop()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Makes any operation that captured the earlier generation fail its next
            // CheckGeneration.
            generation++;
            accountLinked = false;
            // Cancels the delay of the pending debounced round so that round never calls
            // Synchronize.
            debounce?.Cancel();
            timer?.Dispose();
            timer = null;
            bridge.StopObserving();
            started = false;
        }
        finally { actor.Release(); }
    }

    Removal? LoadRemoval()
    {
        try
        {
            // Expects an object with a "document" object and an "until" string; any other shape
            // returns null, as does any read or parse error caught below.
            if (JsonNode.Parse(File.ReadAllBytes(RemovalPath)) is not JsonObject object_) return null;
            if (object_["document"] is not JsonObject) return null;
            // GetValue<string> throws InvalidOperationException when "until" is not a string; the
            // filter below turns that into null.
            var text = object_["until"]?.GetValue<string>();
            if (!DateTimeOffset.TryParse(text, out var until)) return null;
            // The nested document is serialized back to compact UTF-8 bytes so SyncDocument.Parse
            // reads it just as it reads the engine's own data.
            byte[] bytes = Encoding.UTF8.GetBytes(object_["document"]!.ToJsonString(Json.NoSpaces));
            return new Removal { Document = SyncDocument.Parse(bytes), Until = until };
        }
        catch (Exception error)
            when (error is IOException or InvalidOperationException or System.Text.Json.JsonException
                   or SyncException) { return null; }
    }

    Revocation? LoadRevocation()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllBytes(RevocationPath)) is not JsonObject object_) return null;
            // The version must be a JSON string; a number or missing value makes the record
            // unusable.
            if (object_["version"] is not JsonValue value || !value.TryGetValue(out string version))
                return null;
            return new Revocation { Version = version };
        }
        catch (Exception error)
            when (error is IOException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Turning sync on checks with the server; turning it off keeps local settings.</summary>
    public async Task SetEnabled(bool value)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Without the service this call does nothing: neither Enabled nor the stored flag
            // changes.
            if (!serviceAvailable) return;
            Enabled = value;
            // Persisting the choice makes Start's never-switched check see a value from now on.
            store.Set("veltaro.app.syncEnabled", value);
            if (!value)
            {
                debounce?.Cancel();
                // If Disable fails, Enabled stays false and persisted, but the status message
                // below is not set.
                try { engine?.Disable(); }
                catch (Exception error) when (error is SyncException or IOException) { Failed(error); return; }
                Status = "Settings stay on this computer.";
                NeedsChoice = false;
                Changed?.Invoke();
                return;
            }
            try
            {
                Prepare().Enable();
                // Forces the account link to be checked again on each enable.
                accountLinked = false;
                if (Account != null)
                {
                    // A computer that joined before must choose between local and group settings
                    // through Rejoin before any poll runs.
                    NeedsChoice = store.GetBoolean("veltaro.app.syncHasJoined");
                    if (NeedsChoice) Status = "Choose which settings to use when rejoining.";
                    else if (!Connected) Status = "Connecting to your account…";
                    // A false result (no verified profile, unreachable pending removal, or sync
                    // turned off meanwhile) leaves the status already set and skips the poll.
                    if (!await ConnectAccount(generation).ConfigureAwait(false))
                    {
                        Changed?.Invoke();
                        return;
                    }
                    if (!NeedsChoice) await PollCore().ConfigureAwait(false);
                }
                else if (codeStore.Load() is { } code)
                {
                    // Connects before reading syncHasJoined, so DisplayCode is available even
                    // while a choice is pending.
                    Connect(code);
                    NeedsChoice = store.GetBoolean("veltaro.app.syncHasJoined");
                    Status = NeedsChoice ? "Choose which settings to use when rejoining."
                                         : "Ready to join.";
                    if (!NeedsChoice) await PollCore().ConfigureAwait(false);
                }
                Changed?.Invoke();
            }
            catch (Exception error)
                when (error is SyncException or IOException or AccountException
                       or System.Net.Http.HttpRequestException or InvalidOperationException)
            {
                Failed(error);
            }
            catch (OperationCanceledException) { }
        }
        finally { actor.Release(); }
    }

    void Connect(SyncCode code)
    {
        transport = TransportFor(code);
        DisplayCode = code.ToString();
        Connected = true;
        // No remote version is known for a new connection; RotateCode also writes a fresh code's
        // first record at "0".
        version = "0";
    }

    /// <summary>Starts a new synced group seeded with this computer's current settings, which the first
    /// poll uploads.</summary>
    public async Task StartNew()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!serviceAvailable) return;
            try
            {
                var code = SyncCode.Generate();
                var engine = Prepare();
                // The same Disable, Enable, mark-downloaded and Seed sequence that
                // ConnectAccountChecked runs for a newly created account secret, so this
                // computer's current values become the group's first content.
                engine.Disable();
                engine.Enable();
                engine.InitialDownloadComplete = true;
                engine.Seed(bridge.Values, bridge.Defaults);
                // Saved before Connect so that RemoveGroup and RotateCode can load the code later.
                codeStore.Save(code);
                Connect(code);
                // Marks this computer as a member, so a later re-enable asks for the Rejoin
                // choice.
                store.Set("veltaro.app.syncHasJoined", true);
                await PollCore().ConfigureAwait(false);
                Changed?.Invoke();
            }
            catch (Exception error)
                when (error is SyncException or IOException or AccountException)
            {
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    /// <summary>Joins a synced group by its code and runs the first synchronization.</summary>
    public async Task Join(string text)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!serviceAvailable) return;
            try
            {
                // If the constructor rejects the trimmed text with a SyncException, Failed reports
                // it and nothing is saved.
                var code = new SyncCode(text.Trim());
                codeStore.Save(code);
                Connect(code);
                Prepare().Enable();
                await PollCore().ConfigureAwait(false);
                Changed?.Invoke();
            }
            catch (Exception error)
                when (error is SyncException or IOException or AccountException)
            {
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    /// <summary>The synced-group rejoin choice: keep this computer's settings (overwriting the remote)
    /// or use the group's settings here.</summary>
    public async Task Rejoin(bool useLocal)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cleared first so the download round below is not blocked by the pending choice.
            NeedsChoice = false;
            // Read before the download round runs, so the keep-local branch uses the values shown
            // when the choice was made.
            var local = bridge.Values;
            // A failed download restores the pending choice so the prompt is shown again; if sync
            // was turned off or never prepared meanwhile, NeedsChoice stays cleared.
            if (!await SynchronizeCore(upload: false).ConfigureAwait(false))
            {
                NeedsChoice = Enabled;
                Changed?.Invoke();
                return;
            }
            // Sync turned off, or never prepared: the choice is dropped without applying anything.
            if (!Enabled || engine == null) return;
            try
            {
                if (useLocal)
                {
                    // Keeps this computer: the engine is overwritten with local values, the same
                    // values are reapplied, and an upload round pushes them. That round's result
                    // is not checked.
                    engine.Overwrite(local);
                    bridge.Apply(local);
                    await SynchronizeCore(upload: true).ConfigureAwait(false);
                }
                else if (engine.Document is { } remote)
                {
                    // Uses the group's settings, filtered through the engine's selected rules
                    // before they reach the live bridge.
                    bridge.Apply(remote.Validated(engine.SelectedRules));
                }
                Changed?.Invoke();
            }
            catch (Exception error) when (error is SyncException or IOException or AccountException)
            {
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    /// <summary>Per-member category selection: stored in the app namespace, handed to the engine, and
    /// applied to the live bridge immediately when the group is active.</summary>
    public async Task SetCategory(string category, bool enabled)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Names outside the known category list are ignored, leaving the set and the store
            // unchanged.
            if (!WindowsSettings.SyncCategories.Contains(category)) return;
            if (enabled) categories.Add(category);
            else categories.Remove(category);
            try
            {
                var arr = new JsonArray();
                // Sorted with ordinal comparison so the stored array has the same order for the
                // same selection.
                foreach (string c in categories.OrderBy(c => c, StringComparer.Ordinal)) arr.Add(c);
                store.Set("veltaro.app.syncCategories", arr);
                // The engine gets a fresh copy, matching how Prepare hands over the set.
                if (engine != null) engine.Categories = new HashSet<string>(categories);
                if (enabled && engine?.Document is { } document)
                    // Only the newly selected category's recorded entries enter; the rest keep waiting.
                    bridge.Apply(document.Validated(
                        bridge.Rules.Where(rule => rule.Category == category)));
                Changed?.Invoke();
            }
            catch (Exception error) when (error is SyncException or IOException)
            {
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    /// <summary>Observed local edits become durable immediately and synchronized after a 2-second quiet
    /// period; each new edit resets the pending round.</summary>
    async Task LocalEdit(IReadOnlyDictionary<string, JsonNode> values)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            // Edits are dropped while sync is off, while the rejoin choice is pending, or before
            // the engine exists.
            if (!Enabled || NeedsChoice || engine == null) return;
            // The values are copied into a new dictionary before recording; a failure skips
            // scheduling the round.
            try { engine.Record(values.ToDictionary(pair => pair.Key, pair => pair.Value), false); }
            catch (Exception error) when (error is SyncException or IOException) { Failed(error); return; }
            // For example, edits at 0 s and 1.5 s: the second edit cancels the first delay, and
            // one round runs at about 3.5 s.
            debounce?.Cancel();
            debounce = new CancellationTokenSource();
            var token = debounce.Token;
            // Runs outside the actor and calls the public Synchronize, which waits for the actor;
            // calling SynchronizeCore here would bypass serialization.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                await Synchronize(upload: true).ConfigureAwait(false);
            });
        }
        finally { actor.Release(); }
    }

    /// <summary>Hourly poll.</summary>
    public async Task Poll()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try { await PollCore().ConfigureAwait(false); } finally { actor.Release(); }
    }

    async Task PollCore()
    {
        // The local recovery backup is maintained even while the account service is unavailable,
        // so it runs ahead of the availability gates.
        try { MaintainLocalBackup(); }
        catch (SyncException) { Failed(SyncException.InvalidResponse()); return; }
        // A pending rejoin choice blocks automatic rounds until Rejoin resolves it.
        if (!serviceAvailable || NeedsChoice) return;
        // Before Start or after Stop, only backup maintenance runs.
        if (!started) return;
        await SynchronizeCore(upload: true).ConfigureAwait(false);
    }

    /// <summary>Runs one synchronization round.</summary>
    /// <returns>Whether this round succeeded.</returns>
    public async Task<bool> Synchronize(bool upload)
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try { return await SynchronizeCore(upload).ConfigureAwait(false); } finally { actor.Release(); }
    }

    void CheckGeneration(int revision)
    {
        // Thrown as OperationCanceledException so that callers' catch filters handle a stale
        // operation like a cancellation.
        if (revision != generation) throw new OperationCanceledException();
    }

    async Task<bool> ConnectAccount(int revision)
    {
        try { return await ConnectAccountChecked(revision).ConfigureAwait(false); }
        catch (Exception error)
        {
            // Logs and rethrows; the caller's exception filters decide whether the error is
            // reported or propagates.
            log?.Invoke("SYNC account check failed: " + error.Message);
            throw;
        }
    }

    /// <summary>The account sync link. The account either returns its existing secret or stores one
    /// (this computer's code when it has one, otherwise a new code).</summary>
    async Task<bool> ConnectAccountChecked(int revision)
    {
        // Callers only reach this with Account set.
        var activeAccount = Account!;
        string? accountID = activeAccount.Profile?.Id;
        // An empty or missing profile ID means nothing is fetched or stored, and the method
        // reports not connected.
        if (string.IsNullOrEmpty(accountID))
        {
            // wait for a verified profile before storing
            log?.Invoke("SYNC account check waits for a verified profile");
            return false;
        }
        log?.Invoke("SYNC account check started");

        // A pending removal must reach the account first or a later check would re-adopt the secret.
        if (store.GetBoolean("veltaro.app.syncAccountCodeRemovalPending"))
        {
            try { await activeAccount.RemoveSyncSecret().ConfigureAwait(false); }
            catch (Exception error) when (error is AccountException or System.Net.Http.HttpRequestException
                                            or System.IO.IOException or InvalidOperationException)
            {
                CheckGeneration(revision);
                Status = "Sync paused: the server is not reachable. Will retry.";
                return false;
            }
            CheckGeneration(revision);
            store.Set("veltaro.app.syncAccountCodeRemovalPending", null);
        }

        var local = codeStore.Load();
        string cachedAccountID = store.GetString("veltaro.app.syncCodeAccountID");
        // A local code linked to another account is set aside. For example, cached ID "A" while
        // signed in as "B" sets local to null. An empty cached ID (never linked) keeps the local
        // code.
        if (local != null && cachedAccountID.Length > 0 && cachedAccountID != accountID) local = null;

        // Null means the account holds no sync secret yet.
        string? held = await activeAccount.FetchSyncSecret().ConfigureAwait(false);
        CheckGeneration(revision);
        bool created = false;
        if (held == null)
        {
            try
            {
                (held, created) = await activeAccount.StoreSyncSecret(
                    (local ?? SyncCode.Generate()).ToString(), "POST").ConfigureAwait(false);
            }
            catch (AccountException error) when (error.Status == 409 && local != null)
            {
                // The account refused this computer's code: store a fresh one instead.
                CheckGeneration(revision);
                local = null;
                (held, created) = await activeAccount.StoreSyncSecret(
                    SyncCode.Generate().ToString(), "POST retry").ConfigureAwait(false);
            }
            CheckGeneration(revision);
        }
        // Sync turned off during the awaits: no code is saved or connected.
        if (!Enabled) return false; // turned off meanwhile; nothing adopted
        var remote = new SyncCode(held!);
        var engine = Prepare();
        bool seeded = false;
        // Same code on both sides: an existing transport is kept, and Connect runs only when there
        // is none.
        if (local != null && local.ToString() == remote.ToString())
        {
            if (transport == null) Connect(remote);
        }
        else if (created)
        {
            seeded = true;
            engine.Disable();
            engine.Enable();
            engine.InitialDownloadComplete = true;
            engine.Seed(bridge.Values, bridge.Defaults);
            codeStore.Save(remote);
            Connect(remote);
            store.Set("veltaro.app.syncHasJoined", true);
        }
        else
        {
            // The account already held a different code, so this computer adopts it and joins that
            // group.
            codeStore.Save(remote);
            Connect(remote);
            engine.Enable();
        }
        // Recording the account ID lets a later sign-in as another account set this code aside.
        store.Set("veltaro.app.syncCodeAccountID", JsonValue.Create(accountID));
        accountLinked = true;
        bool switched = local == null || local.ToString() != remote.ToString();
        log?.Invoke("SYNC account check connected (seeded="
            + (seeded ? "true" : "false") + ", switched="
            + (switched ? "true" : "false") + ")");
        return true;
    }

    /// <summary>Restores the newest prior local settings and synchronizes them.</summary>
    public async Task Restore()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
            // A null result means there is no backup to restore, and nothing changes.
            if (Prepare().RestoreBackup() is { } restored)
            {
                bridge.Apply(restored);
                HasBackup = true;
                // The restored values are only pushed by a poll when sync is on.
                if (Enabled) await PollCore().ConfigureAwait(false);
                Status = "Previous settings restored.";
                Changed?.Invoke();
            }
            }
            catch (Exception error)
                when (error is SyncException or IOException or AccountException)
            {
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    public Task Remove() => RemoveGroup();

    /// <summary>Removes the synced settings from the group: the removal is kept on disk for 30 days, sync
    /// turns off on this computer, and the account forgets its sync secret.</summary>
    public async Task RemoveGroup()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!serviceAvailable || !started) return;
            // Captured before any await so a Stop during the network calls makes the catch below
            // return silently.
            var currentRevision = generation;
            if (engine == null || transport == null) return;
            try
            {
                // A null document means the engine has nothing to remove.
                var document = engine.RemoveSyncedSettings();
                if (document == null) return;
                var code = codeStore.Load() ?? throw SyncException.InvalidCode();
                // The code, transport and removal record are saved before any network call, so
                // Start can resume the removal within 30 days of now() if the write fails.
                removalCodeStore.Save(code);
                removalTransport = transport;
                removal = new Removal { Document = document, Until = now().AddDays(30) };
                SaveRemoval(removal);
                // This computer turns off and forgets its code and account link before the write,
                // so it stays disconnected even if the write fails.
                Enabled = false;
                Connected = false;
                store.Set("veltaro.app.syncEnabled", false);
                codeStore.Remove();
                store.Set("veltaro.app.syncCodeAccountID", null);
                accountLinked = false;
                // Set before the write so that ConnectAccountChecked retries the account removal
                // if this method stops early.
                if (Account != null) store.Set("veltaro.app.syncAccountCodeRemovalPending", true);
                var update = await transport.Write(document, version).ConfigureAwait(false);
                CheckGeneration(currentRevision);
                version = update.Version;
                if (Account != null)
                {
                    // On failure the pending flag stays set and the next account check retries it.
                    try
                    {
                        await Account.RemoveSyncSecret().ConfigureAwait(false);
                        store.Set("veltaro.app.syncAccountCodeRemovalPending", null);
                    }
                    catch (Exception error)
                        when (error is AccountException or System.Net.Http.HttpRequestException
                               or IOException or OperationCanceledException) { }
                    CheckGeneration(currentRevision);
                }
                Status = "Synced settings removed. This computer keeps its settings.";
                Changed?.Invoke();
            }
            catch (Exception error)
                when (error is SyncException or AccountException or System.Net.Http.HttpRequestException
                       or IOException or InvalidOperationException or System.OperationCanceledException)
            {
                // A stale operation ends silently without touching the status.
                if (currentRevision != generation) return;
                Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    public Task ResetCode() => RotateCode();

    /// <summary>Moves the group to a new code: the settings are written under the new code first, then
    /// the old code is revoked; a failed revocation is kept on disk for a later retry.</summary>
    public async Task RotateCode()
    {
        await actor.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!serviceAvailable || !started) return;
            var currentRevision = generation;
            // Only one old code can await revocation at a time; a new rotation waits until the
            // last one is revoked.
            if (revocation != null)
            {
                Status = "The old code is still waiting to be revoked. Will retry."; Changed?.Invoke();
                return;
            }
            // Needs an active connection and a document the engine allows to be written.
            if (transport == null || engine?.WritableDocument is not { } document) return;
            try
            {
                var code = SyncCode.Generate();
                // Writes the settings under the new code first; if this fails, the current code
                // and state are unchanged.
                var update = await TransportFor(code).Write(document, "0").ConfigureAwait(false);
                CheckGeneration(currentRevision);
                var previousVersion = version;
                // The old code and version are saved to disk before switching, so a failed
                // revocation can be retried later.
                var previousCode = codeStore.Load() ?? throw SyncException.InvalidCode();
                revocationCodeStore.Save(previousCode);
                revocation = new Revocation { Version = previousVersion! };
                revocationTransport = transport;
                SaveRevocation(revocation);
                codeStore.Save(code);
                Connect(code);
                version = update.Version;
                try
                {
                    // Deletes the old group's record at the version last known for it.
                    await revocationTransport.Delete(previousVersion!).ConfigureAwait(false);
                    CheckGeneration(currentRevision);
                    revocationCodeStore.Remove();
                    revocation = null;
                    revocationTransport = null;
                    File.Delete(RevocationPath);
                    Status = "Code reset. Enter the new code on your other computers."; Changed?.Invoke();
                }
                catch (Exception error)
                    when (error is SyncException or AccountException or IOException
                           or InvalidOperationException or System.OperationCanceledException)
                {
                    // A failed revocation keeps the new code and leaves the revocation record on
                    // disk.
                    if (currentRevision != generation) return;
                    Status = "New code saved. The old code could not be revoked; try again when the server is reachable.";
                    Changed?.Invoke();
                }
            }
            catch (Exception error)
                when (error is SyncException or AccountException
                       or IOException or InvalidOperationException or System.OperationCanceledException)
            {
                if (currentRevision == generation) Failed(error);
            }
        }
        finally { actor.Release(); }
    }

    void Failed(Exception error)
    {
        log?.Invoke("SYNC sync round failed: " + error.Message);
        failures++;
        // The delay is 5·2^min(failures,10) seconds, capped at 3600. For example: 1 failure gives
        // 10 s, 3 give 40 s, 9 give 2560 s, and 10 or more give 3600 s. Nothing here resets
        // failures.
        retryAfter = now().AddSeconds(Math.Min(3600.0, Math.Pow(2.0, Math.Min(failures, 10)) * 5));
        // Only a SyncException of kind InvalidCode gets its own message; every other error shows
        // its message with a retry note.
        Status = error is SyncException { Kind: SyncError.InvalidCode }
            ? "That sync code is invalid."
            : "Sync paused: " + error.Message + ". Will retry.";
        Changed?.Invoke();
    }

    void ApplyRequested() => OnApply?.Invoke();

    /// <summary>
    /// The task is discarded so the bridge callback returns without waiting for the actor.
    /// </summary>
    void LocalEditObserved(IReadOnlyDictionary<string, JsonNode> values) => _ = LocalEdit(values);

    /// <summary>
    /// Until is written in UTC round-trip "O" format, which DateTimeOffset.TryParse in LoadRemoval
    /// reads back.
    /// </summary>
    void SaveRemoval(Removal saved)
        => File.WriteAllText(RemovalPath,
            new JsonObject {
                ["document"] = JsonNode.Parse(saved.Document.Data()),
                ["until"] = saved.Until.UtcDateTime.ToString("O"),
            }.ToJsonString(Json.NoSpaces));

    void SaveRevocation(Revocation saved)
        => File.WriteAllText(RevocationPath,
            new JsonObject {
                ["version"] = saved.Version,
            }.ToJsonString(Json.NoSpaces));

    /// <summary>
    /// A removal to finish: the document to write to the old group and the time after which Start
    /// stops resuming it.
    /// </summary>
    sealed class Removal
    {
        public required SyncDocument Document;
        public DateTimeOffset Until;
    }

    /// <summary>
    /// The old group's last known version, which RotateCode deletes through the revocation
    /// transport.
    /// </summary>
    sealed class Revocation
    {
        public required string Version;
    }
}
