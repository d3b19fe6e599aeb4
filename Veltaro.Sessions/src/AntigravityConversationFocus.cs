/*
 * Brings a running Antigravity instance to a given conversation path by one of two routes chosen
 * in LiveAsync: a Chrome DevTools Protocol exchange over a loopback WebSocket when a
 * DevToolsActivePort file names one of the app's ports, or else a search of the process's UI
 * Automation tree. The DevTools route sends Target.getTargets, Target.attachToTarget and
 * Runtime.evaluate in that order with request ids 1, 2 and 3, and each reply is checked by its own
 * parser. Both routes accept a page only when HubPagePath maps its URL to an app server port.
 * Expected failures become an AntigravityFocusOutcome rather than an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Veltaro.Sessions;

/// Selects Antigravity's already-running AOL conversation. When an app-identity-valid
/// DevTools endpoint is present, the current Hub renderer receives an in-place
/// History.pushState to the conversation path and the returned path is verified.
/// Otherwise the native UIA tree of the running process is searched for the
/// conversation hyperlink, which is invoked and verified by the document's /c/ URL.
/// NoWindow, Timeout, not found and rejected remain typed and fail closed.
public static class AntigravityConversationFocus
{
    /// <summary>
    /// Values produced by ParseDevTools hold a port in 1024–65535 and a path of the form
    /// /devtools/browser/ followed by a GUID.
    /// </summary>
    public sealed record DevTools(int Port, string Path);

    /// <summary>
    /// Upper bound for the DevToolsActivePort file, checked on the file length and again on the
    /// bytes given to ParseDevTools; PageTarget also uses it as its cap on targetInfos entries.
    /// </summary>
    public const int MaxPortFileBytes = 256;
    /// <summary>
    /// Largest DevTools reply accepted: Parse refuses bigger buffers, and Call stops reading a
    /// message once its accumulated size would pass this.
    /// </summary>
    public const int MaxMessageBytes = 1024 * 1024;
    /// <summary>
    /// Call reads at most this many messages, event messages and the reply together, before giving
    /// up on a request.
    /// </summary>
    private const int MaxMessagesPerReply = 32;
    /// <summary>
    /// Budgets for FindConversationLink: distinct nodes visited, tree depth and children requested
    /// per node.
    /// </summary>
    public const int UiaMaxNodes = 4096;
    public const int UiaMaxDepth = 64;
    public const int UiaMaxChildren = 512;
    /// <summary>
    /// Smaller budgets for FindHubDocuments, which only has to reach Document nodes below each
    /// top-level window.
    /// </summary>
    public const int UiaMaxWindowScanNodes = 512;
    public const int UiaMaxWindowScanDepth = 16;
    /// <summary>
    /// Extra scans after the first, used both for locating documents and for searching again a
    /// document that had no children yet.
    /// </summary>
    public const int UiaMaxRetries = 2;

    /// <summary>
    /// UiaRetryStep is the pause between those scans; after a link is invoked, the document URL is
    /// polled every UiaVerifyStep for at most UiaVerifyBudget in total.
    /// </summary>
    public static readonly TimeSpan UiaRetryStep = TimeSpan.FromMilliseconds(80);
    public static readonly TimeSpan UiaVerifyBudget = TimeSpan.FromMilliseconds(350);
    public static readonly TimeSpan UiaVerifyStep = TimeSpan.FromMilliseconds(25);

    public static DevTools? ParseDevTools(byte[] data)
    {
        if (data.Length > MaxPortFileBytes) return null;
        string text;
        try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data); }
        catch (ArgumentException) { return null; }
        // Splits on LF and drops a trailing CR from each line, so LF and CRLF files parse alike; a
        // single empty last element left by a trailing newline is removed next.
        var lines = text.Split('\n').Select(static l => l.EndsWith('\r') ? l[..^1] : l).ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // Exactly two lines are required: a port in canonical decimal, then the browser path.
        // NumberStyles.None refuses signs and spaces, and the round-trip compare refuses leading
        // zeros, so "09222" fails. Index 18 is the length of "/devtools/browser/", and everything
        // after it must be a hyphenated GUID in D format.
        if (lines.Count != 2
            || !int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port < 1024 || port > 65535 || port.ToString() != lines[0]
            || !lines[1].StartsWith("/devtools/browser/", StringComparison.Ordinal)
            || !Guid.TryParseExact(lines[1][18..], "D", out _))
        { return null; }
        return new DevTools(port, lines[1]);
    }

    /// The renderer target for an application-identity Hub document. Prefer
    /// a conversation target when one is open; otherwise the first Hub page
    /// is used.
    public static string? PageTarget(byte[] message, IReadOnlySet<int> serverPorts)
    {
        // Accepts only the reply to request id 1, the Target.getTargets call, and it must carry a
        // result.targetInfos array.
        using var doc = Parse(message);
        if (doc is null || !Id(doc.RootElement, 1)
            || !doc.RootElement.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("targetInfos", out var infos)
            || infos.ValueKind != JsonValueKind.Array || infos.GetArrayLength() > MaxPortFileBytes) return null;
        var targets = new List<(string Id, string Path)>();
        foreach (var info in infos.EnumerateArray())
        {
            // Only page targets with a well-formed id and an app-owned Hub URL qualify; any other
            // entry is skipped instead of failing the whole reply.
            if (info.ValueKind != JsonValueKind.Object || Str(info, "type") != "page") continue;
            var id = Str(info, "targetId");
            if (id is null || !SafeID(id)) continue;
            if (HubPagePath(Str(info, "url"), serverPorts) is { } path) targets.Add((id, path));
        }
        // FirstOrDefault with no match yields a default tuple whose Id is null, so the ?? falls
        // back to the first Hub page; with no targets at all the result is null, which the caller
        // reports as NoWindow.
        return targets.FirstOrDefault(c => c.Path.StartsWith("/c/", StringComparison.Ordinal)).Id
            ?? targets.FirstOrDefault().Id;
    }

    public static string? HubPagePath(string? urlText, IReadOnlySet<int> serverPorts)
    {
        if (urlText is not { Length: > 0 and <= 2048 }
            || !Uri.TryCreate(urlText, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps || url.Host != "127.0.0.1"
            || url.IsDefaultPort || url.Port < 1 || url.Port > 65535
            || !serverPorts.Contains(url.Port)) return null;
        var path = url.AbsolutePath.Length == 0 ? "/" : url.AbsolutePath;
        // Standalone pages, including the settings and terminal views, are not Hub documents and
        // are excluded.
        if (path.EndsWith("-standalone", StringComparison.Ordinal)
            || path.StartsWith("/settings-standalone", StringComparison.Ordinal)
            || path.StartsWith("/terminal-standalone", StringComparison.Ordinal)) return null;
        // Conversation paths are reduced to a single id and other paths are returned unchanged, so
        // link URLs are compared to route.Path in this reduced form.
        return CanonicalConversationPath(path, url.Query) ?? path;
    }

    /// AOL raw-markdown Hub links use "+" to connect its single parent conversation
    /// with "~<child>" entries. Those adjacent /c/ URLs are the same AOL
    /// conversation; collapsing is identity reduction, not targeting one frame.
    private static string? CanonicalConversationPath(string path, string query)
    {
        if (!path.StartsWith("/c/", StringComparison.Ordinal)) return null;
        // Uri.AbsolutePath keeps percent escapes, so the id list is unescaped first; an unescaped
        // '/' means a deeper path and is refused.
        var raw = Uri.UnescapeDataString(path[3..]);
        if (raw.Length == 0 || raw.Contains('/')) return null;
        // Example: "/c/abc+~def" gives ids ["abc", "~def"]; with query "?focused=~def" the result
        // is "/c/~def", without it "/c/abc". Empty segments from a doubled '+' are dropped, and a
        // focused value not among the ids is ignored.
        var ids = raw.Split('+', StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length == 0) return null;
        var focused = QueryParameter(query, "focused");
        if (!string.IsNullOrEmpty(focused) && ids.Contains(focused, StringComparer.Ordinal))
            return "/c/" + focused;
        return "/c/" + ids[0];
    }

    private static string? QueryParameter(string query, string name)
    {
        if (string.IsNullOrEmpty(query)) return null;
        // Returns the first parameter whose unescaped name matches; entries without '=' or with an
        // empty name are skipped, and '+' is not turned into a space.
        foreach (var parameter in (query.StartsWith('?') ? query[1..] : query).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = parameter.IndexOf('=');
            if (equals <= 0) continue;
            if (string.Equals(Uri.UnescapeDataString(parameter[..equals]), name, StringComparison.Ordinal))
                return Uri.UnescapeDataString(parameter[(equals + 1)..]);
        }
        return null;
    }

    public static bool ConversationLinkMatches(string? urlText, AntigravityConversationRoute route, IReadOnlySet<int> serverPorts) =>
        string.Equals(HubPagePath(urlText, serverPorts), route.Path, StringComparison.Ordinal);

    public static string? SessionID(byte[] message)
    {
        using var doc = Parse(message);
        // Accepts only the reply to request id 2, Target.attachToTarget, and its sessionId must
        // pass SafeID before it is sent back in the next request.
        if (doc is null || !Id(doc.RootElement, 2) || !doc.RootElement.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Object || Str(result, "sessionId") is not { } session || !SafeID(session)) return null;
        return session;
    }

    public static string NavigationExpression(AntigravityConversationRoute route)
    {
        // Serializing the path as JSON yields a quoted, escaped JavaScript string literal, so
        // quotes and backslashes in the path stay inside the literal.
        var literal = JsonSerializer.Serialize(route.Path);
        // The script pushes a history entry only when the pathname differs, giving the state the
        // previous __TSR_index plus one and a random base-36 key in both key fields, then returns
        // location.pathname for the caller to compare. When the page is already on the path
        // nothing is pushed and that path is returned.
        return "(() => { const p = " + literal + "; if (location.pathname !== p && typeof history.pushState === \"function\") "
            + "{ const s = history.state || {}; const i = (typeof s.__TSR_index === \"number\" ? s.__TSR_index : 0) + 1; "
            + "const k = Math.random().toString(36).slice(2, 10); history.pushState({ __TSR_index: i, key: k, __TSR_key: k }, \"\", p); } "
            + "return location.pathname; })()";
    }

    public static bool EvaluateSelected(byte[] message, AntigravityConversationRoute route)
    {
        using var doc = Parse(message);
        // Accepts only the reply to request id 3; a thrown script shows up as exceptionDetails and
        // counts as not selected, as does any result that is not a string.
        if (doc is null || !Id(doc.RootElement, 3) || !doc.RootElement.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Object || result.TryGetProperty("exceptionDetails", out _)
            || !result.TryGetProperty("result", out var evaluated) || evaluated.ValueKind != JsonValueKind.Object || Str(evaluated, "type") != "string") return false;
        // Selection is judged by the pathname the page reports after the push, not by the push
        // itself.
        return Str(evaluated, "value") == route.Path;
    }

    public static string Request(int id, string method, Dictionary<string, object?> parameters, string? sessionID = null)
    {
        // Builds a CDP request object; sessionId is added only for calls addressed to an attached
        // target.
        var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters };
        if (sessionID is not null) message["sessionId"] = sessionID;
        return JsonSerializer.Serialize(message);
    }

    public static string UserDataDirectory(string? appData = null) => Path.Combine(
        appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Antigravity");

    /// <summary>
    /// Target and session ids must be 1 to 128 ASCII letters, digits, '-' or '_'; the c &lt; 128
    /// test keeps char.IsLetterOrDigit from admitting non-ASCII letters.
    /// </summary>
    private static bool SafeID(string id) => id.Length is > 0 and <= 128 && id.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_'));

    /// <summary>
    /// True only when the message is an object whose numeric id fits in an int and equals the
    /// expected request id.
    /// </summary>
    private static bool Id(JsonElement root, int id) => root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("id", out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) && value == id;

    private static string? Str(JsonElement obj, string name) => obj.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// Oversized or malformed JSON yields null, which every parser above treats as a rejected
    /// reply; callers dispose the returned document.
    /// </summary>
    private static JsonDocument? Parse(byte[] data)
    {
        if (data.Length > MaxMessageBytes) return null;
        try { return JsonDocument.Parse(data); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Sends one request, then reads whole messages until one carries an id. Messages without an id
    /// are skipped, up to 32 messages in total; the first message with an id is returned only if
    /// that id matches, so an out-of-order reply ends the call with null. A close frame, an
    /// oversized message or JSON that is not an object also gives null.
    /// </summary>
    private static async Task<byte[]?> Call(ClientWebSocket socket, int id, string method, Dictionary<string, object?> parameters, string? sessionID, CancellationToken token)
    {
        await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(Request(id, method, parameters, sessionID)), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        var buffer = new byte[64 * 1024];
        for (var received = 0; received < MaxMessagesPerReply; received++)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                // The size check runs before writing, so a message arriving in many 64 KiB
                // fragments is cut off as soon as its total would pass 1 MiB.
                if (result.MessageType == WebSocketMessageType.Close || message.Length + result.Count > MaxMessageBytes) return null;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var data = message.ToArray();
            using var document = Parse(data);
            if (document is null || document.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (document.RootElement.TryGetProperty("id", out _)) return Id(document.RootElement, id) ? data : null;
        }
        return null;
    }

    public static DevTools? DevToolsFile(IReadOnlySet<int> appPorts, string? userData = null)
    {
        // DevToolsActivePort sits directly in the user data directory, which is Antigravity under
        // the roaming application data folder unless another directory is passed.
        var path = Path.Combine(userData ?? UserDataDirectory(), "DevToolsActivePort");
        try
        {
            var file = new FileInfo(path);
            // A reparse point such as a symlink or junction is refused, as is an oversized file;
            // the parsed port must also be one of the app's own ports, otherwise null is returned
            // and LiveAsync takes the UIA route.
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length > MaxPortFileBytes) return null;
            return ParseDevTools(File.ReadAllBytes(path)) is { } devTools && appPorts.Contains(devTools.Port) ? devTools : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static async Task<AntigravityFocusOutcome> LiveAsync(
        AntigravityConversationRoute route,
        TimeSpan? timeout = null)
    {
        // One bound covers the whole attempt, 1.5 seconds unless the caller passes another.
        var bound = timeout ?? TimeSpan.FromSeconds(1.5);
        // FocusTarget supplies the process id, the app ports and the Hub server ports; with no
        // target the app is reported as not running.
        if (AntigravityQuestionEndpoint.Shared.FocusTarget() is not { } target)
            return AntigravityFocusOutcome.NotRunning;

        // The optional shell DevTools endpoint is used only when it belongs to the app.
        if (DevToolsFile(target.AppPorts) is { } devTools)
            return await ExchangeViaDevToolsAsync(devTools, route, target.ServerPorts, bound).ConfigureAwait(false);

        // Without an already-exposed shell target, use the resident product UIA tree.
        return await SelectViaUiaAsync(route, target.Pid, target.ServerPorts, bound).ConfigureAwait(false);
    }

    /// With the optional DevTools endpoint, enumerate the shell-local targets and evaluate
    /// the History action on the current Hub renderer. The result is verified independently.
    /// Timeout and rejection stay typed.
    private static async Task<AntigravityFocusOutcome> ExchangeViaDevToolsAsync(
        DevTools devTools, AntigravityConversationRoute route, IReadOnlySet<int> serverPorts, TimeSpan bound)
    {
        // The token fires once the bound has passed and cancels connect, send and receive alike;
        // the resulting OperationCanceledException becomes TimedOut.
        using var cancel = new CancellationTokenSource(bound);
        try
        {
            using var socket = new ClientWebSocket();
            // With no proxy the WebSocket connects straight to the loopback port.
            socket.Options.Proxy = null;
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{devTools.Port}{devTools.Path}"), cancel.Token).ConfigureAwait(false);
            // Request ids 1, 2 and 3 here are the ones PageTarget, SessionID and EvaluateSelected
            // insist on; changing one side alone makes that reply rejected every time.
            if (await Call(socket, 1, "Target.getTargets", new(), null, cancel.Token).ConfigureAwait(false) is not { } targets)
                return AntigravityFocusOutcome.Rejected;
            if (PageTarget(targets, serverPorts) is not { } page)
                return AntigravityFocusOutcome.NoWindow;
            // With flatten set, the later Runtime.evaluate reaches the page over the same socket
            // by carrying the returned sessionId.
            if (await Call(socket, 2, "Target.attachToTarget", new() { ["targetId"] = page, ["flatten"] = true }, null, cancel.Token).ConfigureAwait(false) is not { } attached || SessionID(attached) is not { } session)
                return AntigravityFocusOutcome.Rejected;
            if (await Call(socket, 3, "Runtime.evaluate", new() { ["expression"] = NavigationExpression(route), ["returnByValue"] = true }, session, cancel.Token).ConfigureAwait(false) is not { } evaluated)
                return AntigravityFocusOutcome.Rejected;
            // A well-formed reply whose pathname differs from the route means the page did not
            // move, which is reported as NotFound.
            return EvaluateSelected(evaluated, route)
                ? AntigravityFocusOutcome.Selected : AntigravityFocusOutcome.NotFound;
        }
        catch (OperationCanceledException) { return AntigravityFocusOutcome.TimedOut; }
        catch (Exception e) when (e is WebSocketException or IOException or InvalidOperationException) { return AntigravityFocusOutcome.Failed; }
    }

    /// Testable pure logic over the Antigravity UIA tree. The live provider supplies
    /// a correlated native UIA element tree; tests supply a synthetic one. AOL rows
    /// are unlabelled native Links inside their list row.
    /// No keyboard, injection, third-party UIA or shell-local endpoint is used.
    public static AntigravityFocusOutcome SelectViaUia<TNode>(
        AntigravityConversationRoute route, int pid, IReadOnlySet<int> serverPorts,
        IAntigravityUiaTree<TNode> tree, Func<TimeSpan> remaining, Action<TimeSpan> sleep)
    {
        // remaining and sleep are injected, so the same logic runs against the live clock or a
        // test clock; remaining is checked again between remote UIA calls so the bound holds
        // throughout.
        if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
        var documents = FindHubDocuments(pid, serverPorts, tree, remaining);
        // Up to two rescans, each after a pause of at most 80 ms, and only while more than one
        // retry step of time remains.
        for (var attempt = 0; documents.Count == 0 && attempt < UiaMaxRetries
            && remaining() > UiaRetryStep; attempt++)
        {
            sleep(Min(UiaRetryStep, remaining()));
            if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
            documents = FindHubDocuments(pid, serverPorts, tree, remaining);
        }
        if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
        if (documents.Count == 0) return AntigravityFocusOutcome.NoWindow;
        // A document already showing the route counts as selected without invoking anything.
        if (documents.Any(c => string.Equals(c.Path, route.Path, StringComparison.Ordinal)))
            return AntigravityFocusOutcome.Selected;
        // Documents already on a conversation path are searched first and the rest after, each
        // group keeping its scan order.
        var candidates = documents.Where(c => c.Path.StartsWith("/c/", StringComparison.Ordinal))
            .Concat(documents.Where(c => !c.Path.StartsWith("/c/", StringComparison.Ordinal))).ToList();
        (bool Found, TNode Activation, TNode Verify) selected = default;
        // Each pass searches every candidate; a pass is repeated only when some document had no
        // children yet, so at most three passes run in all.
        for (var retry = 0; !selected.Found; retry++)
        {
            var mayBeVirtualisation = false;
            foreach (var candidate in candidates)
            {
                if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
                var result = FindConversationLink(candidate.Root, route, serverPorts, tree, remaining);
                if (result.Found) { selected = (true, candidate.Root, result.Node); break; }
                mayBeVirtualisation |= result.MayBeVirtualised;
            }
            if (selected.Found) break;

            // Only a not-yet-populated document can be incidental rendering
            // latency. Otherwise retrying repeats the same remote UIA search.
            if (!mayBeVirtualisation || retry >= UiaMaxRetries || remaining() <= UiaRetryStep)
                return remaining() <= TimeSpan.Zero ? AntigravityFocusOutcome.TimedOut : AntigravityFocusOutcome.NotFound;
            sleep(Min(UiaRetryStep, remaining()));
            if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
        }

        // Before invoking, the link node is read again and must still be a Hyperlink whose URL
        // matches the route.
        var info = tree.Info(selected.Verify, remaining);
        if (info is not { Control: AntigravityUiaControl.Hyperlink }
            || !ConversationLinkMatches(info.Url, route, serverPorts))
            return remaining() <= TimeSpan.Zero ? AntigravityFocusOutcome.TimedOut : AntigravityFocusOutcome.Rejected;
        if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
        // Invoke goes to selected.Verify, the link node; success is then judged on
        // selected.Activation, the document root, whose URL has to become the route.
        if (!tree.Invoke(selected.Verify, remaining)) return remaining() <= TimeSpan.Zero ? AntigravityFocusOutcome.TimedOut : AntigravityFocusOutcome.Failed;
        var activationSpent = TimeSpan.Zero;
        while (true)
        {
            if (remaining() <= TimeSpan.Zero) return AntigravityFocusOutcome.TimedOut;
            if (tree.Info(selected.Activation, remaining) is { } updated
                && string.Equals(HubPagePath(updated.Url, serverPorts), route.Path, StringComparison.Ordinal))
                return AntigravityFocusOutcome.Selected;
            // Polls in 25 ms steps capped by what is left of the 350 ms budget and of the overall
            // bound. Example: with ample overall time the URL is read at 0, 25 and so on up to 350
            // ms, 15 reads, then the step becomes zero and the loop ends as Rejected.
            var step = Min(UiaVerifyStep, Min(UiaVerifyBudget - activationSpent, remaining()));
            if (step <= TimeSpan.Zero) break;
            sleep(step);
            activationSpent += step;
        }
        return remaining() <= TimeSpan.Zero ? AntigravityFocusOutcome.TimedOut : AntigravityFocusOutcome.Rejected;
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private static List<(TNode Root, string Path)> FindHubDocuments<TNode>(
        int pid, IReadOnlySet<int> serverPorts, IAntigravityUiaTree<TNode> tree, Func<TimeSpan> remaining)
    {
        // Depth-first walk from each top-level window of the process, collecting Document nodes
        // whose URL HubPagePath accepts.
        var found = new List<(TNode, string)>();
        var windows = tree.Roots(pid, remaining);
        var pending = new Stack<(TNode Node, byte Depth)>();
        // Pushing in reverse makes windows, and later each node's children, pop in their given
        // order.
        for (var i = windows.Count - 1; i >= 0; i--) pending.Push((windows[i], 0));
        var visited = new HashSet<TNode>();
        while (pending.Count > 0)
        {
            // At most 512 distinct nodes are read, and the visited set also stops cycles and
            // repeated nodes.
            if (remaining() <= TimeSpan.Zero || visited.Count >= UiaMaxWindowScanNodes) break;
            var (node, depth) = pending.Pop();
            // A node whose info cannot be read is skipped rather than ending the scan.
            if (!visited.Add(node) || tree.Info(node, remaining) is not { } info) continue;
            if (info.Control == AntigravityUiaControl.Document)
            {
                // Only a Hub document with an app-owned URL counts; the window
                // title is never used to identify the shell.
                if (HubPagePath(info.Url, serverPorts) is { } path) found.Add((node, path));
                // Documents are leaves here; their content is searched later by
                // FindConversationLink.
                continue;
            }
            // Do not descend into nested windows below a top-level shell.
            if (info.Control == AntigravityUiaControl.Window && depth > 0) continue;
            // Depth is capped at 16, which also keeps the byte counter far from overflow.
            if (depth >= UiaMaxWindowScanDepth) continue;
            var children = tree.Children(node, UiaMaxChildren, remaining);
            if (children is not null) for (var i = children.Count - 1; i >= 0; i--) pending.Push((children[i], (byte)(depth + 1)));
        }
        return found;
    }

    /// <summary>
    /// Returns a matching link, preferring one inside a row, plus a flag telling the caller whether
    /// a later search might succeed.
    /// </summary>
    private static (bool Found, TNode Node, bool MayBeVirtualised) FindConversationLink<TNode>(
        TNode document, AntigravityConversationRoute route, IReadOnlySet<int> serverPorts,
        IAntigravityUiaTree<TNode> tree, Func<TimeSpan> remaining)
    {
        var initial = tree.Children(document, UiaMaxChildren, remaining);
        // An unreadable child list is a conclusive miss, not a reason to retry.
        if (initial is null) return (false, default!, false);
        // A renderer document with zero accessible children is present but not yet
        // populated. Unlike an unavailable UIA read, it can become populated without
        // changing the target tuple; a populated document with no conversation
        // Link is still a conclusive absence.
        if (initial.Count == 0) return (false, default!, true);

        // Explicit node budget: fail closed for any unconstrained/cyclical provider.
        var stack = new Stack<(TNode Node, byte Depth, bool UnderRow)>();
        // Children start at depth 1 and outside any row; the document itself is marked visited, so
        // a provider that lists it again cannot restart the walk.
        for (var i = initial.Count - 1; i >= 0; i--) stack.Push((initial[i], 1, false));
        var visited = new HashSet<TNode> { document };
        var otherFound = false;
        var otherLink = default(TNode);
        while (stack.Count > 0)
        {
            // The walk stops at 4096 visited nodes or when time runs out, and then falls back to
            // any match outside a row already seen.
            if (remaining() <= TimeSpan.Zero || visited.Count >= UiaMaxNodes) break;
            var (node, depth, underRow) = stack.Pop();
            if (!visited.Add(node) || tree.Info(node, remaining) is not { } info) continue;
            // Nested documents are not entered, so links inside embedded documents are not
            // considered.
            if (info.Control == AntigravityUiaControl.Document) continue;

            // AOL history rows are List-marked groups holding an unlabelled native
            // Link. A row marker narrows the choice; otherwise the first matching
            // Link in the bounded document is used.
            var selectableRow = underRow || info.InRow || info.Control == AntigravityUiaControl.ListItem;
            // Row status is inherited: once a ListItem or a node flagged InRow has been passed,
            // every descendant counts as in a row.
            var shellConversationLink =
                info.Control == AntigravityUiaControl.Hyperlink && ConversationLinkMatches(info.Url, route, serverPorts);
            if (shellConversationLink)
            {
                // Choose only a Link whose own URL equals this request, preferring
                // one inside a selectable row.
                if (selectableRow) return (true, node, false);
                // Only the first match outside a row is kept while the search goes on for one
                // inside a row; matching links themselves are not descended into.
                if (!otherFound) { otherFound = true; otherLink = node; }
            }
            else if (depth < UiaMaxDepth && tree.Children(node, UiaMaxChildren, remaining) is { } children)
                for (var i = children.Count - 1; i >= 0; i--) stack.Push((children[i], (byte)(depth + 1), selectableRow));
        }
        // Without a row match, the first other match is returned if there was one; the retry flag
        // is false because this document was populated.
        return (otherFound, otherLink!, false);
    }

    private static async Task<AntigravityFocusOutcome> SelectViaUiaAsync(
        AntigravityConversationRoute route, int pid, IReadOnlySet<int> serverPorts, TimeSpan bound)
    {
        // The stopwatch starts before the hop to the thread pool, so time spent waiting to run
        // counts against the bound; remaining never goes below zero.
        var deadline = Stopwatch.StartNew();
        Func<TimeSpan> remaining = () => bound - deadline.Elapsed > TimeSpan.Zero ? bound - deadline.Elapsed : TimeSpan.Zero;
        // sleep blocks a thread, and the whole search runs on a pool thread through Task.Run so
        // that blocking stays off the caller's thread.
        Action<TimeSpan> sleep = step => { if (step > TimeSpan.Zero && remaining() > TimeSpan.Zero) Thread.Sleep(step); };

        return await Task.Run(() =>
        {
            // The live tree is disposed when the search ends; if UIA cannot be set up the attempt
            // reports Failed.
            using var tree = new LiveAntigravityUiaTree();
            if (!tree.Available) return AntigravityFocusOutcome.Failed;
            // InvalidOperationException and COMException from the live provider become Failed;
            // other exceptions propagate to the caller.
            try { return SelectViaUia(route, pid, serverPorts, tree, remaining, sleep); }
            catch (Exception e) when (e is InvalidOperationException or COMException) { return AntigravityFocusOutcome.Failed; }
        }).ConfigureAwait(false);
    }
}
