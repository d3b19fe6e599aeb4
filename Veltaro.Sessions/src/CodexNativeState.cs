/*
 * Merges two native Codex tiers into per-thread wait overlays and into decide and answer actions:
 * app-server sources (local and one per remote host) and a desktop bus source. Source results
 * arrive through ApplyApprovals, ApplyRemoteApprovals and ApplyDesktop, and each one replaces the
 * cached output. Overlays and lookups read only those cached outputs plus the desktopTargets map
 * that UpdateDesktopTargets selects. Each decide or answer is a Prepare step that checks settings,
 * coverage and request identity again against the cache. That step yields either a final immediate
 * outcome or a deferred send into the owning source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions
{
    // Codex-native approval routing shared by the snapshot overlay (wait state on rows) and the
    // decide path (allow/deny). It owns the app-server approval sources (local + per-host remote),
    // the desktop bus source, and the coverage pushed to the rollout source.
    // Settings gating is injected (Enabled / RemoteHostsAllowed / RemoteDown) so nothing needs UI.
    public sealed class CodexNativeState : CodexNativeOverlays
    {
        // Gates the native action path (deciding, answering, away holds); overlays ignore it.
        public bool NativeApproval { get; set; }
        /// <summary>
        /// When false, ApplyApprovals, ApplyDesktop and UpdateDesktopTargets drop their input, and
        /// the decide, answer, find and away-collection paths return Disabled, false, null or
        /// empty; overlays still read whatever was cached earlier.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Consulted only for targets whose host is not "local"; the default permits every host.
        /// </summary>
        public Func<bool> RemoteHostsAllowed { get; set; } = () => true;
        /// <summary>
        /// Per-host liveness check: a down host's app-server state is skipped in OverlayRemote, and
        /// its targets lose authority in HasAppServerApprovalAuthority.
        /// </summary>
        public Func<string, bool> RemoteDown { get; set; } = _ => false;
        /// <summary>
        /// Clock for the decide and answer paths, used for request freshness and the 600-second
        /// question window.
        /// </summary>
        public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
        public Action<string>? Log { get; set; }
        public CodexApprovalSource? LocalApprovals { get; set; }
        /// <summary>
        /// App-server sources keyed by host name with ordinal comparison; a host missing here is
        /// ignored by UpdateRemoteTargets and cannot be decided on.
        /// </summary>
        public Dictionary<string, CodexApprovalSource> RemoteApprovals { get; } = new(StringComparer.Ordinal);
        public CodexApprovalSource.Output ApprovalOutput { get; private set; } = new();
        /// <summary>
        /// Last output per remote host; ApplyRemoteApprovals overwrites an entry, and only
        /// RemoveRemote or Reset removes one.
        /// </summary>
        public Dictionary<string, CodexApprovalSource.Output> RemoteApprovalOutputs { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Coverage is pushed after the output is replaced because the loaded set sent to the
        /// rollout source is built from ApprovalOutput.LoadedThreadIDs.
        /// </summary>
        public void ApplyApprovals(CodexApprovalSource.Output output, CodexAppSource? rollout)
        {
            // Off → retain nothing.
            if (!Enabled) return;
            ApprovalOutput = output;
            PushCoverage(rollout);
        }

        /// <summary>
        /// Stores the output without checking Enabled and pushes no coverage; coverage describes
        /// only local threads.
        /// </summary>
        public void ApplyRemoteApprovals(string host, CodexApprovalSource.Output output)
        {
            RemoteApprovalOutputs[host] = output;
        }

        /// <summary>
        /// After removal, lookups for this host find no output, so PrepareDecide reports
        /// UnknownRequest and authority checks fail.
        /// </summary>
        public void RemoveRemote(string host)
        {
            RemoteApprovals.Remove(host);
            RemoteApprovalOutputs.Remove(host);
        }

        /// <summary>
        /// Clears the cached outputs and desktop selections, but leaves the configured sources
        /// (LocalApprovals, RemoteApprovals, Desktop) in place.
        /// </summary>
        public void Reset()
        {
            ApprovalOutput = new CodexApprovalSource.Output();
            RemoteApprovalOutputs.Clear();
            ResetDesktop();
        }

        // Tells the rollout source which local threads are natively loaded (app-server or desktop
        // covered) and which desktop-covered ones are waiting.
        public void PushCoverage(CodexAppSource? rollout)
        {
            if (rollout == null) return;
            // Local threads the bus covers, taken from the selection map, without checking
            // Connected or the state's host.
            var covered = LocalDesktopCoveredIDs();
            // Loaded is the union of app-server loaded IDs and desktop-covered IDs; e.g. loaded
            // {a,b} and covered {b,c} give {a,b,c}.
            rollout.SetNativeLoadedThreadIDs(ApprovalOutput.LoadedThreadIDs.Union(covered));
            // Only desktop-covered threads with a desktop wait are reported as waiting; app-server
            // waits are not part of this set.
            rollout.SetNativeWaitingThreadIDs(covered.Where(id => DesktopWait(id) != null));
        }

        // ---------- pure target selection (unit-testable) ----------

        // Local threads worth subscribing to: recently active or busy. Returns the recency set
        // (all selected) and the busy subset.
        public static (HashSet<string> Tracked, HashSet<string> Busy) LocalTargets(CodexAppSource.Output codex, DateTimeOffset now, double recencyWindow)
        {
            // A thread qualifies if it looks busy or was active within recencyWindow seconds; e.g.
            // with a window of 300, a thread idle for 299 s is tracked, and one idle for 301 s
            // only if it looks busy.
            var recent = codex.Threads.Where(t => t.LooksBusy || (now - t.LastActivityAt).TotalSeconds <= recencyWindow).ToList();
            // Busy is a subset of Tracked because both come from the same filtered list.
            return (recent.Select(t => t.Id).ToHashSet(StringComparer.Ordinal),
                    recent.Where(t => t.LooksBusy).Select(t => t.Id).ToHashSet(StringComparer.Ordinal));
        }

        public void UpdateLocalTargets(CodexAppSource.Output codex, DateTimeOffset now, double recencyWindow)
        {
            var (tracked, busy) = LocalTargets(codex, now, recencyWindow);
            // No-op when no local source is configured.
            LocalApprovals?.SetTrackedThreads(tracked, busy);
        }

        // A host's tracked threads and their busy subset.
        public void UpdateRemoteTargets(string host, IEnumerable<(string Id, bool Busy)> remoteThreads)
        {
            if (!RemoteApprovals.TryGetValue(host, out var source)) return;
            // Materialized once so the input is enumerated a single time for both the id and busy
            // projections.
            var list = remoteThreads.ToList();
            source.SetTrackedThreads(list.Select(t => t.Id), list.Where(t => t.Busy).Select(t => t.Id));
        }

        /// <summary>
        /// Returns null for hosts that SafeRemoteHost rejects. Otherwise it copies the template
        /// with this host, no WebSocket URL, and the fences added to the previous-attempt
        /// fingerprints; e.g. template {f1} and fences {f2} yield {f1,f2}, and a fresh set is built
        /// so the template's set is not modified.
        /// </summary>
        public static CodexApprovalSource.Options? RemoteOptions(string host, CodexApprovalSource.Options template, IReadOnlySet<string> fences)
        {
            if (!CodexApprovalSource.SafeRemoteHost(host)) return null;
            return template with
            {
                RemoteHost = host,
                WebSocketURL = null,
                PreviousAttemptFingerprints = new HashSet<string>(template.PreviousAttemptFingerprints.Union(fences), StringComparer.Ordinal),
            };
        }

        // Reverse lookup: the app-server approval whose decide targets this thread on this host,
        // returned only while answers are supported and exactly one matches.
        public PendingApprovalInfo? AppServerApproval(string threadID, string host)
        {
            // The literal "local" selects the local output; any other host reads the remote cache,
            // which may have no entry.
            var output = host == "local" ? ApprovalOutput : RemoteApprovalOutputs.GetValueOrDefault(host);
            var matches = output != null
                ? output.Approvals.Values.Where(a => a.AppServerTarget?.ThreadID == threadID && a.AppServerTarget?.Host == host).ToList()
                : new();
            // Logged before the answers check, so the route is recorded even when null is
            // returned; actionsEnabled is logged but does not affect the result.
            Log?.Invoke($"codex approval route: remote={(host != "local").ToString().ToLowerInvariant()} answersSupported={(output?.AnswersSupported == true).ToString().ToLowerInvariant()} actionsEnabled={(NativeApproval && Enabled).ToString().ToLowerInvariant()} matches={matches.Count}");
            if (output?.AnswersSupported != true) return null;
            // Zero or several matches are treated as no approval.
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// A present wait sets WaitingPermission for an approval and WaitingQuestion for any other
        /// kind, with a fixed detail. A null wait resets only a waiting activity to Idle and clears
        /// the detail; a non-waiting activity is left as is.
        /// </summary>
        static void ApplyWait(CodexApprovalState.WaitKind? wait, ref SessionActivity activity, ref string? statusDetail)
        {
            if (wait is { } kind)
            {
                activity = kind == CodexApprovalState.WaitKind.Approval ? SessionActivity.WaitingPermission : SessionActivity.WaitingQuestion;
                statusDetail = "Answer in Codex";
            }
            else if (activity.IsWaiting()) { activity = SessionActivity.Idle; statusDetail = null; }
        }

        public override void OverlayLocal(string threadID, ref SessionActivity activity, ref string? statusDetail)
        {
            // App-server state counts only while connected; the desktop tier runs after it, so
            // when both hold state for a thread, the desktop result is final.
            if (ApprovalOutput.Connected && ApprovalOutput.States.TryGetValue(threadID, out var state))
                ApplyWait(state.Wait, ref activity, ref statusDetail);
            if (DesktopCovered(threadID, "local")) ApplyDesktopWait(threadID, ref activity, ref statusDetail);
        }

        // Remote wait overlays: desktop bus first, then the host's app-server state while the host is up.
        public PendingApprovalInfo? OverlayRemote(string host, string threadID, ref SessionActivity activity, ref string? statusDetail)
        {
            // Looked up before the overlays run, and does not depend on RemoteDown.
            var approval = AppServerApproval(threadID, host);
            // Remote coverage is keyed by the bus host id derived from the host name, not by the
            // raw name.
            if (DesktopCovered(threadID, CodexDesktopWiring.RemoteHostID(host))) ApplyDesktopWait(threadID, ref activity, ref statusDetail);
            // Runs after the desktop tier, so a live host's app-server wait replaces the desktop
            // one; for a down host the desktop result stands.
            if (RemoteApprovalOutputs.TryGetValue(host, out var output) && output.States.TryGetValue(threadID, out var state) && !RemoteDown(host))
                ApplyWait(state.Wait, ref activity, ref statusDetail);
            return approval;
        }

        public override PendingApprovalInfo? LocalApproval(string threadID, DateTimeOffset now)
        {
            // Without app-server answers for this thread, a desktop-covered thread's (bus) approval
            // is the display form.
            if (!ApprovalOutput.AnswersSupported || !ApprovalOutput.SubscribedThreadIDs.Contains(threadID))
                return DesktopCovered(threadID, "local") ? DesktopApproval(threadID, now) : null;
            // Only a unique app-server match is returned here; there is no desktop fallback on
            // this branch.
            return AppServerApproval(threadID, "local");
        }

        /// <summary>
        /// Checks settings and remote-host permission first, then defers to the owning source; no
        /// source for the host means no authority.
        /// </summary>
        public bool HasAppServerApprovalAuthority(PendingApprovalInfo request)
        {
            var target = request.AppServerTarget;
            if (!Enabled || target == null || !NativeApproval) return false;
            if (target.Host != "local" && (!RemoteHostsAllowed() || RemoteDown(target.Host))) return false;
            var source = target.Host == "local" ? LocalApprovals : RemoteApprovals.GetValueOrDefault(target.Host);
            if (source == null) return false;
            return source.HasAppServerApprovalAuthority(request);
        }

        /// <summary>
        /// Returns false only when PrepareDecide finds neither target. Otherwise completion gets
        /// the immediate outcome synchronously, or it is handed to the deferred send.
        /// </summary>
        public bool TryDecide(PendingApprovalInfo request, bool allow, Action<ApprovalDecisionOutcome> completion)
        {
            if (!PrepareDecide(request, allow, out var immediate, out var asyncSend)) return false;
            if (asyncSend != null) asyncSend(completion);
            else completion(immediate);
            return true;
        }

        /// <summary>
        /// Returns true with no asyncSend when immediateOutcome is final, and true with asyncSend
        /// when the caller must invoke it to send. If a request carries both targets, the
        /// app-server target is used.
        /// </summary>
        public bool PrepareDecide(PendingApprovalInfo request, bool allow, out ApprovalDecisionOutcome immediateOutcome, out Action<Action<ApprovalDecisionOutcome>>? asyncSend)
        {
            immediateOutcome = ApprovalDecisionOutcome.UnknownRequest;
            asyncSend = null;
            if (request.AppServerTarget is { } target)
            {
                // Disabled covers native approval off, the state off, and remote targets while
                // remote hosts are disallowed.
                if (!Enabled || ((target.Host != "local" && !RemoteHostsAllowed()) || !NativeApproval))
                {
                    immediateOutcome = ApprovalDecisionOutcome.Disabled;
                    return true;
                }
                var source = target.Host == "local" ? LocalApprovals : RemoteApprovals.GetValueOrDefault(target.Host);
                var output = target.Host == "local" ? ApprovalOutput : RemoteApprovalOutputs.GetValueOrDefault(target.Host);
                var current = output?.Approvals.GetValueOrDefault(request.RequestID);
                // The request must still be cached under its id, match per SameRequest, and carry
                // a target identity equal to its id; otherwise it has changed or vanished since it
                // was shown.
                if (current == null || !CodexAppServerApprovalRegistry.SameRequest(current, request) || target.Identity != request.RequestID || source == null)
                {
                    immediateOutcome = ApprovalDecisionOutcome.UnknownRequest;
                    return true;
                }
                // The source is captured now; the answer is sent only when the caller invokes
                // asyncSend.
                asyncSend = cb => source.Answer(request, allow, cb);
                return true;
            }
            if (request.DesktopTarget != null)
            {
                PrepareDecideDesktop(request, allow, out immediateOutcome, out asyncSend);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prefix test only, case-sensitive, with no check of the rest of the id.
        /// </summary>
        public static bool IsNativeRequestID(string requestID)
            => requestID.StartsWith("codex-app-server:", StringComparison.Ordinal)
                || requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)
                || requestID.StartsWith("antigravity:", StringComparison.Ordinal);

        // MARK: - Codex Desktop Bus (second native tier)

        public CodexDesktopBusSource? Desktop { get; set; }
        /// <summary>
        /// Last bus output, replaced by ApplyDesktop and narrowed by UpdateDesktopTargets when the
        /// host selection changes.
        /// </summary>
        public CodexDesktopBusSource.Output DesktopOutput { get; private set; } = new();
        // Host id of each desktop-tracked thread.
        public IReadOnlyDictionary<string, string> DesktopTargets => desktopTargets;
        /// <summary>
        /// Thread id to bus host id ("local" or a remote host id) from the last selection;
        /// UpdateDesktopTargets replaces the whole dictionary.
        /// </summary>
        Dictionary<string, string> desktopTargets = new(StringComparer.Ordinal);
        /// <summary>
        /// Activity times of the selected threads, kept so that a change in activity alone can be
        /// detected.
        /// </summary>
        Dictionary<string, DateTimeOffset> desktopActivities = new(StringComparer.Ordinal);

        void ResetDesktop()
        {
            // New instances replace the maps rather than clearing them.
            DesktopOutput = new CodexDesktopBusSource.Output();
            desktopTargets = new Dictionary<string, string>(StringComparer.Ordinal);
            desktopActivities = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        }

        public (IReadOnlyList<string> AnsweredQuestionIDs, bool ConnectionChanged) ApplyDesktop(CodexDesktopBusSource.Output output, CodexAppSource? rollout)
        {
            if (!Enabled) return (Array.Empty<string>(), false);
            // Compared against the previous output before it is replaced.
            var connectionChanged = output.Connected != DesktopOutput.Connected;
            DesktopOutput = output;
            PushCoverage(rollout);
            return (output.AnsweredQuestionIDs, connectionChanged);
        }

        // Desktop-tier targets from the local threads and the remote candidates; threads that are
        // waiting stay tracked.
        public void UpdateDesktopTargets(CodexAppSource.Output codex, IEnumerable<CodexDesktopWiring.RemoteCandidate> remote, DateTimeOffset now, double recencyWindow, CodexAppSource? rollout)
        {
            if (!Enabled) return;
            // Read from the current output before any pruning below.
            var waiting = DesktopOutput.States.Where(kv => kv.Value.Wait.HasValue).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            var targets = CodexDesktopWiring.Targets(codex.Threads, remote, waiting, now, recencyWindow);
            var hosts = targets.ToDictionary(t => t.Id, t => t.HostID, StringComparer.Ordinal);
            var activities = targets.Where(t => t.ActivityAt != null).ToDictionary(t => t.Id, t => t.ActivityAt!.Value, StringComparer.Ordinal);
            // Neither host map nor activity times changed: nothing is sent to the bus.
            if (hosts.Count == desktopTargets.Count && hosts.All(kv => desktopTargets.TryGetValue(kv.Key, out var host) && host == kv.Value)
                && activities.Count == desktopActivities.Count && activities.All(kv => desktopActivities.TryGetValue(kv.Key, out var activity) && activity == kv.Value)) return;
            desktopActivities = activities;
            // Hosts unchanged but activity moved: resend the targets without pruning states or
            // pushing coverage.
            if (hosts.Count == desktopTargets.Count && hosts.All(kv => desktopTargets.TryGetValue(kv.Key, out var host) && host == kv.Value)) { Desktop?.SetThreads(targets); return; }
            desktopTargets = hosts;
            // Host map changed: keep only states whose reported host matches the newly selected
            // host; e.g. a state for t1 on "local" is dropped once t1 is selected for a remote
            // host id.
            var states = DesktopOutput.States.Where(kv => hosts.GetValueOrDefault(kv.Key) == kv.Value.HostID)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            // Covered IDs are trimmed to the kept states, so DesktopCovered fails for dropped
            // threads until the bus reports them again.
            DesktopOutput = DesktopOutput with { States = states, CoveredIDs = DesktopOutput.CoveredIDs.Where(states.ContainsKey).ToHashSet(StringComparer.Ordinal) };
            // Pushed after pruning so the rollout source sees the narrowed coverage.
            PushCoverage(rollout);
            Log?.Invoke($"desktop bus: selected {hosts.Count} tracked threads");
            Desktop?.SetThreads(targets);
        }

        // A desktop request is decidable only while the selected source STILL covers its thread for
        // the right host (subscribe-failed / hydration incomplete / host switched ⇒ no decision).
        public bool DesktopCovered(string threadID, string hostID)
            => DesktopOutput.Connected && desktopTargets.GetValueOrDefault(threadID) == hostID && DesktopOutput.CoveredIDs.Contains(threadID) && DesktopOutput.States.GetValueOrDefault(threadID)?.HostID == hostID;

        /// <summary>
        /// Unlike DesktopCovered, this does not check Connected or the state's host.
        /// </summary>
        HashSet<string> LocalDesktopCoveredIDs()
            => DesktopOutput.CoveredIDs.Where(id => desktopTargets.GetValueOrDefault(id) == "local").ToHashSet(StringComparer.Ordinal);

        void ApplyDesktopWait(string threadID, ref SessionActivity activity, ref string? statusDetail)
            => ApplyWait(DesktopOutput.States.GetValueOrDefault(threadID)?.Wait, ref activity, ref statusDetail);

        /// <summary>
        /// Joins the non-null command, reason and cwd with blank lines; e.g. command "ls" and cwd
        /// "/tmp" with no reason give "ls\n\n/tmp". Null when the thread is not locally covered or
        /// has no request.
        /// </summary>
        public override string? LocalRequestText(string threadID)
            => DesktopCovered(threadID, "local") ? DesktopOutput.States.GetValueOrDefault(threadID)?.Request is { } r ? string.Join("\n\n", new[] { r.Command, r.Reason, r.Cwd }.Where(x => x != null)) : null : null;

        // Remote questions are shown but stay un-answerable from here.
        public bool DesktopQuestion(string threadID, string hostID, DateTimeOffset now, out PendingQuestionInfo? question)
        {
            question = null;
            // A remote host name is mapped to its bus host id for coverage; "local" is used as is.
            var targetHost = hostID == "local" ? hostID : CodexDesktopWiring.RemoteHostID(hostID);
            if (!DesktopCovered(threadID, targetHost)) return false;
            // Covered but not a single user-input request with questions: returns true with no
            // question, so the tier claims the thread without showing anything.
            if (DesktopOutput.States.GetValueOrDefault(threadID) is not { Requests.Count: 1, Wait: CodexApprovalState.WaitKind.UserInput } state || state.Request is not { } r || r.Questions.Count == 0) return true;
            // Answerable only for local hosts, with native actions on, within 600 seconds of the
            // request; otherwise the question is shown with a null RequestID and digest.
            var answerable = hostID == "local" && r.CanAnswerQuestion && NativeApproval && (now - r.RequestedAt).TotalSeconds <= 600;
            question = new PendingQuestionInfo { RequestID = answerable ? r.Identity : null, Digest = answerable ? r.QuestionAnswer?.Digest : null, Questions = r.Questions, RequestedAt = r.RequestedAt };
            return true;
        }

        /// <summary>
        /// Maps the bus wait to "approval" for approvals and "userInput" for any other kind; null
        /// without a state or wait.
        /// </summary>
        public override string? DesktopWait(string threadID)
            => DesktopOutput.States.GetValueOrDefault(threadID)?.Wait is { } w ? w == CodexApprovalState.WaitKind.Approval ? "approval" : "userInput" : null;
        public override bool DesktopQuestion(string threadID, DateTimeOffset now, out PendingQuestionInfo? question)
            => DesktopQuestion(threadID, "local", now, out question);

        /// <summary>
        /// Resolves an id against the current cache. App-server ids need answers supported, a local
        /// target and a subscribed thread. Desktop ids are found by scanning states for that
        /// identity and rebuilt through DesktopApproval.
        /// </summary>
        internal PendingApprovalInfo? FindLocalApproval(string requestID, DateTimeOffset now)
        {
            if (!Enabled) return null;
            if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) && ApprovalOutput.AnswersSupported
                && ApprovalOutput.Approvals.TryGetValue(requestID, out var native)
                && native.AppServerTarget is { Host: "local" } nativeTarget && ApprovalOutput.SubscribedThreadIDs.Contains(nativeTarget.ThreadID))
                return native;
            if (requestID.StartsWith("codex-desktop:", StringComparison.Ordinal))
            {
                // Linear scan; when nothing matches, the default pair has a null key and the
                // coverage check is skipped.
                var entry = DesktopOutput.States.FirstOrDefault(kv => kv.Value.Request?.Identity == requestID);
                if (entry.Key != null && DesktopCovered(entry.Key, "local"))
                    return DesktopApproval(entry.Key, now);
            }
            return null;
        }

        // Codex rows only: fresh local approvals and desktop questions whose source still holds
        // the authority to answer them.
        internal Dictionary<string, HeldApproval> CollectLocalAwayRequests(IReadOnlyList<SessionSnapshot> snapshots, DateTimeOffset now)
        {
            var held = new Dictionary<string, HeldApproval>(StringComparer.Ordinal);
            if (!Enabled || !NativeApproval) return held;
            foreach (var snapshot in snapshots)
            {
                // Only local Codex rows can hold away requests.
                if (snapshot.Agent != AgentKind.Codex || snapshot.Host != "local") continue;
                var approval = snapshot.PendingApproval;
                // The approval must be fresh and permit at least one of allow or deny.
                if (approval != null && approval.IsFresh(now) && (approval.Permits(true) || approval.Permits(false)))
                {
                    var ownerOK = false;
                    // Authority is checked against the live source, not against the snapshot.
                    if (approval.RequestID.StartsWith("codex-app-server:", StringComparison.Ordinal))
                        ownerOK = approval.AppServerTarget?.Host == "local" && HasAppServerApprovalAuthority(approval);
                    else if (approval.RequestID.StartsWith("codex-desktop:", StringComparison.Ordinal))
                        ownerOK = approval.DesktopTarget is { HostID: "local" } target && target.ThreadID == snapshot.Id && target.Identity == approval.RequestID
                            && DesktopCovered(snapshot.Id, "local")
                            && DesktopOutput.States.GetValueOrDefault(snapshot.Id) is { Requests.Count: 1 } state
                            && state.Request?.Identity == approval.RequestID && state.Request!.CanDecide;
                    if (ownerOK)
                    {
                        // Request text falls back from the approval to the row, then to the
                        // command summary.
                        var requestText = !string.IsNullOrEmpty(approval.RequestText) ? approval.RequestText!
                            : !string.IsNullOrEmpty(snapshot.RequestText) ? snapshot.RequestText! : approval.CommandSummary;
                        // Keyed by request id, so when two rows carry the same id, the later row
                        // wins.
                        held[approval.RequestID] = new HeldApproval
                        {
                            RequestID = approval.RequestID, SessionUID = snapshot.Uid, Agent = AgentKind.Codex, ToolName = approval.ToolName,
                            CommandSummary = approval.CommandSummary,
                            RequestText = requestText,
                            ReceivedAt = approval.RequestedAt,
                            InputDigest = NativeApprovalInputDigest(approval),
                        };
                    }
                }
                // Questions: a fresh, answerable desktop user-input request on a covered local thread.
                if (snapshot.PendingQuestion is { } question && question.RequestID is { } qID && question.Digest is { } digest
                    && qID.StartsWith("codex-desktop:", StringComparison.Ordinal)
                    && question.Answerable && question.IsFresh(now)
                    && DesktopCovered(snapshot.Id, "local")
                    && DesktopOutput.States.GetValueOrDefault(snapshot.Id) is { Requests.Count: 1, Wait: CodexApprovalState.WaitKind.UserInput } qState
                    && qState.Request is { } qr && qr.HostID == "local" && qr.Identity == qID && qr.CanAnswerQuestion && qr.QuestionAnswer?.Digest == digest)
                {
                    // Summary falls back to the first question's text, then to the literal
                    // "Question".
                    var summary = !string.IsNullOrEmpty(qr.Summary) ? qr.Summary! : question.Questions.FirstOrDefault()?.Text ?? "Question";
                    // For questions, the bus answer digest fills both Digest and InputDigest.
                    held[qID] = new HeldApproval
                    {
                        RequestID = qID, SessionUID = snapshot.Uid, Agent = AgentKind.Codex, ToolName = qr.ToolName,
                        CommandSummary = summary,
                        RequestText = question.RequestText ?? string.Join("\n", question.Questions.Select(q => q.Text)),
                        ReceivedAt = question.RequestedAt, Questions = question.Questions, Digest = digest,
                        InputDigest = digest,
                    };
                }
            }
            return held;
        }

        /// <summary>
        /// Null optional fields become empty strings, so null and "" hash the same.
        /// </summary>
        static string NativeApprovalInputDigest(PendingApprovalInfo request)
        {
            // Every rendered field of the approval (tool name → summary → command/reason/cwd →
            // request text → allowed decisions), so any change moves the digest.
            var fields = new[] { request.RequestID, request.ToolName, request.CommandSummary, request.Command ?? "", request.Reason ?? "", request.Cwd ?? "", request.RequestText ?? "", request.AvailableDecisions != null ? string.Join(",", request.AvailableDecisions) : "" };
            // NUL separators keep field boundaries distinct, e.g. "ab","c" versus "a","bc"; the
            // SHA-256 result is 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\0", fields)))).ToLowerInvariant();
        }

        /// <summary>
        /// Same contract as TryDecide: false only for ids without the desktop prefix, otherwise
        /// completion is called directly or passed to the deferred send.
        /// </summary>
        public bool TryAnswerQuestion(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks, Action<QuestionAnswerOutcome> completion)
        {
            if (!PrepareAnswerQuestion(requestID, digest, picks, out var immediate, out var asyncSend)) return false;
            if (asyncSend != null) asyncSend(completion);
            else completion(immediate);
            return true;
        }

        public bool PrepareAnswerQuestion(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks, out QuestionAnswerOutcome immediateOutcome, out Action<Action<QuestionAnswerOutcome>>? asyncSend)
        {
            immediateOutcome = QuestionAnswerOutcome.UnknownRequest; asyncSend = null;
            // Ids without the desktop prefix are declined with false rather than given an outcome.
            if (!requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)) return false;
            if (!Enabled || !NativeApproval) { immediateOutcome = QuestionAnswerOutcome.Disabled; return true; }
            var entry = DesktopOutput.States.FirstOrDefault(kv => kv.Value.Request?.Identity == requestID);
            // The request must be found, be the sole request, be covered and local, be answerable
            // with answer data, and a bus source must be set.
            if (!DesktopOutput.Connected || entry.Value is not { Requests.Count: 1 } state || !DesktopCovered(entry.Key, "local") || state.Request is not { HostID: "local" } request || !request.CanAnswerQuestion || request.QuestionAnswer is not { } answer || Desktop is not { } source)
            { immediateOutcome = QuestionAnswerOutcome.UnknownRequest; return true; }
            // Checks run in order expiry, digest, picks; e.g. a question that is both expired and
            // stale reports Expired.
            if ((Now() - request.RequestedAt).TotalSeconds > 600) { immediateOutcome = QuestionAnswerOutcome.Expired; return true; }
            if (answer.Digest != digest) { immediateOutcome = QuestionAnswerOutcome.Stale; return true; }
            // Picks are validated by building the response; a null response marks them invalid.
            if (answer.Response(picks) == null) { immediateOutcome = QuestionAnswerOutcome.Invalid; return true; }
            // Bus outcomes other than Delivered and Sent are reported as UnknownRequest.
            asyncSend = cb => source.AnswerQuestion(entry.Key, requestID, digest, picks, outcome => cb(outcome switch
            {
                CodexDesktopBusSource.AnswerOutcome.Delivered => QuestionAnswerOutcome.Delivered,
                CodexDesktopBusSource.AnswerOutcome.Sent => QuestionAnswerOutcome.Sent,
                _ => QuestionAnswerOutcome.UnknownRequest,
            }));
            return true;
        }

        PendingApprovalInfo? DesktopApproval(string threadID, DateTimeOffset now)
        {
            // Fail closed unless covered, exactly one request, local, decidable with a real
            // accept/decline. Any other composition yields no decision.
            if (!Enabled || !DesktopCovered(threadID, "local")) return null;
            if (DesktopOutput.States.GetValueOrDefault(threadID) is not { Requests.Count: 1 } state || state.Request is not { } request || request.HostID != "local" || !request.CanDecide) return null;
            // At least one of accept or decline must be offered.
            if (!request.AllowedDecisions.Contains("accept") && !request.AllowedDecisions.Contains("decline")) return null;
            var approval = new PendingApprovalInfo
            {
                RequestID = request.Identity,
                ToolName = request.ToolName,
                CommandSummary = request.Summary,
                RequestedAt = request.RequestedAt,
                DesktopTarget = new CodexDesktopApprovalTarget(threadID, request.HostID, request.Identity),
                Command = request.Command,
                Reason = request.Reason,
                Cwd = request.Cwd,
                AvailableDecisions = request.AllowedDecisions,
            };
            // Freshness is judged on the built record, so a stale request yields null even when
            // everything else matches.
            return approval.IsFresh(now) ? approval : null;
        }

        void PrepareDecideDesktop(PendingApprovalInfo request, bool allow, out ApprovalDecisionOutcome immediateOutcome, out Action<Action<ApprovalDecisionOutcome>>? asyncSend)
        {
            immediateOutcome = ApprovalDecisionOutcome.UnknownRequest; asyncSend = null;
            // Non-null here because PrepareDecide calls this only when DesktopTarget is set.
            var target = request.DesktopTarget!;
            if (!Enabled || !NativeApproval) { immediateOutcome = ApprovalDecisionOutcome.Disabled; return; }
            // Never decide on stale metadata.
            if (!request.IsFresh(Now())) { immediateOutcome = ApprovalDecisionOutcome.Expired; return; }
            // The request id, host and permitted action must match the rendered desktop target.
            if (request.RequestID != target.Identity || target.HostID != "local" || !request.Permits(allow))
            {
                immediateOutcome = ApprovalDecisionOutcome.UnknownRequest;
                return;
            }
            // NativeDecision must map allow or deny to a bus decision, and the thread must still
            // be selected for the target's host.
            if (request.NativeDecision(allow) is not { } decision || !desktopTargets.TryGetValue(target.ThreadID, out var source) || source != target.HostID)
            {
                immediateOutcome = ApprovalDecisionOutcome.UnknownRequest;
                return;
            }
            // Re-reads live bus state: connected, covered, and the wire request still on the same
            // host with the same identity and decidable.
            if (!DesktopOutput.Connected || !DesktopOutput.CoveredIDs.Contains(target.ThreadID)
                || DesktopOutput.States.GetValueOrDefault(target.ThreadID)?.Request is not { } wire || wire.HostID != target.HostID || wire.Identity != target.Identity || !wire.CanDecide
                || Desktop is not { } desktopSource)
            {
                immediateOutcome = ApprovalDecisionOutcome.UnknownRequest;
                return;
            }
            // Bus outcomes other than Delivered and Sent are reported as UnknownRequest.
            asyncSend = cb => desktopSource.Answer(target.ThreadID, target.Identity, decision, desktopOutcome => cb(desktopOutcome switch
            {
                CodexDesktopBusSource.AnswerOutcome.Delivered => ApprovalDecisionOutcome.Delivered,
                CodexDesktopBusSource.AnswerOutcome.Sent => ApprovalDecisionOutcome.Sent,
                _ => ApprovalDecisionOutcome.UnknownRequest,
            }));
        }
    }
}
