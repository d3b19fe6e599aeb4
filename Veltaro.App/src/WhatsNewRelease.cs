using System;
using System.Text.RegularExpressions;
using Veltaro.Host;

namespace Veltaro.App
{
    public enum WhatsNewDecisionKind
    {
        /// <summary>Nothing to show: already acknowledged, no upgrade to announce, or no note.</summary>
        Hidden,

        /// <summary>Upgraded, but the server document has not arrived yet.</summary>
        Pending,

        /// <summary>
        /// Release is set only for this kind.
        /// </summary>
        Show,
    }

    /// <summary>
    /// A release whose server message may be announced.
    /// </summary>
    public sealed record WhatsNewRelease(string Version, string Message)
    {
        public string Title => StatusCopy.WhatsNewTitle(Version);

        /// <summary>
        /// Longer than 180 characters, or split into paragraphs.
        /// </summary>
        public bool ShowsMore => Message.Length > 180 || Regex.IsMatch(Message, @"\r?\n[ \t]*\r?\n");
    }

    public sealed record WhatsNewDecision(WhatsNewDecisionKind Kind, WhatsNewRelease? Release = null)
    {
        /// <summary>
        /// The shown marker is the running app's own version. The server
        /// document is trusted only when its LatestVersion names exactly the
        /// running version.
        /// </summary>
        public static WhatsNewDecision Evaluate(
            bool postUpdateMarker,
            string? lastRunVersion,
            string runningVersion,
            string? shownVersion,
            BetaStatusDocument? document)
        {
            // A missing or empty last-run version counts as no upgrade unless the post-update
            // marker is set, so a first install announces nothing.
            bool upgraded = postUpdateMarker
                || (!string.IsNullOrEmpty(lastRunVersion)
                    && BetaStatus.VersionIsOlder(lastRunVersion!, runningVersion));
            // Once the running version has been shown it stays hidden, even if the marker is still
            // set.
            if (!upgraded || shownVersion == runningVersion)
                return new WhatsNewDecision(WhatsNewDecisionKind.Hidden);
            if (document is null)
                return new WhatsNewDecision(WhatsNewDecisionKind.Pending);
            var windows = document.Windows;
            // A document for another version, a closed state, or a blank message all hide rather
            // than wait, so an older server note is never shown as this release's.
            if (document.State != BetaServerState.Active || windows is null
                || windows.LatestVersion != runningVersion
                || string.IsNullOrWhiteSpace(windows.Message))
                return new WhatsNewDecision(WhatsNewDecisionKind.Hidden);
            return new WhatsNewDecision(WhatsNewDecisionKind.Show, new WhatsNewRelease(runningVersion, windows.Message.Trim()));
        }
    }
}
