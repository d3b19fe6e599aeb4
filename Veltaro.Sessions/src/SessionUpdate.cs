/*
 * Parses a PATCH body for one adapter session into a SessionUpdate, which is later applied to the
 * stored session. Parse warns about unknown keys and checks each known field against its range and
 * rules. The checks shown throw AdapterFailure with status 422 and a path prefixed by p, while
 * soft problems go to the caller's warnings list. Present flags keep an absent key apart from an
 * explicit null, so Apply overwrites only the fields the body carried and then stamps the renewal
 * times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions
{
    /// <summary>A PATCH presents only the fields it carries.</summary>
    internal sealed class SessionUpdate
    {
        /// <summary>
        /// Every key that Parse reads must appear here, or a valid field also draws an 'unknown
        /// field' warning. Keys outside this set are ignored with a warning and never rejected.
        /// </summary>
        private static readonly HashSet<string> Known = new(["title", "activity", "cwd", "project", "model", "toolLabel", "toolKind", "statusDetail", "message", "subagentCount", "host", "openURL", "pid", "background", "liveText", "ttlSeconds", "approval", "question"]);

        /// <summary>
        /// Each Present flag records that its key was in the body even if its value is null, so
        /// Apply can tell clearing a field from leaving it alone. Fields without a flag are applied
        /// only when they hold a value.
        /// </summary>
        public bool TitlePresent;
        public string? Title;
        public SessionActivity? Activity;
        public bool CwdPresent;
        public string? Cwd;
        public bool ProjectPresent;
        public string? Project;
        public bool ModelPresent;
        public string? Model;
        public bool ToolLabelPresent;
        public string? ToolLabel;
        public bool ToolKindPresent;
        public ToolKind? ToolKind;
        public bool StatusDetailPresent;
        public string? StatusDetail;
        public bool MessagePresent;
        public (string ID, string Text)? Message;
        public int? SubagentCount;
        public string? Host;
        public bool OpenURLPresent;
        public Uri? OpenURL;
        public bool PidPresent;
        public int? Pid;
        public bool? Background;
        public bool? LiveText;
        public double? Ttl;
        public bool RequestPresent;
        public AdapterRequest? Request;

        /// <summary>
        /// Lookup is case-sensitive, so 'Shell' counts as unknown. An unknown name draws a warning
        /// and becomes a present null, which clears the stored kind.
        /// </summary>
        private static readonly Dictionary<string, global::Veltaro.Sessions.ToolKind> ToolKinds =
            new()
            {
                ["shell"] = global::Veltaro.Sessions.ToolKind.Shell, ["edit"] = global::Veltaro.Sessions.ToolKind.Edit, ["read"] = global::Veltaro.Sessions.ToolKind.Read,
                ["web"] = global::Veltaro.Sessions.ToolKind.Web, ["delegate"] = global::Veltaro.Sessions.ToolKind.Delegate, ["plan"] = global::Veltaro.Sessions.ToolKind.Plan,
                ["integration"] = global::Veltaro.Sessions.ToolKind.Integration, ["other"] = global::Veltaro.Sessions.ToolKind.Other
            };

        public static SessionUpdate Parse(IReadOnlyDictionary<string, JsonValue> body, string p, List<string> warnings, List<string> schemes, Func<int, bool> isOwnLiveProcess)
        {
            // Ordinal ordering keeps the warnings in the same order whatever order the dictionary
            // enumerates its keys.
            foreach (var key in body.Keys.Where(k => !Known.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
            {
                warnings.Add($"unknown field '{p}{AdapterFields.Key(key)}' ignored");
            }
            var update = new SessionUpdate();
            (update.RequestPresent, update.Request) = AdapterRequest.Parse(body, p);
            if (body.TryGetValue("title", out var title))
            {
                // A title that comes back null throws, so a stored title can be replaced but never
                // cleared.
                update.Title = AdapterFields.Text(title, p + "title", 1, 120, false) ?? throw new AdapterFailure(422, "invalid_field", p + "title: cannot be null", p + "title");
                update.TitlePresent = true;
            }
            if (body.TryGetValue("activity", out var activity))
            {
                // activity has no present flag, so it can change the state but never clear it.
                var text = activity.Str ?? throw new AdapterFailure(422, "invalid_field", p + "activity: a string is required", p + "activity");
                // Empty (no state) is refused as an input even though it is a valid enum value, so a client
                // cannot set it.
                if (ExternalAdapterSource.ActivityFromName(text) is not { } value || value == SessionActivity.Empty)
                {
                    throw new AdapterFailure(422, "invalid_field", p + "activity: unknown value '" + ExternalAdapterSource.Clip(text) + "'", p + "activity");
                }
                update.Activity = value;
            }
            (update.CwdPresent, update.Cwd) = AdapterFields.Nullable(body.GetValueOrDefault("cwd"), v => AdapterFields.Text(v, p + "cwd", 0, 1024, false));
            (update.ProjectPresent, update.Project) = AdapterFields.Nullable(body.GetValueOrDefault("project"), v => v.Str is null ? AdapterFields.String(v, p + "project", 1, 128, false) : AdapterFields.Text(JsonValue.String(AdapterFields.Display(v.Str, false).Trim()), p + "project", 1, 128, false));
            (update.ModelPresent, update.Model) = AdapterFields.Nullable(body.GetValueOrDefault("model"), v => AdapterFields.Text(v, p + "model", 0, 64, false));
            (update.ToolLabelPresent, update.ToolLabel) = AdapterFields.Nullable(body.GetValueOrDefault("toolLabel"), v => AdapterFields.Text(v, p + "toolLabel", 0, 80, false));
            bool toolKindPresent;
            ToolKind? toolKind;
            (toolKindPresent, toolKind) = AdapterFields.Nullable<ToolKind?>(body.GetValueOrDefault("toolKind"), v =>
            {
                if (AdapterFields.String(v, p + "toolKind", 0, 32, false) is not { } text)
                {
                    return null;
                }
                if (ToolKinds.TryGetValue(text, out var value))
                {
                    return value;
                }
                warnings.Add("unknown toolKind '" + ExternalAdapterSource.Clip(text) + "' treated as none");
                return null;
            });
            update.ToolKindPresent = toolKindPresent;
            update.ToolKind = toolKind;
            (update.StatusDetailPresent, update.StatusDetail) = AdapterFields.Nullable(body.GetValueOrDefault("statusDetail"), v => AdapterFields.Text(v, p + "statusDetail", 0, 120, false));
            // When the key is present but Message is null, Apply clears both MessageID and
            // MessageText.
            bool messagePresent;
            (string ID, string Text)? message;
            (messagePresent, message) = AdapterFields.Nullable<(string ID, string Text)?>(body.GetValueOrDefault("message"), v =>
            {
                var item = v.Obj ?? throw new AdapterFailure(422, "invalid_field", p + "message: an object {id, text} or null", p + "message");
                var id = AdapterFields.String(item.GetValueOrDefault("id"), p + "message.id", 1, 128, false) ?? throw new AdapterFailure(422, "invalid_field", p + "message.id: required", p + "message.id");
                var text = AdapterFields.Text(item.GetValueOrDefault("text"), p + "message.text", 0, 16384, false, keepNewlines: true) ?? throw new AdapterFailure(422, "invalid_field", p + "message.text: required", p + "message.text");
                // Text of up to 16384 characters, newlines included, is accepted and then cut by
                // AdapterFields.Tail to 4096 before it is stored.
                return (id, AdapterFields.Tail(text, 4096));
            });
            update.MessagePresent = messagePresent;
            update.Message = message;
            // The range of 0 to 99 keeps the cast to int exact. An absent key leaves the stored
            // count unchanged.
            if (AdapterFields.Integer(body.GetValueOrDefault("subagentCount"), p + "subagentCount", 0, 99) is { } subagentCount)
            {
                update.SubagentCount = (int)subagentCount;
            }
            if (body.TryGetValue("host", out var host))
            {
                update.Host = ExternalAdapterSource.HostCheck(host, p + "host");
            }
            bool openURLPresent;
            Uri? openURL;
            (openURLPresent, openURL) = AdapterFields.Nullable(body.GetValueOrDefault("openURL"), v =>
            {
                if (AdapterFields.String(v, p + "openURL", 1, 2048, false) is { } text && Uri.TryCreate(text, UriKind.Absolute, out var uri)
                    && uri.Scheme.ToLowerInvariant() is var scheme && !ExternalAdapterSource.RefusedSchemes.Contains(scheme) && schemes.Contains(scheme))
                {
                    return uri;
                }
                throw new AdapterFailure(422, "invalid_field", p + "openURL: its scheme must be one of the registered urlSchemes", p + "openURL");
            });
            update.OpenURLPresent = openURLPresent;
            update.OpenURL = openURL;
            bool pidPresent;
            int? pid;
            (pidPresent, pid) = AdapterFields.Nullable<int?>(body.GetValueOrDefault("pid"), v =>
            {
                // The pid must be at least 1 and pass the caller's isOwnLiveProcess check; any
                // other value throws instead of being dropped.
                if (AdapterFields.Integer(v, p + "pid", 1, int.MaxValue) is { } value && isOwnLiveProcess((int)value))
                {
                    return (int)value;
                }
                throw new AdapterFailure(422, "invalid_field", p + "pid: a live process of this user", p + "pid");
            });
            update.PidPresent = pidPresent;
            update.Pid = pid;
            update.Background = AdapterFields.Bool(body.GetValueOrDefault("background"), p + "background");
            update.LiveText = AdapterFields.Bool(body.GetValueOrDefault("liveText"), p + "liveText");
            // ttlSeconds from 10 to 3600 is kept in seconds and copied to stored.Ttl when the
            // update is applied.
            if (AdapterFields.Integer(body.GetValueOrDefault("ttlSeconds"), p + "ttlSeconds", 10, 3600) is { } ttl)
            {
                update.Ttl = ttl;
            }
            return update;
        }

        /// <summary>
        /// The session record is rebuilt through with-expressions and written back to stored once
        /// at the end, together with RenewedAt.
        /// </summary>
        public void Apply(ExternalAdapterSource.Stored stored, DateTimeOffset at)
        {
            var session = stored.Session;
            if (TitlePresent && Title is not null)
            {
                session = session with { Title = Title };
            }
            // ActivitySince moves only when the state changes, so the same activity sent again at
            // t2 keeps the ActivitySince set at t1.
            if (Activity is { } activity && activity != session.Activity)
            {
                session = session with { Activity = activity, ActivitySince = at };
            }
            if (CwdPresent)
            {
                session = session with { Cwd = Cwd };
            }
            if (ProjectPresent)
            {
                session = session with { Project = Project };
            }
            if (ModelPresent)
            {
                session = session with { Model = Model };
            }
            if (ToolLabelPresent)
            {
                session = session with { ToolLabel = ToolLabel };
            }
            if (ToolKindPresent)
            {
                session = session with { ToolKind = ToolKind };
            }
            if (StatusDetailPresent)
            {
                session = session with { StatusDetail = StatusDetail };
            }
            if (MessagePresent)
            {
                session = session with { MessageID = Message?.ID, MessageText = Message?.Text };
            }
            if (SubagentCount is { } subagentCount)
            {
                session = session with { SubagentCount = subagentCount };
            }
            if (OpenURLPresent)
            {
                session = session with { OpenURL = OpenURL };
            }
            if (PidPresent)
            {
                session = session with { Pid = Pid };
            }
            if (Background is { } background)
            {
                session = session with { IsBackground = background };
            }
            if (LiveText is { } liveText)
            {
                session = session with { LiveText = liveText };
            }
            // Ttl is kept on stored rather than on the session record.
            if (Ttl is { } ttl)
            {
                stored.Ttl = ttl;
            }
            // Both timestamps are set on every call, so even a PATCH with no recognised fields
            // renews the session.
            stored.Session = session with { LastEventAt = at };
            stored.RenewedAt = at;
        }
    }
}
