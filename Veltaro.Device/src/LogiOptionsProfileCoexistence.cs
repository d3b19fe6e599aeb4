/*
 * Keeps a local plugin service's device configuration out of the way while this program drives the
 * device, using a JSON RPC protocol over a loopback WebSocket whose port is read from a file.
 * TryAcquireKeypad, TryReleaseKeypad and ReleaseIfStaleLock each open a fresh socket under one
 * timeout and read GetServiceState and the default application's profile list. They then send
 * SetDefaultApplicationProfile, LockApplication, UnlockApplication and ChangeWorkspace as needed.
 * The user's previous default profile is held in memory under a lock and also written to a JSON
 * state file, so a later process can restore it if this one ended while the helper profile was
 * active. Profile layouts are read from ProfileInfo.json files on disk to decide which touch pages
 * to replace and which workspace to switch to.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.Device
{
    /// <summary>
    /// Coordinates Veltaro and Logi Options+ through the Loupedeck 70 default application profile.
    /// Acquire: reads current device default profile, remembers it, sets default to Veltaro's
    ///          "Veltaro Empty" profile of the service's default application, and calls LockApplication
    ///          on that application so Logi does not steal HID while Veltaro is live.
    /// Release: restores the remembered user default profile and UnlockApplication.
    ///
    /// Non-fatal on every failure path — failures are logged and reported as false. Profiles of
    /// legacy Veltaro applications are removed by TryDeleteLegacyProfiles.
    /// </summary>
    public sealed class LogiOptionsProfileCoexistence : ILogiOptionsCoexistence
    {
        /// <summary>
        /// Device type string sent in every RPC's deviceType parameter and matched
        /// case-insensitively against deviceStates entries; TargetDeviceKey is the lowercase key
        /// looked up in the per-device maps of the service state.
        /// </summary>
        internal const string TargetDeviceType = "Loupedeck70";
        internal const string TargetDeviceKey = "loupedeck70";
        /// <summary>
        /// Display name of the helper profile; lookups match it case-insensitively on displayName
        /// and then use that profile's separate internal name in every RPC.
        /// </summary>
        internal const string ProfileDisplayName = "Veltaro Empty";
        /// <summary>
        /// Display name given to the replacement touch page that TryEnsureSingleEmptyTouchPage
        /// creates.
        /// </summary>
        internal const string EmptyTouchPageDisplayName = "Empty";
        /// <summary>
        /// Application name used whenever GetServiceState fails or lacks a non-blank
        /// defaultApplicationName.
        /// </summary>
        internal const string DefaultFallbackApplicationName = "@_defaultwin";
        /// <summary>
        /// Milliseconds slept after a successful acquire; DefaultSyncSettleMs replaces it when the
        /// device reports Sync mode, and DefaultTimeoutMs bounds the whole socket session of one
        /// public call, connect included.
        /// </summary>
        internal const int DefaultPostLockSettleMs = 200;
        internal const int DefaultSyncSettleMs = 500;
        internal const int DefaultTimeoutMs = 2500;
        /// <summary>
        /// Application names whose profiles are deleted and whose device lock is released;
        /// IsLegacyApplicationName and TryDeleteLegacyProfiles compare them case-insensitively.
        /// </summary>
        private static readonly string[] LegacyApplicationNames = new[]
        {
            "veltaro.app",
            "veltaro-keypad-lock",
        };

        /// <summary>
        /// Contents of the state file, serialized with default System.Text.Json options so the JSON
        /// keys are the property names; it lets a release in a later process find the profile to
        /// restore and the helper profile's internal name.
        /// </summary>
        private sealed record PersistedCoexistState(
            string DefaultApplicationName,
            string SavedUserProfileName,
            string EmptyProfileName);

        /// <summary>
        /// Path and endpoint resolvers and the sleeper are injected so callers can redirect file
        /// locations and the socket target; the constructor substitutes the static Default* members
        /// for any null.
        /// </summary>
        private readonly Func<string> resolvePortFilePath;
        private readonly Func<string, string, string> resolveProfileInfoPath;
        private readonly Func<string> resolveStateFilePath;
        private readonly Func<int, Uri> buildEndpointUri;
        private readonly Action<int> sleepMs;
        private readonly int postLockSettleMs;
        private readonly int syncSettleMs;
        private readonly int timeoutMs;
        /// <summary>
        /// Guards acquired, savedUserProfileName and cachedEmptyProfileName, which are written at
        /// the end of a successful call and read by the resolve helpers; all network calls run
        /// outside the lock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// True only after every required step of TryAcquireKeypad succeeded; TryReleaseKeypad uses
        /// it to act even when the service shows no trace of the helper profile.
        /// </summary>
        private bool acquired;
        private string savedUserProfileName;
        /// <summary>
        /// Internal name of the helper profile from the last successful acquire; it is kept after
        /// release, so ResolveEmptyProfileName can still identify the helper when the profile list
        /// no longer reports it by display name.
        /// </summary>
        private string cachedEmptyProfileName;
        /// <summary>
        /// Last RPC id handed out; Interlocked.Increment makes the first request id 1 and keeps ids
        /// distinct across concurrent calls on this instance.
        /// </summary>
        private int nextRequestId;

        /// <summary>
        /// Passes null for every resolver, so all file paths, the endpoint builder and Thread.Sleep
        /// come from the defaults.
        /// </summary>
        public LogiOptionsProfileCoexistence() : this(null, null, null, null, null, DefaultPostLockSettleMs, DefaultSyncSettleMs, DefaultTimeoutMs) { }

        /// <summary>
        /// Overload without profile-info and state path resolvers; those fall back to the defaults,
        /// and the sync settle time falls back to DefaultSyncSettleMs.
        /// </summary>
        internal LogiOptionsProfileCoexistence(
            Func<string>? resolvePortFilePath = null,
            Func<int, Uri>? buildEndpointUri = null,
            Action<int>? sleepMs = null,
            int postLockSettleMs = DefaultPostLockSettleMs,
            int timeoutMs = DefaultTimeoutMs)
            : this(resolvePortFilePath, null, null, buildEndpointUri, sleepMs, postLockSettleMs, DefaultSyncSettleMs, timeoutMs)
        {
        }

        /// <summary>
        /// Overload without a state file resolver; DefaultStateFilePath is used.
        /// </summary>
        internal LogiOptionsProfileCoexistence(
            Func<string>? resolvePortFilePath,
            Func<string, string, string>? resolveProfileInfoPath,
            Func<int, Uri>? buildEndpointUri = null,
            Action<int>? sleepMs = null,
            int postLockSettleMs = DefaultPostLockSettleMs,
            int syncSettleMs = DefaultSyncSettleMs,
            int timeoutMs = DefaultTimeoutMs)
            : this(resolvePortFilePath, resolveProfileInfoPath, null, buildEndpointUri, sleepMs, postLockSettleMs, syncSettleMs, timeoutMs)
        {
        }

        internal LogiOptionsProfileCoexistence(
            Func<string>? resolvePortFilePath,
            Func<string, string, string>? resolveProfileInfoPath,
            Func<string>? resolveStateFilePath,
            Func<int, Uri>? buildEndpointUri = null,
            Action<int>? sleepMs = null,
            int postLockSettleMs = DefaultPostLockSettleMs,
            int syncSettleMs = DefaultSyncSettleMs,
            int timeoutMs = DefaultTimeoutMs)
        {
            this.resolvePortFilePath = resolvePortFilePath ?? DefaultPortFilePath;
            this.resolveProfileInfoPath = resolveProfileInfoPath ?? DefaultProfileInfoPath;
            this.resolveStateFilePath = resolveStateFilePath ?? DefaultStateFilePath;
            this.buildEndpointUri = buildEndpointUri ?? DefaultBuildEndpointUri;
            this.sleepMs = sleepMs ?? Thread.Sleep;
            // Negative settle times fall back to their defaults, while zero is kept and later
            // skips the sleep; the timeout must be strictly positive, so 0 or -5 becomes 2500 ms.
            this.postLockSettleMs = postLockSettleMs >= 0 ? postLockSettleMs : DefaultPostLockSettleMs;
            this.syncSettleMs = syncSettleMs >= 0 ? syncSettleMs : DefaultSyncSettleMs;
            this.timeoutMs = timeoutMs > 0 ? timeoutMs : DefaultTimeoutMs;
        }

        /// <summary>
        /// Makes the helper profile the default application's default for the device and locks that
        /// application. Each step feeds the next: the service state supplies the default
        /// application and current default profile, the profile list supplies the helper's internal
        /// name and the user profile to remember, and the lock is taken only after the default
        /// switch succeeded. Returns true only when all required steps pass; otherwise it logs one
        /// line and returns false, leaving the in-memory fields as they were.
        /// </summary>
        public bool TryAcquireKeypad(Action<string>? log = null)
        {
            try
            {
                if (!TryResolveEndpoint(out Uri uri, out string reason))
                {
                    log?.Invoke($"LOGI_COEXIST profile-lock skipped: {reason}");
                    return false;
                }

                // One token bounds the connect and every RPC of this call to timeoutMs; the settle
                // sleep further down does not observe it.
                using var cts = new CancellationTokenSource(timeoutMs);
                using ClientWebSocket ws = ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
                using JsonDocument stateResp = SendRpcAsync(ws, "GetServiceState", new Dictionary<string, string>(), cts.Token).GetAwaiter().GetResult();
                string deviceMode = ParseDeviceMode70(stateResp);
                string defaultApp = ParseDefaultAppName(stateResp);
                // The return value is ignored; currentDefaultProfile stays null when the state
                // lacks a non-blank entry for the device, which then counts as not being the
                // helper and leads to SetDefaultApplicationProfile below.
                TryGetDefaultProfileName70(stateResp, out string? currentDefaultProfile);
                using JsonDocument profilesResp = GetApplicationProfileListAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();

                // Finds or creates the helper profile and trims its touch pages; a failure here
                // returns before the default profile or the lock is touched.
                if (!TryEnsureEmptyDefaultProfile(ws, defaultApp, profilesResp, cts.Token, out string emptyProfileName, out string ensureReason))
                {
                    log?.Invoke($"LOGI_COEXIST profile-lock skipped: {ensureReason}");
                    return false;
                }

                // Picks the profile to restore later. When the device already shows the helper,
                // for example after an earlier run ended without releasing, it falls back to
                // memory, the state file or the first other profile instead of remembering the
                // helper itself.
                string userProfileToSave = ResolveUserDefaultProfileToSave(
                    currentDefaultProfile,
                    emptyProfileName,
                    defaultApp,
                    profilesResp);
                // Written before the default is switched, so a later ReleaseIfStaleLock can still
                // read the user's profile from disk even if this process ends right after the
                // switch.
                SavePersistedState(new PersistedCoexistState(defaultApp, userProfileToSave, emptyProfileName));

                // Skipped when the helper is already the default; names compare
                // case-insensitively.
                if (!string.Equals(currentDefaultProfile, emptyProfileName, StringComparison.OrdinalIgnoreCase))
                {
                    using JsonDocument setResp = SetDefaultApplicationProfileAsync(ws, defaultApp, emptyProfileName, cts.Token).GetAwaiter().GetResult();
                    // A false return here leaves the state file in place, which lets a later
                    // release or stale check find the profile to restore.
                    if (!IsRpcBoolTrue(setResp, out string setReason))
                    {
                        log?.Invoke($"LOGI_COEXIST profile-lock skipped: SetDefaultApplicationProfile {setReason}");
                        return false;
                    }
                }

                using JsonDocument lockResp = LockApplicationAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();
                // If the lock fails, the default stays switched to the helper; the persisted state
                // and the isEmptyProfileActive check in the release paths still restore it.
                if (!IsRpcBoolTrue(lockResp, out string lockReason))
                {
                    log?.Invoke($"LOGI_COEXIST profile-lock skipped: LockApplication {lockReason}");
                    return false;
                }

                // In Sync mode the workspace is switched explicitly and the longer syncSettleMs
                // applies; a failed switch is only logged, and acquire still succeeds.
                bool needsSyncSettle = string.Equals(deviceMode, "Sync", StringComparison.OrdinalIgnoreCase);
                if (needsSyncSettle
                    && !TrySwitchWorkspaceToProfile(ws, defaultApp, emptyProfileName, cts.Token, out string switchReason))
                {
                    log?.Invoke($"LOGI_COEXIST profile-lock sync-switch note: {switchReason}");
                }

                // Remove legacy profiles after the primary profile is active.
                TryDeleteLegacyProfiles(ws, skipAppName: null, cts.Token);

                // Example: in Sync mode with defaults it sleeps 500 ms, in any other mode 200 ms;
                // a configured 0 skips the sleep.
                int settleMs = needsSyncSettle ? syncSettleMs : postLockSettleMs;
                if (settleMs > 0) sleepMs(settleMs);

                // State is recorded only here, after every required step, so an earlier false
                // return never marks the keypad as acquired.
                lock (sync)
                {
                    acquired = true;
                    savedUserProfileName = userProfileToSave;
                    cachedEmptyProfileName = emptyProfileName;
                }

                log?.Invoke($"LOGI_COEXIST profile-lock ok app={defaultApp} profile={emptyProfileName}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including timeout cancellation, socket failure or a malformed
                // reply, ends the acquire with false; steps already sent to the service are not
                // reverted here.
                log?.Invoke($"LOGI_COEXIST profile-lock skipped: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Restores the remembered default profile and releases the device lock. It acts when this
        /// instance acquired, or when the service shows the helper as default or a legacy
        /// application holding the lock; otherwise it returns false without changes. On success it
        /// deletes legacy profiles, removes the state file and clears the in-memory saved profile.
        /// </summary>
        public bool TryReleaseKeypad(Action<string>? log = null)
        {
            bool hadAcquire;
            // Snapshot taken before any network call. The flag is cleared on endpoint failure and
            // on exceptions, but a failed RPC response below returns false with it still set.
            lock (sync)
            {
                hadAcquire = acquired;
            }

            try
            {
                if (!TryResolveEndpoint(out Uri uri, out string reason))
                {
                    // Logged only if this instance had acquired, so a release with nothing to undo
                    // stays quiet.
                    if (hadAcquire) log?.Invoke($"LOGI_COEXIST profile-unlock skipped: {reason}");
                    lock (sync) acquired = false;
                    return false;
                }

                using var cts = new CancellationTokenSource(timeoutMs);
                using ClientWebSocket ws = ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
                using JsonDocument stateResp = SendRpcAsync(ws, "GetServiceState", new Dictionary<string, string>(), cts.Token).GetAwaiter().GetResult();
                string deviceMode = ParseDeviceMode70(stateResp);
                string defaultApp = ParseDefaultAppName(stateResp);
                TryGetDefaultProfileName70(stateResp, out string? currentDefaultProfile);
                TryGetLockedApp(stateResp, out string? lockedApp);

                using JsonDocument profilesResp = GetApplicationProfileListAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();
                // The helper's internal name comes from the live list, then the cached name, then
                // the state file; it may be null, in which case isEmptyProfileActive is false.
                string emptyProfileName = ResolveEmptyProfileName(profilesResp, defaultApp);
                bool isEmptyProfileActive = !string.IsNullOrEmpty(emptyProfileName)
                    && string.Equals(currentDefaultProfile, emptyProfileName, StringComparison.OrdinalIgnoreCase);
                // A lock held under a legacy application name is treated as left over and released
                // along with the helper.
                bool hasLegacyLock = IsLegacyApplicationName(lockedApp);

                // Nothing to undo: this instance did not acquire, the helper is not the default,
                // and no legacy lock is held.
                if (!hadAcquire && !isEmptyProfileActive && !hasLegacyLock)
                {
                    return false;
                }

                // Example: if the in-memory name "Work" no longer exists on the service, the state
                // file's name is tried if it still exists; otherwise the first profile that is the
                // helper neither by name nor by display name is used. The result is null when the
                // application has no other profile.
                string restoreProfile = ResolveRestoreProfileName(profilesResp, defaultApp, emptyProfileName);

                // With no restore candidate the default is left as it is; the unlock and cleanup
                // below still run.
                if (!string.IsNullOrEmpty(restoreProfile)
                    && !string.Equals(currentDefaultProfile, restoreProfile, StringComparison.OrdinalIgnoreCase))
                {
                    using JsonDocument setResp = SetDefaultApplicationProfileAsync(ws, defaultApp, restoreProfile, cts.Token).GetAwaiter().GetResult();
                    if (!IsRpcBoolTrue(setResp, out string setReason))
                    {
                        log?.Invoke($"LOGI_COEXIST profile-unlock skipped: SetDefaultApplicationProfile {setReason}");
                        return false;
                    }
                }

                // For a legacy lock, LockApplication is first sent for defaultApp and its response
                // is not checked; the UnlockApplication below then runs because hasLegacyLock is
                // true.
                if (hasLegacyLock)
                {
                    using JsonDocument lockResp = LockApplicationAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();
                }

                // Unlock is sent only when the lock belongs to defaultApp or a legacy name, so a
                // lock held by any other application is left alone.
                if (hasLegacyLock || string.Equals(lockedApp, defaultApp, StringComparison.OrdinalIgnoreCase))
                {
                    using JsonDocument unlockResp = UnlockApplicationAsync(ws, cts.Token).GetAwaiter().GetResult();
                    if (!IsRpcBoolTrue(unlockResp, out string unlockReason))
                    {
                        log?.Invoke($"LOGI_COEXIST profile-unlock skipped: UnlockApplication {unlockReason}");
                        return false;
                    }
                }

                // Mirrors acquire: in Sync mode the restored profile's workspace is activated, and
                // a failure is only logged.
                if (string.Equals(deviceMode, "Sync", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(restoreProfile)
                    && !TrySwitchWorkspaceToProfile(ws, defaultApp, restoreProfile, cts.Token, out string switchReason))
                {
                    log?.Invoke($"LOGI_COEXIST profile-unlock sync-switch note: {switchReason}");
                }

                TryDeleteLegacyProfiles(ws, skipAppName: null, cts.Token);
                // Reached only after restore and unlock succeeded; cachedEmptyProfileName stays
                // set for later lookups.
                ClearPersistedState();
                lock (sync)
                {
                    acquired = false;
                    savedUserProfileName = null;
                }
                log?.Invoke("LOGI_COEXIST profile-unlock ok");
                return true;
            }
            catch (Exception ex)
            {
                // acquired is cleared, but savedUserProfileName and the state file remain, so the
                // next release or stale check can still restore the user's profile.
                log?.Invoke($"LOGI_COEXIST profile-unlock skipped: {ex.GetType().Name}: {ex.Message}");
                lock (sync) acquired = false;
                return false;
            }
        }

        /// <summary>
        /// Works independently of acquired and repairs whatever an earlier process left on the
        /// service. It restores and unlocks when the helper is the current default or a legacy
        /// application holds the lock, and clears the state file and memory only if both steps
        /// succeeded. Legacy profile cleanup follows unless the endpoint cannot be resolved or an
        /// exception occurs first.
        /// </summary>
        public void ReleaseIfStaleLock(Action<string>? log = null)
        {
            try
            {
                if (!TryResolveEndpoint(out Uri uri, out string reason))
                {
                    log?.Invoke($"LOGI_COEXIST stale-lock skipped: {reason}");
                    return;
                }

                using var cts = new CancellationTokenSource(timeoutMs);
                using ClientWebSocket ws = ConnectAsync(uri, cts.Token).GetAwaiter().GetResult();
                using JsonDocument stateResp = SendRpcAsync(ws, "GetServiceState", new Dictionary<string, string>(), cts.Token).GetAwaiter().GetResult();
                string deviceMode = ParseDeviceMode70(stateResp);
                string defaultApp = ParseDefaultAppName(stateResp);
                TryGetDefaultProfileName70(stateResp, out string? currentDefaultProfile);
                TryGetLockedApp(stateResp, out string? lockedApp);

                // Stays null unless restore and unlock both succeed; it decides below whether the
                // locked legacy application's profiles are kept.
                bool? cleared = null;
                using JsonDocument profilesResp = GetApplicationProfileListAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();
                string emptyProfileName = ResolveEmptyProfileName(profilesResp, defaultApp);
                bool isEmptyProfileActive = !string.IsNullOrEmpty(emptyProfileName)
                    && string.Equals(currentDefaultProfile, emptyProfileName, StringComparison.OrdinalIgnoreCase);
                bool hasLegacyLock = IsLegacyApplicationName(lockedApp);

                if (isEmptyProfileActive || hasLegacyLock)
                {
                    string restoreProfile = ResolveRestoreProfileName(profilesResp, defaultApp, emptyProfileName);
                    // Both flags start true, so a step that is not needed counts as passed; unlike
                    // TryReleaseKeypad, a failed restore does not stop the unlock attempt.
                    bool restoreOk = true;
                    if (!string.IsNullOrEmpty(restoreProfile)
                        && !string.Equals(currentDefaultProfile, restoreProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        using JsonDocument restoreResp = SetDefaultApplicationProfileAsync(ws, defaultApp, restoreProfile, cts.Token).GetAwaiter().GetResult();
                        if (!IsRpcBoolTrue(restoreResp, out string restoreReason))
                        {
                            restoreOk = false;
                            log?.Invoke($"LOGI_COEXIST stale-lock skipped: SetDefaultApplicationProfile {restoreReason}");
                        }
                    }

                    if (hasLegacyLock)
                    {
                        using JsonDocument r1 = LockApplicationAsync(ws, defaultApp, cts.Token).GetAwaiter().GetResult();
                    }
                    bool unlockOk = true;
                    if (hasLegacyLock || string.Equals(lockedApp, defaultApp, StringComparison.OrdinalIgnoreCase))
                    {
                        using JsonDocument unlockResp = UnlockApplicationAsync(ws, cts.Token).GetAwaiter().GetResult();
                        if (!IsRpcBoolTrue(unlockResp, out string unlockReason))
                        {
                            unlockOk = false;
                            log?.Invoke($"LOGI_COEXIST stale-lock skipped: UnlockApplication {unlockReason}");
                        }
                    }
                    // Only a full success clears the persisted state; otherwise the state file
                    // stays for the next attempt.
                    if (restoreOk && unlockOk)
                    {
                        if (string.Equals(deviceMode, "Sync", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrEmpty(restoreProfile))
                        {
                            // A switch failure is ignored here, because the outcome is already
                            // decided by restore and unlock.
                            TrySwitchWorkspaceToProfile(ws, defaultApp, restoreProfile, cts.Token, out _);
                        }
                        cleared = true;
                        ClearPersistedState();
                        lock (sync)
                        {
                            acquired = false;
                            savedUserProfileName = null;
                        }
                        log?.Invoke("LOGI_COEXIST stale-lock-cleared");
                    }
                }

                // Example: if a legacy application holds the lock and the unlock failed, its
                // profiles are skipped in cleanup while the other legacy application's profiles
                // are deleted. After a successful clear, or with no legacy lock, nothing is
                // skipped.
                string? preservedLegacyOwner = cleared == true || !hasLegacyLock ? null : lockedApp;
                TryDeleteLegacyProfiles(ws, preservedLegacyOwner, cts.Token);
            }
            catch (Exception ex)
            {
                log?.Invoke($"LOGI_COEXIST stale-lock skipped: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// The reply's data is read as an array of profile objects carrying applicationName, name
        /// and displayName by the Find and ProfileExists helpers.
        /// </summary>
        private Task<JsonDocument> GetApplicationProfileListAsync(ClientWebSocket ws, string applicationName, CancellationToken token)
        {
            return SendRpcAsync(ws, "GetApplicationProfileList", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
                ["applicationName"] = applicationName,
            }, token);
        }

        /// <summary>
        /// Callers judge the reply with IsRpcBoolTrue in acquire, while the legacy-lock paths
        /// dispose it unchecked.
        /// </summary>
        private Task<JsonDocument> LockApplicationAsync(ClientWebSocket ws, string applicationName, CancellationToken token)
        {
            return SendRpcAsync(ws, "LockApplication", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
                ["applicationName"] = applicationName,
            }, token);
        }

        /// <summary>
        /// Sends only the device type; callers decide beforehand, from lockedApplications, whether
        /// an unlock is wanted.
        /// </summary>
        private Task<JsonDocument> UnlockApplicationAsync(ClientWebSocket ws, CancellationToken token)
        {
            return SendRpcAsync(ws, "UnlockApplication", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
            }, token);
        }

        /// <summary>
        /// Sets the default by internal profile name, never by display name.
        /// </summary>
        private Task<JsonDocument> SetDefaultApplicationProfileAsync(
            ClientWebSocket ws, string applicationName, string profileName, CancellationToken token)
        {
            return SendRpcAsync(ws, "SetDefaultApplicationProfile", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
                ["applicationName"] = applicationName,
                ["profileName"] = profileName,
            }, token);
        }

        /// <summary>
        /// Returns the helper's internal name, creating the profile when no profile of defaultApp
        /// has the display name, then makes sure the profile holds a single touch page without
        /// actions. The create reply's string data is used as the name when present; otherwise the
        /// list is fetched again and searched by display name. It fails with a reason when the
        /// create RPC fails, no name can be found, or the touch page check fails.
        /// </summary>
        private bool TryEnsureEmptyDefaultProfile(
            ClientWebSocket ws,
            string defaultApp,
            JsonDocument profilesResp,
            CancellationToken token,
            out string emptyProfileName,
            out string reason)
        {
            emptyProfileName = FindProfileByDisplayName(profilesResp, defaultApp, ProfileDisplayName);
            if (string.IsNullOrWhiteSpace(emptyProfileName))
            {
                using JsonDocument createResp = SendRpcAsync(ws, "CreateApplicationProfile", new Dictionary<string, string>
                {
                    ["deviceType"] = TargetDeviceType,
                    ["applicationName"] = defaultApp,
                    ["profileDisplayName"] = ProfileDisplayName,
                    ["description"] = string.Empty,
                }, token).GetAwaiter().GetResult();
                // IsRpcSuccess checks only the failed flag, so a reply with any data shape counts
                // as success here.
                if (!IsRpcSuccess(createResp, out string createReason))
                {
                    reason = $"CreateApplicationProfile {createReason}";
                    return false;
                }

                emptyProfileName = ExtractRpcStringData(createResp);
                // A reply without string data, for example data true, leads to a second
                // GetApplicationProfileList to learn the new profile's internal name.
                if (string.IsNullOrWhiteSpace(emptyProfileName))
                {
                    using JsonDocument refreshed = GetApplicationProfileListAsync(ws, defaultApp, token).GetAwaiter().GetResult();
                    emptyProfileName = FindProfileByDisplayName(refreshed, defaultApp, ProfileDisplayName);
                }

                if (string.IsNullOrWhiteSpace(emptyProfileName))
                {
                    reason = "CreateApplicationProfile returned empty profile name";
                    return false;
                }
            }

            // Runs for existing and newly created helper profiles alike, so pages added to the
            // helper later are replaced on the next acquire.
            if (!TryEnsureSingleEmptyTouchPage(ws, defaultApp, emptyProfileName, token, out string pageReason))
            {
                reason = pageReason;
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Ensures the profile has a single touch page with no press or rotate actions; otherwise
        /// creates a new "Empty" touch page and deletes the previous pages.
        /// </summary>
        private bool TryEnsureSingleEmptyTouchPage(
            ClientWebSocket ws,
            string applicationName,
            string profileName,
            CancellationToken token,
            out string reason)
        {
            // pageNames lists the press pages of the primary workspace as found on disk before any
            // change; modeName and workspaceName address that workspace in the RPCs below.
            if (!TryInspectTouchPages(applicationName, profileName, out string modeName, out string workspaceName, out List<string> pageNames, out bool hasAnyAction))
            {
                // Cannot inspect layout; do not block coexistence on missing config fixtures.
                reason = string.Empty;
                return true;
            }

            // Example: one page with no press or rotate action sends no RPC. Two pages, or one
            // page with an action, get a new page created and every old page deleted. Zero pages
            // get a page created and nothing deleted.
            if (pageNames.Count == 1 && !hasAnyAction)
            {
                reason = string.Empty;
                return true;
            }

            using JsonDocument createResp = SendRpcAsync(ws, "CreateTouchPage", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
                ["applicationName"] = applicationName,
                ["profileName"] = profileName,
                ["modeName"] = modeName,
                ["workspaceName"] = workspaceName,
                ["displayName"] = EmptyTouchPageDisplayName,
            }, token).GetAwaiter().GetResult();
            if (!IsRpcSuccess(createResp, out string createReason))
            {
                reason = $"CreateTouchPage {createReason}";
                return false;
            }

            // Deletes go only to names read before CreateTouchPage; the first failed delete stops
            // the loop and reports its reason.
            foreach (string staleName in pageNames)
            {
                using JsonDocument deleteResp = SendRpcAsync(ws, "DeleteTouchPage", new Dictionary<string, string>
                {
                    ["deviceType"] = TargetDeviceType,
                    ["applicationName"] = applicationName,
                    ["profileName"] = profileName,
                    ["modeName"] = modeName,
                    ["workspaceName"] = workspaceName,
                    ["pageName"] = staleName,
                }, token).GetAwaiter().GetResult();
                if (!IsRpcBoolTrue(deleteResp, out string deleteReason))
                {
                    reason = $"DeleteTouchPage {deleteReason}";
                    return false;
                }
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Activates the profile's workspace so sync-mode wheel/keypad bindings
        /// follow the given profile.
        /// </summary>
        private bool TrySwitchWorkspaceToProfile(
            ClientWebSocket ws,
            string applicationName,
            string profileName,
            CancellationToken token,
            out string reason)
        {
            // The workspace comes from the profile's ProfileInfo.json on disk, not from the
            // service; a missing or unparsable file fails with a reason that callers only log.
            if (!TryReadProfileWorkspace(applicationName, profileName, out string modeName, out string workspaceName, out string touchPageName))
            {
                reason = $"ProfileInfo.json layout unavailable for {applicationName}/{profileName}";
                return false;
            }

            using JsonDocument resp = SendRpcAsync(ws, "ChangeWorkspace", new Dictionary<string, string>
            {
                ["deviceType"] = TargetDeviceType,
                ["applicationName"] = applicationName,
                ["profileName"] = profileName,
                ["modeName"] = modeName,
                ["workspaceName"] = workspaceName,
                ["touchPageName"] = touchPageName,
                ["encoderPageName"] = string.Empty,
                ["wheelPageName"] = string.Empty,
            }, token).GetAwaiter().GetResult();
            // touchPageName is the first named press page, or empty if there is none; encoder and
            // wheel pages are always sent empty. Success requires data true.
            return IsRpcBoolTrue(resp, out reason);
        }

        /// <summary>
        /// Deletes every profile of the legacy Veltaro applications still known to the service,
        /// except those of the application named by skipAppName.
        /// </summary>
        private void TryDeleteLegacyProfiles(ClientWebSocket ws, string? skipAppName, CancellationToken token)
        {
            // One GetApplicationList reply is checked for every legacy name, so applications the
            // service no longer lists cost no further RPC.
            try
            {
                using JsonDocument appListResp = SendRpcAsync(ws, "GetApplicationList", new Dictionary<string, string>
                {
                    ["deviceType"] = TargetDeviceType,
                }, token).GetAwaiter().GetResult();
                foreach (string legacyApp in LegacyApplicationNames)
                {
                    if (!string.IsNullOrEmpty(skipAppName)
                        && string.Equals(legacyApp, skipAppName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!HasApplication(appListResp, legacyApp)) continue;
                    using JsonDocument listResp = GetApplicationProfileListAsync(ws, legacyApp, token).GetAwaiter().GetResult();
                    // A failed list reply skips this application silently, and each
                    // DeleteApplicationProfile reply below is disposed without being checked.
                    if (!IsRpcSuccess(listResp, out _)) continue;
                    if (!listResp.RootElement.TryGetProperty("data", out JsonElement profilesEl)
                        || profilesEl.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }
                    // Names are collected first and deleted afterwards, so every delete goes out
                    // only after the listing has been read; entries of another application or
                    // without a name are skipped.
                    var pending = new List<(string ApplicationName, string ProfileName)>();
                    foreach (JsonElement prof in profilesEl.EnumerateArray())
                    {
                        if (prof.ValueKind != JsonValueKind.Object) continue;
                        string? appName = prof.TryGetProperty("applicationName", out JsonElement a) && a.ValueKind == JsonValueKind.String
                            ? a.GetString() : null;
                        if (!string.Equals(appName, legacyApp, StringComparison.OrdinalIgnoreCase)) continue;
                        string? name = prof.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
                            ? n.GetString() : null;
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        pending.Add((appName!, name!));
                    }
                    foreach ((string appName, string name) in pending)
                    {
                        using JsonDocument delResp = SendRpcAsync(ws, "DeleteApplicationProfile", new Dictionary<string, string>
                        {
                            ["deviceType"] = TargetDeviceType,
                            ["applicationName"] = appName,
                            ["profileName"] = name,
                        }, token).GetAwaiter().GetResult();
                    }
                }
            }
            catch
            {
                // Cleanup is best-effort; never fail launch over leftover config metadata
            }
        }

        /// <summary>Keep a real user-chosen profile when the device shows the helper "Veltaro Empty".</summary>
        private string ResolveUserDefaultProfileToSave(
            string? currentDefaultProfile,
            string emptyProfileName,
            string defaultApp,
            JsonDocument profilesResp)
        {
            // Order: the current device default unless it is the helper, then the in-memory saved
            // name, then the state file, then the first other profile. The saved and persisted
            // names must still exist in the current list.
            if (!string.IsNullOrWhiteSpace(currentDefaultProfile)
                && !string.Equals(currentDefaultProfile, emptyProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return currentDefaultProfile;
            }

            // Reached when the device has no default or already shows the helper; for example, if
            // an earlier acquire in this process saved "Work", that name is reused while the list
            // still contains it.
            string? saved;
            lock (sync)
            {
                saved = savedUserProfileName;
            }
            if (!string.IsNullOrWhiteSpace(saved)
                && !string.Equals(saved, emptyProfileName, StringComparison.OrdinalIgnoreCase)
                && ProfileExists(profilesResp, defaultApp, saved))
            {
                return saved!;
            }

            PersistedCoexistState? persisted = LoadPersistedState();
            if (persisted is not null
                && !string.IsNullOrWhiteSpace(persisted.SavedUserProfileName)
                && !string.Equals(persisted.SavedUserProfileName, emptyProfileName, StringComparison.OrdinalIgnoreCase)
                && ProfileExists(profilesResp, defaultApp, persisted.SavedUserProfileName))
            {
                return persisted.SavedUserProfileName;
            }

            // May return null when defaultApp has only the helper; the null is then written to the
            // state file, and restore later falls back to the same search.
            return FindFirstNonEmptyProfileName(profilesResp, defaultApp, emptyProfileName, ProfileDisplayName);
        }

        /// <summary>
        /// Identifies the helper during release: the live list by display name first, then the name
        /// cached by a successful acquire in this process, then the state file; null when none of
        /// them has it.
        /// </summary>
        private string? ResolveEmptyProfileName(JsonDocument profilesResp, string defaultApp)
        {
            string found = FindProfileByDisplayName(profilesResp, defaultApp, ProfileDisplayName);
            if (!string.IsNullOrWhiteSpace(found)) return found;

            lock (sync)
            {
                if (!string.IsNullOrWhiteSpace(cachedEmptyProfileName)) return cachedEmptyProfileName;
            }

            return LoadPersistedState()?.EmptyProfileName;
        }

        /// <summary>
        /// Same search as ResolveUserDefaultProfileToSave without the current-default step, because
        /// during release the current default may be the helper itself. Saved names equal to the
        /// helper's name are rejected, so the helper is never chosen as the user's profile.
        /// </summary>
        private string ResolveRestoreProfileName(
            JsonDocument profilesResp,
            string defaultApp,
            string? emptyProfileName)
        {
            string? saved;
            lock (sync)
            {
                saved = savedUserProfileName;
            }
            if (!string.IsNullOrWhiteSpace(saved)
                && !string.Equals(saved, emptyProfileName, StringComparison.OrdinalIgnoreCase)
                && ProfileExists(profilesResp, defaultApp, saved))
            {
                return saved!;
            }

            PersistedCoexistState? persisted = LoadPersistedState();
            if (persisted is not null
                && !string.IsNullOrWhiteSpace(persisted.SavedUserProfileName)
                && !string.Equals(persisted.SavedUserProfileName, emptyProfileName, StringComparison.OrdinalIgnoreCase)
                && ProfileExists(profilesResp, defaultApp, persisted.SavedUserProfileName))
            {
                return persisted.SavedUserProfileName;
            }

            return FindFirstNonEmptyProfileName(profilesResp, defaultApp, emptyProfileName, ProfileDisplayName);
        }

        /// <summary>
        /// A blank path, a missing file, or any read or JSON failure yields null; callers then fall
        /// back to other sources.
        /// </summary>
        private PersistedCoexistState? LoadPersistedState()
        {
            try
            {
                string statePath = resolveStateFilePath();
                if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath)) return null;
                string json = File.ReadAllText(statePath);
                return JsonSerializer.Deserialize<PersistedCoexistState>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the parent folder first; a blank path from the resolver turns persistence off.
        /// </summary>
        private void SavePersistedState(PersistedCoexistState state)
        {
            try
            {
                string statePath = resolveStateFilePath();
                if (string.IsNullOrWhiteSpace(statePath)) return;
                string? dir = Path.GetDirectoryName(statePath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(statePath, JsonSerializer.Serialize(state));
            }
            catch
            {
                // Persisted state is a best-effort crash-recovery aid
            }
        }

        /// <summary>
        /// Deletes the state file so later release paths stop restoring from it.
        /// </summary>
        private void ClearPersistedState()
        {
            try
            {
                string statePath = resolveStateFilePath();
                if (!string.IsNullOrWhiteSpace(statePath) && File.Exists(statePath)) File.Delete(statePath);
            }
            catch
            {
                // Best effort
            }
        }

        /// <summary>
        /// Reads the profile's ProfileInfo.json and, for its primary workspace, collects the
        /// non-blank names of pressPages and notes whether any control carries a non-blank
        /// pressAction or rotateAction. Returns false when the file is missing or unparsable, has
        /// no usable workspace, or the workspace has no name.
        /// </summary>
        private bool TryInspectTouchPages(
            string applicationName,
            string profileName,
            out string modeName,
            out string workspaceName,
            out List<string> pageNames,
            out bool hasAnyAction)
        {
            modeName = string.Empty;
            workspaceName = string.Empty;
            pageNames = new List<string>();
            hasAnyAction = false;

            string profileInfoPath = resolveProfileInfoPath(applicationName, profileName);
            if (string.IsNullOrWhiteSpace(profileInfoPath) || !File.Exists(profileInfoPath)) return false;

            try
            {
                string json = File.ReadAllText(profileInfoPath);
                using JsonDocument doc = JsonDocument.Parse(json);
                if (!TrySelectPrimaryWorkspace(doc.RootElement, out string layoutMode, out JsonElement workspace)) return false;
                string? workspaceNameParsed = workspace.TryGetProperty("name", out JsonElement wsEl)
                    && wsEl.ValueKind == JsonValueKind.String
                    ? wsEl.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(workspaceNameParsed)) return false;
                workspaceName = workspaceNameParsed!;

                if (workspace.TryGetProperty("pressPages", out JsonElement pressPages)
                    && pressPages.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement page in pressPages.EnumerateArray())
                    {
                        if (page.ValueKind != JsonValueKind.Object) continue;
                        if (page.TryGetProperty("name", out JsonElement pageName)
                            && pageName.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(pageName.GetString()))
                        {
                            pageNames.Add(pageName.GetString()!);
                        }

                        // Once an action is found, the controls of later pages are not scanned,
                        // but their names are still collected.
                        if (!hasAnyAction
                            && page.TryGetProperty("controls", out JsonElement controls)
                            && controls.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement control in controls.EnumerateArray())
                            {
                                if (control.ValueKind != JsonValueKind.Object) continue;
                                if (HasNonEmptyAction(control, "pressAction") || HasNonEmptyAction(control, "rotateAction"))
                                {
                                    hasAnyAction = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // modeName is assigned only on success; every false return leaves it empty.
                modeName = layoutMode;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like TryInspectTouchPages, but it returns the first named press page as the touch page
        /// instead of listing all pages.
        /// </summary>
        private bool TryReadProfileWorkspace(
            string applicationName,
            string profileName,
            out string modeName,
            out string workspaceName,
            out string touchPageName)
        {
            modeName = string.Empty;
            workspaceName = string.Empty;
            touchPageName = string.Empty;

            string profileInfoPath = resolveProfileInfoPath(applicationName, profileName);
            if (string.IsNullOrWhiteSpace(profileInfoPath) || !File.Exists(profileInfoPath)) return false;

            try
            {
                string json = File.ReadAllText(profileInfoPath);
                using JsonDocument doc = JsonDocument.Parse(json);
                if (!TrySelectPrimaryWorkspace(doc.RootElement, out string layoutMode, out JsonElement workspace)) return false;
                string? workspaceNameParsed = workspace.TryGetProperty("name", out JsonElement wsEl)
                    && wsEl.ValueKind == JsonValueKind.String
                    ? wsEl.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(workspaceNameParsed)) return false;

                // Stays empty if no press page has a non-blank name; the method still returns true
                // in that case.
                string touchPage = string.Empty;
                if (workspace.TryGetProperty("pressPages", out JsonElement pressPages)
                    && pressPages.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement page in pressPages.EnumerateArray())
                    {
                        if (page.ValueKind != JsonValueKind.Object) continue;
                        if (page.TryGetProperty("name", out JsonElement pageName)
                            && pageName.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(pageName.GetString()))
                        {
                            touchPage = pageName.GetString()!;
                            break;
                        }
                    }
                }

                modeName = layoutMode;
                workspaceName = workspaceNameParsed!;
                touchPageName = touchPage;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the first layout mode under layout.layoutModes that has a workspace, preferring
        /// the workspace named by its homeWorkspaceName over the first one.
        /// </summary>
        private static bool TrySelectPrimaryWorkspace(
            JsonElement root,
            out string modeName,
            out JsonElement selectedWorkspace)
        {
            // Modes without a modeName or a workspaces array are skipped, and so is a mode whose
            // workspaces array holds no objects.
            modeName = string.Empty;
            selectedWorkspace = default;
            if (!root.TryGetProperty("layout", out JsonElement layout) || layout.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (!layout.TryGetProperty("layoutModes", out JsonElement layoutModes)
                || layoutModes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (JsonElement mode in layoutModes.EnumerateArray())
            {
                if (mode.ValueKind != JsonValueKind.Object) continue;
                string? name = mode.TryGetProperty("modeName", out JsonElement mn) && mn.ValueKind == JsonValueKind.String
                    ? mn.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!mode.TryGetProperty("workspaces", out JsonElement workspaces)
                    || workspaces.ValueKind != JsonValueKind.Array) continue;

                string? home = mode.TryGetProperty("homeWorkspaceName", out JsonElement homeEl) && homeEl.ValueKind == JsonValueKind.String
                    ? homeEl.GetString()
                    : null;

                // Example: with homeWorkspaceName "B" and workspaces A, B the choice is B; with
                // "Z" or no home name it is A, the first object element.
                JsonElement? firstWorkspace = null;
                JsonElement? homeMatch = null;
                foreach (JsonElement ws in workspaces.EnumerateArray())
                {
                    if (ws.ValueKind != JsonValueKind.Object) continue;
                    firstWorkspace ??= ws;
                    if (!string.IsNullOrWhiteSpace(home)
                        && ws.TryGetProperty("name", out JsonElement wn)
                        && wn.ValueKind == JsonValueKind.String
                        && string.Equals(wn.GetString(), home, StringComparison.OrdinalIgnoreCase))
                    {
                        homeMatch = ws;
                        break;
                    }
                }

                JsonElement? chosen = homeMatch ?? firstWorkspace;
                if (chosen is null) continue;
                modeName = name!;
                selectedWorkspace = chosen.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only a non-blank string counts as an action; objects, null or a missing property count
        /// as empty.
        /// </summary>
        private static bool HasNonEmptyAction(JsonElement control, string propertyName)
        {
            return control.TryGetProperty(propertyName, out JsonElement action)
                && action.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(action.GetString());
        }

        /// <summary>
        /// Returns empty when the local application data folder is unavailable, which
        /// TryResolveEndpoint reports as a missing port file.
        /// </summary>
        internal static string DefaultPortFilePath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) return string.Empty;
            return Path.Combine(local, "Logi", "LogiPluginService", "Temp", "WebSocketPort.txt");
        }

        /// <summary>
        /// Profile folders are addressed by internal application and profile names, which become
        /// path segments unchanged.
        /// </summary>
        internal static string DefaultProfileInfoPath(string applicationName, string profileName)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) return string.Empty;
            return Path.Combine(
                local,
                "Logi",
                "LogiPluginService",
                "Applications",
                TargetDeviceType,
                applicationName,
                "Profiles",
                profileName,
                "ProfileInfo.json");
        }

        /// <summary>
        /// The state file lives in this program's own folder under local application data; an empty
        /// path turns persistence off.
        /// </summary>
        internal static string DefaultStateFilePath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) return string.Empty;
            return Path.Combine(local, "Veltaro", "logi-coexist-state.json");
        }

        /// <summary>
        /// The host and path are fixed; only the port varies.
        /// </summary>
        internal static Uri DefaultBuildEndpointUri(int port) => new ($"ws://127.0.0.1:{port}/configui3");

        private bool TryResolveEndpoint(out Uri uri, out string reason)
        {
            uri = null!;
            string portFile = resolvePortFilePath();
            if (string.IsNullOrWhiteSpace(portFile) || !File.Exists(portFile))
            {
                reason = $"port file not found at '{portFile}'";
                return false;
            }

            string text = File.ReadAllText(portFile).Trim();
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
                || port < 1 || port > 65535)
            {
                reason = $"invalid port '{text}'";
                return false;
            }

            Uri candidate = buildEndpointUri(port);
            // Applies to injected builders too: a wss URI or one naming a non-loopback host is
            // refused.
            if (!string.Equals(candidate.Scheme, "ws", StringComparison.OrdinalIgnoreCase) || !candidate.IsLoopback)
            {
                reason = $"non-loopback endpoint '{candidate}'";
                return false;
            }

            uri = candidate;
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Disposes the socket when connecting fails or is cancelled, then rethrows; on success the
        /// caller owns and disposes it.
        /// </summary>
        private static async Task<ClientWebSocket> ConnectAsync(Uri uri, CancellationToken token)
        {
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(uri, token).ConfigureAwait(false);
                return ws;
            }
            catch
            {
                ws.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sends a JSON object with id, name and params as one text frame, then reads whole
        /// messages until one carries the same numeric id; messages with another id or none are
        /// parsed and discarded. The caller must dispose the returned document. A close frame
        /// raises IOException, and cancellation of the token ends the wait.
        /// </summary>
        private async Task<JsonDocument> SendRpcAsync(
            ClientWebSocket ws,
            string name,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            int id = Interlocked.Increment(ref nextRequestId);
            // @params is needed because params is a C# keyword; the serialized key is params.
            var payload = new { id, name, @params = parameters };
            string json = JsonSerializer.Serialize(payload);
            byte[] requestBytes = Encoding.UTF8.GetBytes(json);
            await ws.SendAsync(new ArraySegment<byte>(requestBytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);

            // The buffer holds 16 KiB per read; the inner loop appends chunks to the stream until
            // EndOfMessage, so longer replies are reassembled.
            var receiveBuffer = new byte[16 * 1024];
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult receiveResult;
                do
                {
                    receiveResult = await ws.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), token).ConfigureAwait(false);
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        throw new IOException("WebSocket closed before RPC reply");
                    }
                    if (receiveResult.Count > 0) ms.Write(receiveBuffer, 0, receiveResult.Count);
                }
                while (!receiveResult.EndOfMessage);

                // Binary messages are dropped unparsed; a text message that is not valid JSON
                // throws from Parse.
                if (receiveResult.MessageType != WebSocketMessageType.Text) continue;

                ms.Position = 0;
                JsonDocument reply = JsonDocument.Parse(ms);
                if (reply.RootElement.TryGetProperty("id", out JsonElement replyId)
                    && replyId.ValueKind == JsonValueKind.Number
                    && replyId.TryGetInt32(out int numericId)
                    && numericId == id)
                {
                    return reply;
                }
                // Non-matching replies are disposed here, because only the matching document is
                // handed to the caller.
                reply.Dispose();
            }
        }

        /// <summary>
        /// Null or blank names are never legacy.
        /// </summary>
        private static bool IsLegacyApplicationName(string? appName)
        {
            if (string.IsNullOrWhiteSpace(appName)) return false;
            foreach (string legacy in LegacyApplicationNames)
            {
                if (string.Equals(appName, legacy, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a GetApplicationList reply: data must be an array of objects whose name matches
        /// appName case-insensitively; a failed reply counts as absent.
        /// </summary>
        private static bool HasApplication(JsonDocument doc, string appName)
        {
            if (!IsRpcSuccess(doc, out _)) return false;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return false;
            foreach (JsonElement app in data.EnumerateArray())
            {
                if (app.ValueKind != JsonValueKind.Object) continue;
                if (app.TryGetProperty("name", out JsonElement nameEl)
                    && nameEl.ValueKind == JsonValueKind.String
                    && string.Equals(nameEl.GetString(), appName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the internal name of the first profile of appName whose displayName matches;
        /// profiles of other applications are ignored, and a failed or non-array reply gives null.
        /// </summary>
        private static string? FindProfileByDisplayName(JsonDocument doc, string appName, string displayName)
        {
            if (!IsRpcSuccess(doc, out _)) return null;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement profile in data.EnumerateArray())
            {
                if (profile.ValueKind != JsonValueKind.Object) continue;
                string? appNameValue = profile.TryGetProperty("applicationName", out JsonElement a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() : null;
                if (!string.Equals(appNameValue, appName, StringComparison.OrdinalIgnoreCase)) continue;

                string? displayNameValue = profile.TryGetProperty("displayName", out JsonElement d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() : null;
                if (!string.Equals(displayNameValue, displayName, StringComparison.OrdinalIgnoreCase)) continue;

                if (profile.TryGetProperty("name", out JsonElement nameEl)
                    && nameEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                {
                    return nameEl.GetString();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first profile of appName that is the helper neither by internal name nor by
        /// display name; when emptyProfileName is null, only the display name excludes the helper.
        /// </summary>
        private static string? FindFirstNonEmptyProfileName(
            JsonDocument doc,
            string appName,
            string? emptyProfileName,
            string emptyDisplayName)
        {
            if (!IsRpcSuccess(doc, out _)) return null;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement profile in data.EnumerateArray())
            {
                if (profile.ValueKind != JsonValueKind.Object) continue;
                string? appNameValue = profile.TryGetProperty("applicationName", out JsonElement a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() : null;
                if (!string.Equals(appNameValue, appName, StringComparison.OrdinalIgnoreCase)) continue;

                string? name = profile.TryGetProperty("name", out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String
                    ? nameEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!string.IsNullOrWhiteSpace(emptyProfileName)
                    && string.Equals(name, emptyProfileName, StringComparison.OrdinalIgnoreCase)) continue;

                string? displayName = profile.TryGetProperty("displayName", out JsonElement d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() : null;
                if (string.Equals(displayName, emptyDisplayName, StringComparison.OrdinalIgnoreCase)) continue;

                return name;
            }
            return null;
        }

        /// <summary>
        /// Matches on application and internal name, both case-insensitively; a failed reply counts
        /// as absent.
        /// </summary>
        private static bool ProfileExists(JsonDocument doc, string appName, string profileName)
        {
            if (!IsRpcSuccess(doc, out _)) return false;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return false;
            foreach (JsonElement profile in data.EnumerateArray())
            {
                if (profile.ValueKind != JsonValueKind.Object) continue;
                string? appNameValue = profile.TryGetProperty("applicationName", out JsonElement a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() : null;
                if (!string.Equals(appNameValue, appName, StringComparison.OrdinalIgnoreCase)) continue;
                if (profile.TryGetProperty("name", out JsonElement nameEl)
                    && nameEl.ValueKind == JsonValueKind.String
                    && string.Equals(nameEl.GetString(), profileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the data value only when it is a JSON string, for example the name returned by
        /// CreateApplicationProfile.
        /// </summary>
        private static string? ExtractRpcStringData(JsonDocument doc)
        {
            if (!IsRpcSuccess(doc, out _)) return null;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.String) return null;
            return data.GetString();
        }

        /// <summary>
        /// Returns the deviceMode of the first deviceStates entry for the target device type, or
        /// empty when the reply failed or has no such entry; callers compare the result with Sync.
        /// </summary>
        private static string ParseDeviceMode70(JsonDocument doc)
        {
            if (!IsRpcSuccess(doc, out _)) return string.Empty;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object) return string.Empty;
            if (!data.TryGetProperty("deviceStates", out JsonElement states) || states.ValueKind != JsonValueKind.Array) return string.Empty;
            foreach (JsonElement state in states.EnumerateArray())
            {
                if (state.ValueKind != JsonValueKind.Object) continue;
                string? deviceType = state.TryGetProperty("deviceType", out JsonElement dt) && dt.ValueKind == JsonValueKind.String
                    ? dt.GetString() : null;
                if (!string.Equals(deviceType, TargetDeviceType, StringComparison.OrdinalIgnoreCase)) continue;
                return state.TryGetProperty("deviceMode", out JsonElement mode) && mode.ValueKind == JsonValueKind.String
                    ? mode.GetString() ?? string.Empty
                    : string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Any failure, a missing field or a blank value gives DefaultFallbackApplicationName, so
        /// callers always get a usable application name.
        /// </summary>
        private static string ParseDefaultAppName(JsonDocument doc)
        {
            if (IsRpcSuccess(doc, out _))
            {
                if (doc.RootElement.TryGetProperty("data", out JsonElement data)
                    && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("defaultApplicationName", out JsonElement appName)
                    && appName.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(appName.GetString()))
                {
                    return appName.GetString()!;
                }
            }
            return DefaultFallbackApplicationName;
        }

        /// <summary>
        /// Returns true only for a non-blank string under the device key; a blank string is still
        /// placed in profileName while false is returned. Callers use only the out value.
        /// </summary>
        private static bool TryGetDefaultProfileName70(JsonDocument doc, out string? profileName)
        {
            profileName = null;
            if (!IsRpcSuccess(doc, out _)) return false;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object) return false;
            if (!data.TryGetProperty("defaultApplicationProfileNames", out JsonElement profiles) || profiles.ValueKind != JsonValueKind.Object) return false;
            foreach (JsonProperty prop in profiles.EnumerateObject())
            {
                if (!string.Equals(prop.Name, TargetDeviceKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    profileName = prop.Value.GetString();
                    return !string.IsNullOrWhiteSpace(profileName);
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the default-profile lookup, any string counts, even an empty one; callers only
        /// compare it with defaultApp and the legacy names.
        /// </summary>
        private static bool TryGetLockedApp(JsonDocument doc, out string? lockedApp)
        {
            lockedApp = null;
            if (!IsRpcSuccess(doc, out _)) return false;
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object) return false;
            if (!data.TryGetProperty("lockedApplications", out JsonElement locks) || locks.ValueKind != JsonValueKind.Object) return false;
            foreach (JsonProperty prop in locks.EnumerateObject())
            {
                if (!string.Equals(prop.Name, TargetDeviceKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    lockedApp = prop.Value.GetString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A reply counts as failed only when failed is the JSON literal true; a missing flag or
        /// failed: false means success.
        /// </summary>
        private static bool IsRpcSuccess(JsonDocument doc, out string reason)
        {
            if (doc.RootElement.TryGetProperty("failed", out JsonElement failedEl)
                && failedEl.ValueKind == JsonValueKind.True)
            {
                string message = doc.RootElement.TryGetProperty("errorMessage", out JsonElement msgEl)
                    && msgEl.ValueKind == JsonValueKind.String
                    ? msgEl.GetString() ?? "failed"
                    : "failed";
                reason = message;
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Example: a reply with data true gives true; data false or absent gives false with
        /// "unexpected response data"; failed true gives false with the errorMessage.
        /// </summary>
        private static bool IsRpcBoolTrue(JsonDocument doc, out string reason)
        {
            if (!IsRpcSuccess(doc, out reason)) return false;
            if (doc.RootElement.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.True)
            {
                reason = string.Empty;
                return true;
            }
            reason = "unexpected response data";
            return false;
        }
    }
}
