using System.Text.Json.Nodes;

namespace Veltaro.Host;

public sealed partial class SettingsSyncController
{
    /// <param name="store">the app settings store that keeps the sync preferences</param>
    /// <param name="serviceAvailable">false turns every network entry point into a no-op</param>
    /// <param name="directory">where sync.json, the backup and the retained removal live</param>
    /// <param name="transportFactory">test seam; by default the account's transport, else the server's</param>
    /// <param name="settings">the synced settings; by default the store's own rules</param>
    public SettingsSyncController(
        WindowsSettingsStore store,
        bool? serviceAvailable = null,
        string? directory = null,
        ISyncCodeStore? codeStore = null,
        ISyncCodeStore? removalCodeStore = null,
        ISyncCodeStore? revocationCodeStore = null,
        Func<SyncCode, ISyncTransport>? transportFactory = null,
        Func<DateTimeOffset>? now = null,
        ISyncedSettings? settings = null,
        Action<string>? log = null)
    {
        this.store = store;
        this.serviceAvailable = serviceAvailable ?? true;
        this.directory = directory ?? HookProtocol.StateDirectory;
        var secrets = Path.Combine(this.directory, "secrets");
        this.codeStore = codeStore ?? new DpapiSyncCodeStore(Path.Combine(secrets, "sync.bin"));
        // The removal and revocation keep their own copies of the old code, so rotating or
        // removing the live code cannot lose the one a retained server step still needs.
        this.removalCodeStore = removalCodeStore ?? new DpapiSyncCodeStore(Path.Combine(secrets, "sync-removal.bin"));
        this.revocationCodeStore = revocationCodeStore ?? new DpapiSyncCodeStore(Path.Combine(secrets, "sync-revocation.bin"));
        this.transportFactory = transportFactory;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.log = log;
        bridge = settings is null ? new SettingsSyncBridge(store) : new SettingsSyncBridge(settings);
        bridge.OnEdit = LocalEditObserved;
        bridge.OnApply = ApplyRequested;
        Enabled = store.GetBoolean(WindowsSettings.SyncEnabledKey);
        // A stored selection replaces the default of every category; unknown names are dropped.
        if (store.Get(WindowsSettings.SyncCategoriesKey) is JsonArray stored)
        {
            categories.Clear();
            foreach (var item in stored)
                if (item is JsonValue value && value.TryGetValue<string>(out var name) && WindowsSettings.SyncCategories.Contains(name))
                    categories.Add(name);
        }
    }

    /// <summary>
    /// One synchronization round under the actor: finish a retained removal or revocation, link the
    /// account when needed, download and merge the group's document, then upload this computer's
    /// document when asked and it is writable. Returns whether the round succeeded.
    /// </summary>
    async Task<bool> SynchronizeCore(bool upload)
    {
        if (!serviceAvailable || working) return false;
        // A failed round backs off (Failed); rounds inside the window are skipped, not queued.
        if (now() < retryAfter) return false;
        var revision = generation;
        working = true;
        try
        {
            await FinishRetainedSteps(revision).ConfigureAwait(false);
            if (!Enabled) return true;
            if (Account != null && !accountLinked && !await ConnectAccount(revision).ConfigureAwait(false)) return false;
            var engine = Prepare();
            if (transport == null) return false;

            var snapshot = await transport.Read(version!).ConfigureAwait(false);
            CheckGeneration(revision);
            Receive(engine, snapshot);
            if (!Enabled) return true;

            if (upload && engine.WritableDocument is { } document && !SameAsRemote(document))
            {
                SyncSnapshot written;
                try
                {
                    written = await transport.Write(document, version!).ConfigureAwait(false);
                }
                catch (SyncException conflict) when (conflict.Kind == SyncError.Conflict && conflict.Conflict is { } newer)
                {
                    // Someone wrote first: their document is merged, and the merged result is
                    // written once against their version. A second conflict fails the round.
                    CheckGeneration(revision);
                    Receive(engine, newer);
                    if (engine.WritableDocument is not { } merged) return Enabled;
                    written = await transport.Write(merged, version!).ConfigureAwait(false);
                }
                CheckGeneration(revision);
                version = written.Version;
                lastRemote = engine.Document;
            }
            failures = 0;
            retryAfter = default;
            store.Set(WindowsSettings.SyncHasJoinedKey, true);
            Status = engine.Status == SyncStatus.ReadOnly
                ? "Another computer uses a newer Veltaro; settings are read-only here until you update."
                : "Settings are in sync.";
            Changed?.Invoke();
            return true;
        }
        catch (Exception error)
            when (error is SyncException or AccountException or System.Net.Http.HttpRequestException
                   or IOException or InvalidOperationException)
        {
            if (revision == generation) Failed(error);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            working = false;
        }
    }

    /// <summary>Merges a downloaded snapshot into the engine and applies what changed to the live settings.</summary>
    void Receive(SyncEngine engine, SyncSnapshot snapshot)
    {
        if (snapshot.NotModified) return;
        version = snapshot.Version;
        if (snapshot.Document is not { } remote)
        {
            // The group holds no document yet, so there is nothing to wait for before writing.
            engine.InitialDownloadComplete = true;
            return;
        }
        lastRemote = remote;
        var values = engine.Receive(remote, bridge.Values);
        if (engine.Status == SyncStatus.Removed)
        {
            // The group was removed from another computer: sync turns off here, settings stay.
            Enabled = false;
            Connected = false;
            store.Set(WindowsSettings.SyncEnabledKey, false);
            Status = "Synced settings were removed. This computer keeps its settings.";
            return;
        }
        if (values.Count > 0) bridge.Apply(values);
    }

    bool SameAsRemote(SyncDocument document) =>
        lastRemote is { } remote && remote.Data().AsSpan().SequenceEqual(document.Data());

    /// <summary>Retries a removal or a revocation that an earlier session could not finish.</summary>
    async Task FinishRetainedSteps(int revision)
    {
        if (removal is { } pending && removalTransport is { } removalTarget)
        {
            if (now() >= pending.Until)
            {
                removal = null;
            }
            else
            {
                // The removal is written against the group's current version, read first.
                var current = await removalTarget.Read("0").ConfigureAwait(false);
                CheckGeneration(revision);
                await removalTarget.Write(pending.Document, current.Version).ConfigureAwait(false);
                CheckGeneration(revision);
                removal = null;
            }
            removalTransport = null;
            removalCodeStore.Remove();
            File.Delete(RemovalPath);
        }
        if (revocation is { } old && revocationTransport is { } revocationTarget)
        {
            await revocationTarget.Delete(old.Version).ConfigureAwait(false);
            CheckGeneration(revision);
            revocation = null;
            revocationTransport = null;
            revocationCodeStore.Remove();
            File.Delete(RevocationPath);
        }
    }
}
