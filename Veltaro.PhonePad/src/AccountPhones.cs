using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.PhonePad;

/// <summary>Bounded-offline account approved-key store and fetch scheduler.</summary>
public sealed partial class AccountPhones : IPadAuthorizer
{
  public static readonly TimeSpan OfflineWindow = TimeSpan.FromDays(7);
  public static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(300);
  public static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(30);
  public static readonly TimeSpan RollbackTolerance = TimeSpan.FromSeconds(300);

  private sealed class Saved
  {
    public List<AccountPhone> Phones = new();
    public long FetchedAtMs;
    public long? FetchedWallMs;
    public string? Owner;
    public int? Gate;
  }

  private sealed class ConfirmedPin
  {
    public string Id = "";
    public byte[] PublicKey = Array.Empty<byte>();
    public long ConfirmedAtMs;
    public string Source = "approved";
  }

  private sealed class DeniedPin
  {
    public string Id = "";
    public byte[] PublicKey = Array.Empty<byte>();
    public long DeniedAtMs;
  }

  private sealed class ConfirmedState
  {
    public string? Owner;
    public bool NoticePending;
    public List<ConfirmedPin> Confirmed = new();
    public List<DeniedPin> Denied = new();
  }

  private readonly IPadPhonesStorage? storage;
  private readonly IPadPhonesStorage? confirmedStorage;
  private readonly Func<Task<AccountPhonesFetch>> fetch;
  private readonly Func<DateTimeOffset> wallClock;
  private readonly Func<double> uptime;
  private readonly Func<TimeSpan, Task> sleep;
  private readonly Action<Func<Task>> scheduleRefresh;
  private readonly object gate = new();
  private Saved? saved;
  private readonly Saved? initialListSnapshot;
  private readonly bool initialListUnreadable;
  private TimeSpan refreshInterval = DefaultRefreshInterval;
  private ConfirmedState? confirmed;
  private bool carryOverEvaluated;
  private bool confirmedDirty;
  private bool confirmedUnreadable;
  private bool unsavedDecisionsWhileUnreadable;
  private string? owner;
  private double? deadlineUptime;
  private double? lastRequest;
  private bool fetching;
  private Task? scheduler;
  private CancellationTokenSource? loopCancellation;
  private long generation;
  public Action? OnChange { get; set; }
  public Action? OnSignedOut { get; set; }

  public AccountPhones(
    Func<Task<AccountPhonesFetch>> fetch,
    IPadPhonesStorage? storage = null,
    Func<DateTimeOffset>? wallClock = null,
    Func<double>? uptime = null,
    Func<TimeSpan, Task>? sleep = null,
    Action<Func<Task>>? scheduleRefresh = null,
    IPadPhonesStorage? confirmedStorage = null)
  {
    this.fetch = fetch;
    this.storage = storage;
    this.confirmedStorage = confirmedStorage;
    this.wallClock = wallClock ?? (() => DateTimeOffset.UtcNow);
    this.uptime = uptime ?? (() => Environment.TickCount64 / 1000.0);
    this.sleep = sleep ?? (async delay => await Task.Delay(delay));
    this.scheduleRefresh = scheduleRefresh ?? (work => Task.Run(work));
    if (storage != null)
    {
      try
      {
        var bytes = storage.Load();
        if (bytes != null)
        {
          var decoded = Decode(bytes);
          if (decoded != null)
          {
            saved = decoded;
            initialListSnapshot = new Saved
            {
              Phones = new List<AccountPhone>(decoded.Phones),
              FetchedAtMs = decoded.FetchedAtMs,
              FetchedWallMs = decoded.FetchedWallMs,
              Owner = decoded.Owner,
              Gate = decoded.Gate,
            };
            // Deadline from the saved server time: fetched 2 days ago gives about 5 days of
            // offline use, counted from uptime now.
            deadlineUptime = Deadline(decoded.FetchedAtMs, this.wallClock(), this.uptime());
          }
          else initialListUnreadable = true;
        }
      }
      catch (Exception) { initialListUnreadable = true; }
    }
    if (confirmedStorage != null)
    {
      try
      {
        var confirmedBytes = confirmedStorage.Load();
        if (confirmedBytes != null)
        {
          // Any bytes on disk, even undecodable ones, count as an earlier store, so the one-time
          // carry-over from the phone list never runs over them.
          carryOverEvaluated = true;
          var decodedConfirmed = DecodeConfirmed(confirmedBytes);
          if (decodedConfirmed != null)
          {
            confirmed = decodedConfirmed;
            // Received committed bytes prove the canonical file won; any shadow at .pending is stale.
            try { confirmedStorage.DiscardPending(); } catch (Exception shadow) when (shadow is System.IO.IOException or UnauthorizedAccessException or PadException) { }
          }
          else confirmedUnreadable = true;
        }
        else if (confirmedStorage.PendingExists())
        {
          // A shadow commit is attempt evidence even when neither file remains loadable;
          // never start the one-time list carry-over against an unproven canonical store.
          carryOverEvaluated = true;
          confirmedUnreadable = true;
        }
      }
      catch (Exception) { carryOverEvaluated = true; confirmedUnreadable = true; }
    }
  }

  // Local deadline = now + min(offline window, server_time + 7d - wall_now).
  // Expiry is boot-relative and is not extended by clock changes.
  private double Deadline(long fetchedAtMs, DateTimeOffset wall, double now)
  {
    // Seven days in seconds (604800), matching OfflineWindow.
    const double window = 7 * 24 * 60 * 60;
    var fromServer = DateTimeOffset.FromUnixTimeMilliseconds(fetchedAtMs).Add(OfflineWindow).Subtract(wall).TotalSeconds;
    return now + Math.Min(window, fromServer);
  }

  /// <summary>Bind the current account owner. Switching to another owner clears a saved list
  /// that belongs to a different owner before listeners are notified.</summary>
  public void Bind(string? nextOwner)
  {
    lock (gate)
    {
      if (nextOwner == owner) return;
      owner = nextOwner;
      // Bumping the generation makes any fetch still running for the previous owner throw its
      // result away.
      generation += 1;
      if (nextOwner != null && saved is { } current && current.Owner != nextOwner)
        ClearLocked(removeFile: true);
      if (nextOwner != null)
      {
        // Product migration is an initial current-list carry-over only. A confirmed store that
        // was unreadable at startup is retried here first.
        TryReloadConfirmedLocked();
        // Carry-over runs at most once per process and only when no confirmed file or shadow
        // existed at startup.
        if (confirmedStorage != null && !carryOverEvaluated)
        {
          carryOverEvaluated = true;
          var migrated = new ConfirmedState { Owner = nextOwner };
          // Pins are migrated only from a list read at startup that has no gate, belongs to this
          // owner and was readable. A list already gated was written after confirmations existed
          // and is never migrated.
          if (!initialListUnreadable && initialListSnapshot is { Gate: null } snapshot && snapshot.Owner == nextOwner)
          {
            var now = wallClock().ToUnixTimeMilliseconds();
            foreach (var phone in snapshot.Phones)
              migrated.Confirmed.Add(new ConfirmedPin
              {
                Id = phone.Id,
                PublicKey = (byte[])phone.PublicKey.Clone(),
                ConfirmedAtMs = now,
                Source = "migrated",
              });
            migrated.NoticePending = snapshot.Phones.Count > 0;
          }
          confirmed = migrated;
          // Persist while still unpublished. A failed migration write leaves an empty,
          // dirty state instead of the migrated pins.
          if (!PersistConfirmedLocked(false))
          {
            // A failed write must not leave migrated pins live without a file behind them; the
            // empty state is marked dirty so a later fetch persists it.
            confirmed = new ConfirmedState { Owner = nextOwner };
            confirmedDirty = true;
          }
        }
        else if (confirmed == null || confirmed.Owner != nextOwner)
        {
          confirmed = new ConfirmedState { Owner = nextOwner };
          // Gives a new owner an empty persisted state, but never writes over an unreadable store.
          if (confirmedStorage != null && !confirmedUnreadable) PersistConfirmedLocked();
        }
        // Marking the saved list with a gate keeps a later startup from migrating it again.
        if (saved is { Gate: null } unknown && unknown.Owner == nextOwner)
        {
          unknown.Gate = 1;
          PersistLocked();
        }
      }
    }
    OnChange?.Invoke();
  }

  private Saved? OwnedLocked => saved is { } value && value.Owner == owner ? value : null;
  private ConfirmedState? OwnedConfirmedLocked => confirmed is { } value && value.Owner == owner ? value : null;

  public bool HasLoadedPhoneList
  {
    get { lock (gate) return OwnedLocked != null; }
  }

  /// <summary>True when the confirmed store's stored bytes could not be read or decoded and
  /// no retry recovered it.</summary>
  public bool IsConfirmedStoreUnreadable
  {
    get { lock (gate) return confirmedUnreadable; }
  }

  /// <summary>Exact listed Id + exact key bytes + a current confirmed pin. Expiry is not
  /// checked; an unlisted phone fails closed.</summary>
  public bool IsPhoneConfirmedIgnoringExpiry(string id, byte[] publicKey)
  {
    lock (gate)
    {
      var row = OwnedLocked?.Phones.FirstOrDefault(phone => phone.Id == id);
      if (row == null) return false;
      var state = OwnedConfirmedLocked;
      // Both the listed key and the pin must match the exact bytes; a pin for the same Id with
      // another key does not count.
      if (state == null || !row.PublicKey.AsSpan().SequenceEqual(publicKey)) return false;
      return state.Confirmed.Any(pin => pin.Id == row.Id && pin.PublicKey.AsSpan().SequenceEqual(row.PublicKey));
    }
  }

  public AuthorizedPhone? Phone(string id)
  {
    lock (gate)
    {
      var row = OwnedLocked?.Phones.FirstOrDefault(phone => phone.Id == id);
      if (row == null) return null;
      var state = OwnedConfirmedLocked;
      if (state == null || !state.Confirmed.Any(pin => pin.Id == row.Id && pin.PublicKey.AsSpan().SequenceEqual(row.PublicKey)))
        return null;
      return new AuthorizedPhone(row.Id, row.Label, row.PublicKey);
    }
  }

  public AuthorizedPhone? Candidate(string id)
  {
    lock (gate)
    {
      var row = OwnedLocked?.Phones.FirstOrDefault(phone => phone.Id == id);
      if (row == null) return null;
      var state = OwnedConfirmedLocked;
      if (state != null)
      {
        if (state.Confirmed.Any(pin => pin.Id == row.Id && pin.PublicKey.AsSpan().SequenceEqual(row.PublicKey))) return null;
        // A denial matches by key alone, so the same key under a new Id still stays hidden as a
        // candidate.
        if (state.Denied.Any(den => den.PublicKey.AsSpan().SequenceEqual(row.PublicKey))) return null;
      }
      return new AuthorizedPhone(row.Id, row.Label, row.PublicKey);
    }
  }

  /// <summary>Confirm the exact listed key into the local key store and remove any matching
  /// local denial or older pin for the same Id or key.</summary>
  public bool Confirm(string id, byte[] publicKey)
  {
    lock (gate)
    {
      var row = OwnedLocked?.Phones.FirstOrDefault(phone => phone.Id == id && phone.PublicKey.AsSpan().SequenceEqual(publicKey));
      if (row == null) return false;
      TryReloadConfirmedLocked();
      var state = EnsureOwnedConfirmedLocked();
      // Drops any pin sharing either the Id or the key, so one Id maps to one key and one key to
      // one Id.
      state.Confirmed.RemoveAll(pin => pin.Id == id || pin.PublicKey.AsSpan().SequenceEqual(publicKey));
      state.Denied.RemoveAll(den => den.PublicKey.AsSpan().SequenceEqual(publicKey));
      state.Confirmed.Add(new ConfirmedPin
      {
        Id = row.Id,
        PublicKey = (byte[])row.PublicKey.Clone(),
        ConfirmedAtMs = wallClock().ToUnixTimeMilliseconds(),
        Source = "approved",
      });
      // The decision stays in memory either way; the flag blocks later reloads from discarding it
      // while the store is still unreadable.
      if (!PersistConfirmedLocked(explicitDecision: true) && confirmedUnreadable)
        unsavedDecisionsWhileUnreadable = true;
    }
    OnChange?.Invoke();
    return true;
  }

  /// <summary>Persistent local denial of this exact key. Unlisted keys can be denied too.</summary>
  public void Deny(string id, byte[] publicKey)
  {
    lock (gate)
    {
      TryReloadConfirmedLocked();
      var state = EnsureOwnedConfirmedLocked();
      // Denial removes pins by Id or key, so a denied key can never stay confirmed under any Id.
      state.Confirmed.RemoveAll(pin => pin.Id == id || pin.PublicKey.AsSpan().SequenceEqual(publicKey));
      state.Denied.RemoveAll(den => den.PublicKey.AsSpan().SequenceEqual(publicKey));
      state.Denied.Add(new DeniedPin
      {
        Id = id,
        PublicKey = (byte[])publicKey.Clone(),
        DeniedAtMs = wallClock().ToUnixTimeMilliseconds(),
      });
      if (!PersistConfirmedLocked(explicitDecision: true) && confirmedUnreadable)
        unsavedDecisionsWhileUnreadable = true;
    }
    OnChange?.Invoke();
  }

  /// <summary>Remove the local denial for the exact listed key.
  /// Confirmations are unchanged; the next key match may ask again.</summary>
  public void Unblock(string id)
  {
    byte[]? listedKey = null;
    var removed = false;
    lock (gate)
    {
      listedKey = OwnedLocked?.Phones.FirstOrDefault(phone => phone.Id == id)?.PublicKey;
      // Only the key currently listed for this Id is undenied; a denial for an unlisted key stays.
      if (listedKey != null && OwnedConfirmedLocked is { } state
        && state.Denied.RemoveAll(den => den.PublicKey.AsSpan().SequenceEqual(listedKey)) > 0)
      {
        PersistConfirmedLocked();
        removed = true;
      }
    }
    if (removed) OnChange?.Invoke();
  }

  /// <summary>Current signed account Ids whose exact key is confirmed.</summary>
  public IReadOnlySet<string> ConfirmedIds
  {
    get
    {
      lock (gate)
      {
        if (OwnedLocked is not { } data || OwnedConfirmedLocked is not { } state)
          return new HashSet<string>(StringComparer.Ordinal);
        return data.Phones
          .Where(row => state.Confirmed.Any(pin => pin.Id == row.Id && pin.PublicKey.AsSpan().SequenceEqual(row.PublicKey)))
          .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
      }
    }
  }

  /// <summary>Current signed account Ids locally denied for that exact key.</summary>
  public IReadOnlySet<string> DeniedIds
  {
    get
    {
      lock (gate)
      {
        if (OwnedLocked is not { } data || OwnedConfirmedLocked is not { } state)
          return new HashSet<string>(StringComparer.Ordinal);
        return data.Phones
          .Where(row => state.Denied.Any(den => den.PublicKey.AsSpan().SequenceEqual(row.PublicKey)))
          .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
      }
    }
  }

  /// <summary>Listed account phones whose confirmed pin was carried over from the initial
  /// saved list.</summary>
  public IReadOnlyList<AccountPhone> MigratedPhones
  {
    get
    {
      lock (gate)
      {
        if (OwnedLocked is not { } data || OwnedConfirmedLocked is not { } state) return Array.Empty<AccountPhone>();
        return data.Phones
          .Where(row => state.Confirmed.Any(pin => pin.Source == "migrated" && pin.Id == row.Id
            && pin.PublicKey.AsSpan().SequenceEqual(row.PublicKey)))
          .ToList();
      }
    }
  }

  /// <summary>Durable current-account notice that has not been acknowledged yet.
  /// False for another owner's state.</summary>
  public bool NoticePending
  {
    get { lock (gate) return OwnedConfirmedLocked?.NoticePending == true; }
  }

  /// <summary>Acknowledge the pending notice for the current account. No-op without a
  /// current account or with no pending notice.</summary>
  public void AcknowledgeNotice()
  {
    lock (gate)
    {
      if (OwnedLocked == null) return;
      if (OwnedConfirmedLocked is not { } state || !state.NoticePending) return;
      state.NoticePending = false;
      PersistConfirmedLocked();
    }
    OnChange?.Invoke();
  }

  private ConfirmedState EnsureOwnedConfirmedLocked()
  {
    if (confirmed == null || confirmed.Owner != owner) confirmed = new ConfirmedState { Owner = owner };
    return confirmed;
  }

  public DateTimeOffset? ValidUntil
  {
    get
    {
      lock (gate)
      {
        if (OwnedLocked is not { } data || deadlineUptime is not { } uptimeTail) return null;
        var wall = wallClock();
        // A wall clock set more than the rollback tolerance behind the accepted fetch
        // yields no validity at all.
        if (wall < DateTimeOffset.FromUnixTimeMilliseconds(data.FetchedWallMs ?? data.FetchedAtMs).Add(-RollbackTolerance)) return null;
        var byOriginalExpiry = DateTimeOffset.FromUnixTimeMilliseconds(data.FetchedAtMs).Add(OfflineWindow);
        // The uptime tail alone is a monotonic local expiry: advancing wall time never extends it.
        var byUptime = wall.AddSeconds(uptimeTail - uptime());
        // Returns the earlier of server time + 7 days and the uptime-based deadline mapped onto
        // the current wall clock.
        return byOriginalExpiry < byUptime ? byOriginalExpiry : byUptime;
      }
    }
  }

  public bool HasPersistentApproval => false;

  /// <summary>Request one coalesced refresh.</summary>
  public void RequestRefresh(string reason)
  {
    Func<Task>? work = null;
    lock (gate)
    {
      var now = uptime();
      // Requests within 30 s of the last accepted one are dropped; ClearLocked resets the timer.
      if (lastRequest is { } last && now - last < RequestInterval.TotalSeconds) return;
      lastRequest = now;
      work = async () => await Refresh();
    }
    if (work != null) scheduleRefresh(work);
  }

  public IReadOnlyList<AccountPhone> Phones
  {
    get { lock (gate) return OwnedLocked?.Phones ?? new List<AccountPhone>(); }
  }

  public DateTimeOffset? FetchedAt
  {
    get { lock (gate) return OwnedLocked is { } value ? DateTimeOffset.FromUnixTimeMilliseconds(value.FetchedAtMs) : null; }
  }

  public bool IsExpired
  {
    get
    {
      lock (gate)
      {
        if (OwnedLocked == null) return false;
        var valid = ValidUntil;
        // A loaded list with no validity counts as expired; with no owned list the result is
        // false, not expired.
        return valid == null || wallClock() >= valid;
      }
    }
  }

  public async Task<AccountPhonesFetch> Refresh()
  {
    lock (gate)
    {
      // Only one fetch at a time; a concurrent caller gets Unavailable instead of waiting.
      if (fetching) return new AccountPhonesFetch.Unavailable();
      fetching = true;
    }
    var ticket = 0L;
    string? fetchOwner;
    lock (gate) { ticket = generation; fetchOwner = owner; }
    AccountPhonesFetch outcome;
    try { outcome = await fetch(); }
    catch (Exception)
    {
      lock (gate) fetching = false;
      throw;
    }
    lock (gate)
    {
      fetching = false;
      // The owner changed or the list was cleared during the fetch; the result would belong to the
      // wrong owner or state.
      if (ticket != generation) return new AccountPhonesFetch.Unavailable();
      switch (outcome)
      {
        case AccountPhonesFetch.Phones p:
        {
          var wall = wallClock();
          saved = new Saved
          {
            Phones = p.List.ToList(),
            FetchedAtMs = p.ServerTime.ToUnixTimeMilliseconds(),
            FetchedWallMs = wall.ToUnixTimeMilliseconds(),
            Owner = fetchOwner,
            Gate = 1,
          };
          deadlineUptime = Deadline(saved.FetchedAtMs, wall, uptime());
          if (p.RefreshAfter is { } seconds)
            refreshInterval = TimeSpan.FromSeconds(Math.Min(3600, Math.Max(60, seconds)));
          PersistLocked();
          TryReloadConfirmedLocked();
          // Pins whose Id and key are no longer both listed are pruned; a dirty state is rewritten
          // even when nothing was pruned.
          if (OwnedConfirmedLocked is { } confirmedState
            && (confirmedState.Confirmed.RemoveAll(pin => !p.List.Any(row => row.Id == pin.Id
              && row.PublicKey.AsSpan().SequenceEqual(pin.PublicKey))) > 0 || confirmedDirty))
            PersistConfirmedLocked();
          break;
        }
        case AccountPhonesFetch.Unauthorized _:
          ClearLocked(removeFile: true);
          break;
      }
    }
    // OnChange runs before OnSignedOut, and both run outside the lock.
    if (outcome is AccountPhonesFetch.Unauthorized) { OnChange?.Invoke(); OnSignedOut?.Invoke(); }
    else OnChange?.Invoke();
    return outcome;
  }

  public void Start()
  {
    lock (gate)
    {
      if (scheduler != null) return;
      loopCancellation = new CancellationTokenSource();
      scheduler = Loop(loopCancellation.Token);
    }
  }

  private async Task Loop(CancellationToken cancellation)
  {
    while (!cancellation.IsCancellationRequested)
    {
      // A failed fetch is retried after the next interval.
      try { await Refresh(); }
      catch (Exception) { }
      TimeSpan interval;
      lock (gate) { interval = refreshInterval; }
      try { await sleep(interval); }
      catch (OperationCanceledException) { break; }
    }
  }

  public void Stop()
  {
    // Only cancels the token; a loop already in Refresh or in a sleep that ignores the token runs
    // until it next checks.
    lock (gate) { loopCancellation?.Cancel(); loopCancellation = null; scheduler = null; }
  }

  public bool IsRunning { get { lock (gate) return scheduler != null; } }

  public void Clear(bool removeFile = true)
  {
    lock (gate) ClearLocked(removeFile);
    OnChange?.Invoke();
  }

  /// <summary>Remove one phone AND prune its confirmed pin so no stale mapping survives.
  /// No-op when neither the listed row nor a pin exists.</summary>
  public void Remove(string id)
  {
    var changed = false;
    lock (gate)
    {
      // Removes the row from any saved list, even one owned by another owner; pins are pruned only
      // for the current owner.
      if (saved is { } data && data.Phones.RemoveAll(phone => phone.Id == id) > 0)
      {
        PersistLocked();
        changed = true;
      }
      if (OwnedConfirmedLocked is { } state
        && state.Confirmed.RemoveAll(pin => pin.Id == id) > 0)
      {
        if (!PersistConfirmedLocked() && confirmedUnreadable) unsavedDecisionsWhileUnreadable = true;
        changed = true;
      }
    }
    if (changed) OnChange?.Invoke();
  }

  private void ClearLocked(bool removeFile)
  {
    generation += 1;
    saved = null;
    deadlineUptime = null;
    lastRequest = null;
    // Only the list file is removed; confirmed and denied keys survive sign-out and are filtered
    // by owner.
    if (removeFile) storage?.Delete();
  }

  private void PersistLocked()
  {
    if (storage is not { } store || saved is not { } data) return;
    try
    {
      var list = new JArr();
      foreach (var row in data.Phones)
        list.Add(J.O(("id", J.S(row.Id)), ("label", row.Label != null ? J.S(row.Label) : J.Null), ("platform", J.S(row.Platform)),
          ("publicKey", J.S(Convert.ToBase64String(row.PublicKey))), ("appVersion", row.AppVersion != null ? J.S(row.AppVersion) : J.Null),
          ("createdAt", row.CreatedAt != null ? J.S(row.CreatedAt) : J.Null), ("lastSeenAt", row.LastSeenAt != null ? J.S(row.LastSeenAt) : J.Null)));
      // The gate is always written as 1, so a rewritten list file is never migrated again.
      store.Save(PadJson.Write(J.O(("phones", list), ("fetchedAtMs", J.N((ulong)data.FetchedAtMs)),
        ("fetchedWallMs", data.FetchedWallMs is { } write ? J.N((ulong)write) : J.Null), ("owner", data.Owner != null ? J.S(data.Owner) : J.Null),
        ("gate", J.N(1))), pretty: true));
    }
    catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException)
    {
      // A full or rejected mirror must remain harmless; the account is simply re-fetched.
    }
  }

  /// <summary>One more read attempt for an unreadable confirmed store. A decodable result is
  /// published; otherwise the store stays unreadable. Never deletes or rewrites the file.</summary>
  private bool TryReloadConfirmedLocked()
  {
    // Once a decision was made but not saved while unreadable, reloading would replace that
    // in-memory decision with the file's content, so retries stop.
    if (!confirmedUnreadable || unsavedDecisionsWhileUnreadable || confirmedStorage == null) return false;
    try
    {
      var confirmedBytes = confirmedStorage.Load();
      if (confirmedBytes is { } data && DecodeConfirmed(data) is { } state)
      {
        confirmed = state;
        confirmedUnreadable = false;
        confirmedDirty = false;
        // The recovered canonical file wins; remove any stale shadow.
        try { confirmedStorage.DiscardPending(); } catch (Exception stale) when (stale is System.IO.IOException or UnauthorizedAccessException or PadException) { }
        return true;
      }
    }
    catch (Exception) { }
    return false;
  }

  private static byte[] SerializeConfirmed(ConfirmedState current)
  {
      var confirmed = new JArr();
      foreach (var pin in current.Confirmed)
        confirmed.Add(J.O(("id", J.S(pin.Id)), ("publicKey", J.S(Convert.ToBase64String(pin.PublicKey))),
          ("confirmedAtMs", J.N((ulong)Math.Max(0, pin.ConfirmedAtMs))), ("source", J.S(pin.Source))));
      var denied = new JArr();
      foreach (var den in current.Denied)
        denied.Add(J.O(("id", J.S(den.Id)), ("publicKey", J.S(Convert.ToBase64String(den.PublicKey))),
          ("deniedAtMs", J.N((ulong)Math.Max(0, den.DeniedAtMs)))));
      return PadJson.Write(J.O(("version", J.N(1)), ("owner", current.Owner != null ? J.S(current.Owner) : J.Null),
        ("confirmed", confirmed), ("denied", denied), ("noticePending", J.B(current.NoticePending))), pretty: true);
  }

  /// <summary>True when the confirmed-key state was written (or there is nothing to write);
  /// a successful write clears the dirty flag. An unreadable store is only replaced by an
  /// explicit decision, through a shadow-then-commit sequence.</summary>
  private bool PersistConfirmedLocked(bool explicitDecision = false)
  {
    // Returns true with no confirmed store or no state, so callers treat "nothing to persist" as
    // success and never mark decisions unsaved.
    if (confirmedStorage is not { } store || confirmed is not { } current) return true;
    var bytes = SerializeConfirmed(current);
    // While the store is unreadable, only an explicit Confirm or Deny may replace it, and only
    // through SavePending, KeepUnreadable, then CommitPending; any failed step returns false and
    // leaves the flags unchanged.
    if (confirmedUnreadable)
    {
      // Non-explicit writes must not overwrite an unreadable store. The shadow write ->
      // keep-unreadable check -> commit ordering runs only for an explicit user decision.
      if (!explicitDecision) return false;
      try { confirmedStorage.SavePending(bytes); } catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException) { return false; }
      var keptUnreadable = false;
      try { keptUnreadable = confirmedStorage.KeepUnreadable(); } catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException) { keptUnreadable = false; }
      // If the canonical file might have become readable again, committing the shadow could
      // overwrite real decisions, so the shadow is dropped instead.
      if (!keptUnreadable)
      {
        // The committed source could not be confirmed unreadable: do not commit the new shadow.
        try { confirmedStorage.DiscardPending(); } catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException) { }
        return false;
      }
      var committed = false;
      try { committed = confirmedStorage.CommitPending(); } catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException) { committed = false; }
      if (!committed) return false;
      confirmedDirty = false;
      // The committed write replaces the unreadable store with the content it wrote.
      confirmedUnreadable = false;
      unsavedDecisionsWhileUnreadable = false;
      return true;
    }
    try
    {
      confirmedStorage.Save(bytes);
      confirmedDirty = false;
      confirmedUnreadable = false;
      unsavedDecisionsWhileUnreadable = false;
      return true;
    }
    catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or PadException)
    {
      // A write failure against a readable store marks the state dirty so the next successful
      // fetch retries the write; an unreadable store is left to the explicit-decision path.
      if (!confirmedUnreadable) confirmedDirty = true;
      return false;
    }
  }

  private static Saved? Decode(byte[] json)
  {
    try
    {
      if (PadJson.Parse(json) is not JObj obj) return null;
      var out_ = new Saved();
      if (obj.Get("fetchedAtMs") is not JNum fetched || PadJson.Number(fetched) is not { } fetchedMs) return null;
      out_.FetchedAtMs = (long)fetchedMs;
      if (obj.Get("fetchedWallMs") is JNum wall && PadJson.Number(wall) is { } wallMs) out_.FetchedWallMs = (long)wallMs;
      if (obj.Get("owner") is JStr ownerValue) out_.Owner = ownerValue.Value;
      if (obj.TryGetValue("gate", out var gateValue))
      {
        // A gate that is present but not a number of at least 1 rejects the whole file rather than
        // treating it as ungated.
        if (gateValue is not JNum gateNum || PadJson.Number(gateNum) is not { } gateNumber || gateNumber < 1) return null;
        out_.Gate = (int)gateNumber;
      }
      if (obj.Get("phones") is not JArr list) return null;
      foreach (var value_ in list.Items)
      {
        // One malformed row or key rejects the whole list, so a partial list is never loaded. Label
        // and app version may be null, as AccountPhone allows.
        if (value_ is not JObj row || row.Get("id") is not JStr id || row.Get("label") is not (JStr or JNull)
          || row.Get("platform") is not JStr platform || row.Get("appVersion") is not (JStr or JNull)
          || row.Get("publicKey") is not JStr encodedKey) return null;
        byte[] key;
        try { key = Convert.FromBase64String(encodedKey.Value); }
        catch (FormatException) { return null; }
        out_.Phones.Add(new AccountPhone(id.Value, (row.Get("label") as JStr)?.Value, platform.Value, key, (row.Get("appVersion") as JStr)?.Value,
          (row.Get("createdAt") as JStr)?.Value, (row.Get("lastSeenAt") as JStr)?.Value));
      }
      return out_;
    }
    catch (Exception exc) when (exc is JsonFormatException or FormatException) { return null; }
  }
}
