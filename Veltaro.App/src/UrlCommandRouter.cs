/*
 * Turns veltaro links into calls on a UrlCommandActions bundle. TryGetCommand reads both the host
 * form and the path form, lowercases the command and checks it against a fixed set and the allowed
 * settings subpaths. IsSupported and FromArgs add the install-link check to choose which arguments
 * to accept, while Dispatch repeats that check itself. Dispatch runs at most one action and
 * returns true only when it ran one.
 */
using System;
using System.Collections.Generic;

namespace Veltaro.App
{
    /// <summary>
    /// One action per command.
    /// </summary>
    public sealed class UrlCommandActions
    {
        public required Action On { get; init; }
        public required Action Off { get; init; }
        public required Action Toggle { get; init; }
        public required Action Settings { get; init; }

        /// <summary>
        /// Routed from veltaro://settings/check-setup; Settings is used when
        /// this is not set.
        /// </summary>
        public Action? SettingsCheckSetup { get; init; }
        /// <summary>
        /// Like SettingsCheckSetup, when these are unset their subpaths fall back to Settings.
        /// </summary>
        public Action? SettingsKeypad { get; init; }
        public Action? SettingsPhone { get; init; }
        public required Action Menu { get; init; }
        public required Action Overlay { get; init; }
        public required Action Update { get; init; }
        public required Action Snapshot { get; init; }
        /// <summary>
        /// Called on every snapshot dispatch; unlike the other members it has a setter, so it can
        /// be replaced after construction.
        /// </summary>
        public required Func<bool> SnapshotAllowed { get; set; }
        public required Action<string> Install { get; init; }
    }

    /// <summary>
    /// Parses and dispatches veltaro://&lt;command&gt; links.
    /// </summary>
    public static class UrlCommandRouter
    {
        /// <summary>
        /// The recognised commands. Anything else is ignored.
        /// </summary>
        private static readonly HashSet<string> Commands = new(StringComparer.Ordinal)
        {
            "on", "off", "toggle", "settings", "menu", "overlay", "update",
            "snapshot", "install",
        };

        private static bool TryGetCommand(Uri? uri, out string command, out string subpath)
        {
            command = "";
            subpath = "";
            if (uri is null || !uri.Scheme.Equals("veltaro", StringComparison.OrdinalIgnoreCase))
                return false;

            if (uri.Host.Length > 0)
            {
                command = uri.Host.ToLowerInvariant();
                subpath = uri.AbsolutePath.Trim('/').ToLowerInvariant();
            }
            else
            {
                // For veltaro:settings/keypad there is no host, so the command is the text before
                // the first slash and everything after it is the subpath.
                var path = uri.AbsolutePath.Trim('/').ToLowerInvariant();
                int slash = path.IndexOf('/');
                if (slash < 0) command = path;
                else
                {
                    command = path[..slash];
                    subpath = path[(slash + 1)..];
                }
            }

            // The set compares ordinally, but the command was lowercased first, so "ON" still
            // matches "on". Subpaths of commands other than settings are ignored.
            if (!Commands.Contains(command)) return false;

            // settings/check-setup and settings/keypad and settings/phone are the
            // only sanctioned subpaths; an unknown one is a no-op rather than
            // opening the settings window on something the user did not ask for.
            if (command == "settings" && subpath is not ("" or "check-setup" or "keypad" or "phone"))
                return false;

            return true;
        }

        public static bool IsSupported(Uri? uri)
        {
            // When TryGetCommand returns true, uri is non-null, which is why the install check can
            // use uri!.
            if (!TryGetCommand(uri, out var command, out var subpath))
                return false;
            // install is valid only with a link InstallLink can parse.
            return command != "install" || InstallLink.TryParse(uri!, out _);
        }

        public static Uri? FromArgs(IEnumerable<string> args)
        {
            // Skips arguments that are not absolute URIs or not supported; the first one that
            // qualifies wins.
            foreach (var arg in args)
                if (Uri.TryCreate(arg, UriKind.Absolute, out Uri? uri) && IsSupported(uri))
                    return uri;
            return null;
        }

        public static bool Dispatch(Uri? uri, UrlCommandActions actions)
        {
            // Does not call IsSupported; the install link is checked again below, so Dispatch can
            // be called on a URI that was never filtered by IsSupported.
            if (!TryGetCommand(uri, out var command, out var subpath)) return false;

            switch (command)
            {
                case "on": actions.On(); break;
                case "off": actions.Off(); break;
                case "toggle": actions.Toggle(); break;
                case "settings":
                    // For example, settings/keypad runs SettingsKeypad when it is set, and
                    // Settings otherwise.
                    if (subpath == "check-setup") (actions.SettingsCheckSetup ?? actions.Settings)();
                    else if (subpath == "keypad") (actions.SettingsKeypad ?? actions.Settings)();
                    else if (subpath == "phone") (actions.SettingsPhone ?? actions.Settings)();
                    else actions.Settings();
                    break;
                case "menu": actions.Menu(); break;
                case "overlay": actions.Overlay(); break;
                case "update": actions.Update(); break;
                case "snapshot":
                    // Refuses without running Snapshot, and returns false so the caller knows
                    // nothing happened.
                    if (!actions.SnapshotAllowed()) return false;
                    actions.Snapshot();
                    break;
                case "install":
                    // A token is taken from the link only when it parses; a bad install link runs
                    // no action.
                    if (!InstallLink.TryParse(uri!, out var token)) return false;
                    actions.Install(token!);
                    break;
            }
            return true;
        }
    }
}
