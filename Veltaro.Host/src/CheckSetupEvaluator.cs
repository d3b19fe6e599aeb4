/*
 * Turns a snapshot of setup facts into status results for the setup check, along two separate
 * paths. IndicatorStatus folds raw facts straight into one tray level. Checks builds a list of
 * per-area rows, which Overall reduces to one level and Summary to one spoken sentence. Every
 * method is static and works only on its arguments, so nothing is shared between calls. Because
 * the two paths are computed independently they can disagree: a missing keypad or an unpaired
 * phone gives a Problem row but never reds the tray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;

namespace Veltaro.Host;

public static class CheckSetupEvaluator
{
    /// <summary>
    /// true for the agents whose Veltaro hooks are optional. For them
    /// nothing installed is the normal state, and no check calls that
    /// wrong.
    /// </summary>
    public static bool HasOptionalHooks(string agentId) =>
        agentId == "codex" || agentId == "antigravity" || agentId == "kimi-code";

    /// <summary>
    /// The tray dot's colour, from facts rather than from a status
    /// value. Each fact can only raise the level, never lower it.
    /// </summary>
    /// <remarks>
    /// Problem is red, Warning is amber, and Ok is left to mean grey.
    ///
    /// A stopped service reds only while the account allows use and the
    /// licence does not stop the core. A pad that is simply not connected
    /// is a wait, not a fault; only a reported keypad problem reds.
    /// </remarks>
    public static CheckSetupStatus IndicatorStatus(
        IReadOnlyList<CheckSetupAgentFact> agents,
        IReadOnlySet<string> disabledAgents,
        bool serviceRunning,
        bool accountAllowsUse,
        bool licenceStopsCore,
        string? keypadProblem,
        bool awayEnabled,
        bool signedIn,
        IReadOnlyList<CheckSetupAwayRouteFact>? awayRoutes,
        bool? awayEntitled,
        RelayConnectionStatus? relayConnectionStatus,
        bool awayAllowedOnThisPc = true,
        string? awayEntitlementUnavailableReason = null)
    {
        // Starting at Ok means an empty agent list, a running service, no keypad problem and Away
        // off all yield Ok, the grey dot.
        var worst = CheckSetupStatus.Ok;
        void Raise(CheckSetupStatus candidate)
        {
            // Problem overwrites unconditionally while Warning only replaces Ok, so the order in
            // which facts are raised never changes the result.
            if (candidate == CheckSetupStatus.Problem) { worst = CheckSetupStatus.Problem; return; }
            if (candidate == CheckSetupStatus.Warning && worst == CheckSetupStatus.Ok) worst = CheckSetupStatus.Warning;
        }

        foreach (var agent in agents)
        {
            // Both the agent's own flag and the disabledAgents set are consulted here, whereas
            // Checks looks only at IsEnabled, so an agent in the set still gets a row but adds no
            // colour.
            if (!agent.IsEnabled || disabledAgents.Contains(agent.Id)) continue;
            // An installed, current agent falls through every branch and raises nothing; the
            // branches run in the same order AgentCheck tests its cases.
            if (!string.IsNullOrEmpty(agent.Error)) Raise(CheckSetupStatus.Problem);
            else if (agent.Status.IsOutdated || agent.NeedsRestart || !string.IsNullOrEmpty(agent.NeedsReview)) Raise(CheckSetupStatus.Warning);
            // ticked but uninstalled reds, unless the agent's hooks are optional
            else if (agent.Status.Kind == IntegrationStatusKind.NotInstalled && !HasOptionalHooks(agent.Id)) Raise(CheckSetupStatus.Problem);
        }

        // For example, a stopped service with licenceStopsCore true, or with accountAllowsUse
        // false, raises nothing from this line.
        if (accountAllowsUse && !licenceStopsCore && !serviceRunning) Raise(CheckSetupStatus.Problem);
        // Only the presence of problem text counts; an absent keypad name alone does not red the
        // dot here.
        if (!string.IsNullOrEmpty(keypadProblem)) Raise(CheckSetupStatus.Problem);

        // awayAllowedOnThisPc defaults to true, so callers that omit it have Away judged whenever
        // awayEnabled is set.
        if (awayEnabled && awayAllowedOnThisPc)
        {
            // A null awayEntitled (not yet read) is not treated as refused, and the property
            // pattern fails for both a null and an empty route list.
            if (!signedIn || awayEntitled == false || awayRoutes is not { Count: > 0 })
            {
                // Signed-out, refused, or no routes: a problem while the user
                // thinks Away is on.
                Raise(CheckSetupStatus.Problem);
            }
            else
            {
                // Routes exist and entitlement is not refused. A failed
                // entitlement read is then a warning, not a "no route" problem.
                if (!string.IsNullOrWhiteSpace(awayEntitlementUnavailableReason))
                    Raise(CheckSetupStatus.Warning);
                // awayRoutes is known to be non-null here because the pattern above required Count
                // > 0; any route not yet Active means enrolment is still pending.
                var pending = awayRoutes.Any(r => !r.Active);
                if (pending) Raise(CheckSetupStatus.Warning);
                // A null relay status and the Connected or PollingFallback kinds raise nothing on
                // this path.
                if (relayConnectionStatus is { Kind: RelayConnectionStatusKind.Unavailable or RelayConnectionStatusKind.SubscriptionRequired })
                    Raise(CheckSetupStatus.Warning);
            }
        }

        return worst;
    }

    /// <summary>
    /// Rows come out in build order: enabled agents in fact order, then phone, the route row if
    /// Away is supported, keypad, service, and finally relay and entitlement.
    /// </summary>
    public static IReadOnlyList<CheckSetupCheck> Checks(CheckSetupFacts facts)
    {
        var checks = new List<CheckSetupCheck>();

        foreach (var agent in facts.Agents)
        {
            // Only IsEnabled filters here; the disabledAgents set that IndicatorStatus uses is not
            // part of these facts.
            if (!agent.IsEnabled) continue;
            checks.Add(AgentCheck(agent));
        }

        checks.Add(PhoneCheck(facts));
        // With AwaySupported false, none of the three Away rows is produced.
        if (facts.AwaySupported)
            checks.Add(AwayRouteCheck(facts));
        checks.Add(KeypadCheck(facts));
        checks.Add(ServiceCheck(facts));
        if (facts.AwaySupported)
        {
            // Diagnostics only when the user has turned Away on, signed in, or
            // already has routes.
            if (facts.SignedIn || facts.AwayEnabled || facts.AwayRouteList.Count > 0)
            {
                checks.Add(AwayRelayCheck(facts));
                checks.Add(AwayEntitlementCheck(facts));
            }
        }

        return checks;
    }

    /// <summary>
    /// Any Problem wins, otherwise any Warning, otherwise Ok; an empty list is therefore Ok.
    /// </summary>
    public static CheckSetupStatus Overall(IReadOnlyList<CheckSetupCheck> checks) =>
        checks.Any(c => c.Status == CheckSetupStatus.Problem) ? CheckSetupStatus.Problem
        : checks.Any(c => c.Status == CheckSetupStatus.Warning) ? CheckSetupStatus.Warning
        : CheckSetupStatus.Ok;

    /// <summary>
    /// A plain sentence, spoken when a check finishes. It has no status icon
    /// to carry the name, so the name has to be in the words.
    /// </summary>
    public static string Summary(IReadOnlyList<CheckSetupCheck> checks)
    {
        var problems = checks.Count(c => c.Status == CheckSetupStatus.Problem);
        var warnings = checks.Count(c => c.Status == CheckSetupStatus.Warning);
        // Arms are tried top-down, so the unguarded 0 arm only catches two or more warnings; for
        // example 2 problems and 1 warning gives "2 problems and one warning.", and counts of one
        // are written as words.
        return problems switch
        {
            0 when warnings == 0 => "Everything checked out.",
            0 when warnings == 1 => "One thing needs a look.",
            0 => $"{warnings} things need a look.",
            1 when warnings == 0 => "One problem found.",
            1 when warnings == 1 => "One problem and one warning.",
            1 => $"One problem and {warnings} warnings.",
            _ when warnings == 0 => $"{problems} problems found.",
            _ when warnings == 1 => $"{problems} problems and one warning.",
            _ => $"{problems} problems and {warnings} warnings.",
        };
    }

    /// <summary>
    /// Builds exactly one row, and the first matching case wins: error, outdated, needs restart,
    /// needs review, installed, optional, then missing. An outdated agent that also needs a restart
    /// therefore shows only the outdated text. Only the error, outdated, optional and missing rows
    /// carry the reinstall fix.
    /// </summary>
    private static CheckSetupCheck AgentCheck(CheckSetupAgentFact agent)
    {
        var title = $"{agent.DisplayName} hooks";
        // For example, an agent with Id "codex" gets the row id "agent.codex".
        var id = $"agent.{agent.Id}";
        var reinstall = new CheckSetupFix(CheckSetupFixKind.ReinstallHooks, agent.Id);

        if (!string.IsNullOrEmpty(agent.Error))
            return new CheckSetupCheck(id, title, CheckSetupStatus.Problem,
                "The check failed: " + agent.Error, reinstall);
        if (agent.Status.IsOutdated)
            return new CheckSetupCheck(id, title, CheckSetupStatus.Warning,
                "Installed by an older Veltaro. Reinstall to bring it up to date.", reinstall);
        if (agent.NeedsRestart)
            return new CheckSetupCheck(id, title, CheckSetupStatus.Warning,
                "Installed. Restart sessions that were open before the install.", null);
        if (!string.IsNullOrEmpty(agent.NeedsReview))
            return new CheckSetupCheck(id, title, CheckSetupStatus.Warning, agent.NeedsReview, null);
        // Reaching this point means no error or warning condition held, so an installed agent here
        // is reported as current.
        if (agent.Status.IsInstalled)
            return new CheckSetupCheck(id, title, CheckSetupStatus.Ok, "Installed and up to date.", null);

        // An optional-hook agent with nothing installed is the normal state,
        // not a fault. "Install" still does the job: it turns the optional
        // hooks on, which need an explicit opt-in.
        if (HasOptionalHooks(agent.Id))
            return new CheckSetupCheck(id, title, CheckSetupStatus.Ok,
                $"{agent.DisplayName} uses zero-install tracking. Hooks are optional.", reinstall);

        // Only non-optional agents that are neither installed nor flagged reach this Problem,
        // which matches the red case in IndicatorStatus.
        return new CheckSetupCheck(id, title, CheckSetupStatus.Problem,
            $"{agent.DisplayName} is on this computer but Veltaro's hooks are not.", reinstall);
    }

    private static CheckSetupCheck PhoneCheck(CheckSetupFacts facts)
    {
        // When phones are off, the paired and connected lists are not examined at all.
        if (!facts.PhonesEnabled)
            return new CheckSetupCheck("phone", "Phone", CheckSetupStatus.Warning,
                "Phones as pads is off. Turn it on in Settings › Keypad.", null);

        var connected = facts.ConnectedPhoneList;
        var paired = facts.PairedPhoneList;

        if (connected.Count > 0)
        {
            // Each label is passed through PhoneApprovalPrompt.SanitizeLabel with 40 as its limit
            // argument before being joined into one phrase.
            var names = SpokenList(connected
                .Select(n => PhoneApprovalPrompt.SanitizeLabel(n, 40))
                .ToList());
            // The verb follows the count, for example "Work and Home are connected." for two
            // phones.
            var detail = connected.Count == 1
                ? $"{names} is connected."
                : $"{names} are connected.";
            return new CheckSetupCheck("phone", "Phone", CheckSetupStatus.Ok, detail, null);
        }

        if (paired.Count > 0)
        {
            // Paired but not connected right now; Veltaro cannot fix that
            // from here, so this is a warning.
            var detail = paired.Count == 1
                ? "One phone is paired but not connected now."
                : $"{paired.Count} phones are paired but none is connected now.";
            return new CheckSetupCheck("phone", "Phone", CheckSetupStatus.Warning, detail, null);
        }

        // Reached only when nothing is connected and nothing is paired.
        return new CheckSetupCheck("phone", "Phone", CheckSetupStatus.Problem,
            "No phone is paired. Pair your phone in the Veltaro app.", null);
    }

    private static CheckSetupCheck AwayRouteCheck(CheckSetupFacts facts)
    {
        var routes = facts.AwayRouteList;
        // Routes are split once by Active, so each route falls in exactly one of the two lists.
        var enrolled = routes.Where(r => r.Active).ToList();
        var pending = routes.Where(r => !r.Active).ToList();

        if (enrolled.Count > 0)
        {
            if (pending.Count == 0)
            {
                var names = SpokenList(enrolled.Select(r => PhoneApprovalPrompt.SanitizeLabel(r.Label, 40)).ToList());
                var total = facts.PairedPhoneList.Count;
                // For example, 1 enrolled route out of 3 paired phones gives "Work enrolled for
                // Veltaro Away (1 of 3 paired phones)."; when the counts match, the bare "is" or
                // "are" sentence is used instead.
                var detail = total > enrolled.Count
                    ? $"{names} enrolled for Veltaro Away ({enrolled.Count} of {total} paired phones)."
                    : (enrolled.Count == 1 ? $"{names} is enrolled for Veltaro Away." : $"{names} are enrolled for Veltaro Away.");
                return new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Ok, detail, null);
            }
            // A mix of enrolled and pending routes is a Warning that gives counts only, with no
            // names.
            return new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Warning,
                $"{enrolled.Count} enrolled, {pending.Count} waiting for the phone to finish Away setup.", null);
        }

        if (pending.Count > 0)
        {
            var names = SpokenList(pending.Select(r => PhoneApprovalPrompt.SanitizeLabel(r.Label, 40)).ToList());
            return new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Warning,
                $"{names} {(pending.Count == 1 ? "is" : "are")} waiting for the phone to finish Away setup.", null);
        }

        // No route at all while Away is on is the one Problem case here, in line with the
        // no-routes red in IndicatorStatus.
        if (facts.AwayEnabled)
            return new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Problem,
                "Veltaro Away is on, but no phone is allowed on external networks. Allow a paired phone in Settings › Keypad.", null);

        // With Away off and no routes the row is always a Warning, and the advice depends on
        // whether any phone is paired yet.
        return facts.PairedPhoneList.Count == 0
            ? new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Warning,
                "No Away route enrolled. Pair a phone first, then allow it in Settings › Keypad.", null)
            : new CheckSetupCheck("away.routes", "Away route enrolment", CheckSetupStatus.Warning,
                "No Away route enrolled yet. Allow a paired phone in Settings › Keypad to connect outside local Wi-Fi.", null);
    }

    private static CheckSetupCheck KeypadCheck(CheckSetupFacts facts)
    {
        // The reported problem text is shown verbatim; the null-forgiving operator rests on the
        // emptiness test just above.
        if (!string.IsNullOrEmpty(facts.KeypadProblem))
            return new CheckSetupCheck("keypad", "Keypad", CheckSetupStatus.Problem, facts.KeypadProblem!, null);

        if (!string.IsNullOrEmpty(facts.KeypadName))
            return new CheckSetupCheck("keypad", "Keypad", CheckSetupStatus.Ok,
                facts.KeypadName + " is connected.", null);

        // Neither a problem nor a name means no keypad was seen; that is a Problem row, though the
        // tray dot does not red for it.
        return new CheckSetupCheck("keypad", "Keypad", CheckSetupStatus.Problem,
            "No keypad seen. Connect your keypad with its cable and check again.", null);
    }

    private static CheckSetupCheck ServiceCheck(CheckSetupFacts facts)
    {
        if (facts.ServiceRunning)
            return new CheckSetupCheck("service", "Veltaro service", CheckSetupStatus.Ok,
                "Veltaro is listening for your agents.", null);

        // The pattern binds only a non-null, non-empty error, so a whitespace-only message still
        // produces the "not listening:" text.
        if (facts.ServiceError is { Length: > 0 } error)
            return new CheckSetupCheck("service", "Veltaro service", CheckSetupStatus.Problem,
                "Veltaro is not listening: " + error, null);

        return new CheckSetupCheck("service", "Veltaro service", CheckSetupStatus.Problem,
            "Veltaro is not listening for your agents. Quit Veltaro and open it again.", null);
    }

    private static CheckSetupCheck AwayRelayCheck(CheckSetupFacts facts)
    {
        // Away being on but disallowed on this PC returns Ok before the relay status is read.
        if (facts.AwayEnabled && !facts.AwayAllowedOnThisPc)
            return new CheckSetupCheck("away.relay", "Away relay", CheckSetupStatus.Ok,
                "Off on this PC.", null);

        // The null-conditional makes a missing status produce a null kind, which lands in the
        // final arm together with any unlisted kind. The Unavailable arm only matches when a
        // status is present, so reading its Value for ConsecutiveFailures has a value to read.
        // Note that this final arm warns when Away is on, which IndicatorStatus does not.
        return facts.RelayConnectionStatus?.Kind switch
        {
            RelayConnectionStatusKind.Connected => new CheckSetupCheck(
                "away.relay",
                "Away relay",
                CheckSetupStatus.Ok,
                "Connected to relay.service.example.",
                null),
            RelayConnectionStatusKind.PollingFallback => new CheckSetupCheck(
                "away.relay",
                "Away relay",
                CheckSetupStatus.Ok,
                "Connected (using polling fallback).",
                null),
            RelayConnectionStatusKind.SubscriptionRequired => new CheckSetupCheck(
                "away.relay",
                "Away relay",
                CheckSetupStatus.Warning,
                "Veltaro Away is not active on this account.",
                null),
            RelayConnectionStatusKind.Unavailable => new CheckSetupCheck(
                "away.relay",
                "Away relay",
                CheckSetupStatus.Warning,
                $"Relay session unavailable ({facts.RelayConnectionStatus!.Value.ConsecutiveFailures} attempts).",
                null),
            _ => new CheckSetupCheck("away.relay", "Away relay",
                facts.AwayEnabled ? CheckSetupStatus.Warning : CheckSetupStatus.Ok,
                facts.AwayEnabled ? "Connecting to Away relay." : "Away relay is idle.", null),
        };
    }

    /// <summary>
    /// Tested in order: signed out, entitled, read failed, then refused versus not yet read. The
    /// signed-out and refused cases are a Problem only while Away is on, and a Warning otherwise.
    /// </summary>
    private static CheckSetupCheck AwayEntitlementCheck(CheckSetupFacts facts)
    {
        if (!facts.SignedIn)
            return new CheckSetupCheck(
                "away.entitlement",
                "Veltaro Away entitlement",
                facts.AwayEnabled ? CheckSetupStatus.Problem : CheckSetupStatus.Warning,
                "Signed out. Sign in on your Veltaro account to use Veltaro Away.",
                null);

        // Comparing with true lets a null (unread) entitlement fall through to the later cases.
        if (facts.AwayEntitled == true)
            return new CheckSetupCheck(
                "away.entitlement",
                "Veltaro Away entitlement",
                CheckSetupStatus.Ok,
                "Active on this account.",
                null);

        // A read-failure reason is tested before a refusal, so a false entitlement that comes with
        // a reason shows as this Warning, while IndicatorStatus still reds it.
        if (!string.IsNullOrWhiteSpace(facts.AwayEntitlementUnavailableReason))
        {
            var reason = facts.AwayEntitlementUnavailableReason!.Trim();
            // The reason is trimmed first; for example, "Could not verify token" becomes "Could
            // not verify token. Check your system clock or update Veltaro.", while "timeout"
            // becomes "Could not check Veltaro Away entitlement (timeout)."
            var copyForWindow = reason.StartsWith("Could not verify", StringComparison.Ordinal)
                ? reason + ". Check your system clock or update Veltaro."
                : "Could not check Veltaro Away entitlement (" + reason + ").";
            return new CheckSetupCheck(
                "away.entitlement",
                "Veltaro Away entitlement",
                CheckSetupStatus.Warning,
                copyForWindow,
                null);
        }

        // False means refused; null means the entitlement has not been read, which is always a
        // Warning whether or not Away is on.
        return facts.AwayEntitled == false
            ? new CheckSetupCheck(
                "away.entitlement",
                "Veltaro Away entitlement",
                facts.AwayEnabled ? CheckSetupStatus.Problem : CheckSetupStatus.Warning,
                "Not active on this account. Subscribe to Veltaro Away on service.example.",
                null)
            : new CheckSetupCheck(
                "away.entitlement",
                "Veltaro Away entitlement",
                CheckSetupStatus.Warning,
                "Not checked yet. Check again to verify your Veltaro Away status.",
                null);
    }

    /// <summary>
    /// Joins names with no comma before "and"; for example ["A", "B", "C"] gives "A, B and C", and
    /// an empty list gives an empty string.
    /// </summary>
    public static string SpokenList(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => items[0] + " and " + items[1],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };
}
