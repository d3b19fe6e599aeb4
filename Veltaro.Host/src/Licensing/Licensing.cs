using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;

/// Installed-build association between this computer and an Veltaro licence seat. The short-lived
/// licence/payment code is always required and is never stored; only the original install-request
/// code and its redemption state are persisted.
public sealed record InstallClaimState(string Code, bool Claimed);

/// Installed-build, per-user state. A fresh ZIP has no file and therefore no prefilled licence
/// fields. The code is durable before it is sent out. Unknown/corrupt/partial files fail closed to
/// a new request code; none of them imply a licence.
public sealed partial class InstallCodeStore
{
    public const string FileName = "install-claim.json";
    readonly string directory;

    /// Every path and ACL operation is anchored to the caller's local application-data folder.
    public InstallCodeStore(string directory) => this.directory = directory;

    public string ClaimPath => Path.Combine(directory, FileName);

    /// Keeps only the canonical install-request code. Licence/payment codes are intentionally
    /// rejected. The first valid code owns the location; a stored code is never replaced here.
    public bool Save(string code)
    {
        if (!InstallCode.IsValid(code)) return false;
        // Save never overwrites an existing stored state. It only writes when Read finds nothing.
        if (Read() is not null) return false;
        try { Write(new InstallClaimState(code, false)); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Once server activation succeeds, future launches refresh licence state without asking the
    /// user for the original code. The code itself is never deleted. If only its small association
    /// marker cannot be written, the caller learns so from the result.
    public bool MarkClaimed()
    {
        // With no stored state there is nothing to mark, so this returns false instead of creating
        // a file.
        if (Read() is not { } current) return false;
        // Already claimed: this returns true without touching the file, so repeated calls are
        // harmless.
        if (current.Claimed) return true;
        try { Write(current with { Claimed = true }); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Used only if an honest claim attempt fails before Veltaro signs a usable record.
    public void Forget() => Delete();

    void Write(InstallClaimState value)
    {
        var file = ClaimPath;
        // The directory is protected before the temp file is created in it.
        PrivatePipe.ProtectDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // An existing reparse point at the target aborts the write with IOException. Save and
        // MarkClaimed turn that into false.
        if (File.Exists(file) &&
            (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Install claim file is a reparse point");
        // Use a separate random file in the same anchored private directory and atomically move it
        // into place. A predictable temp name or leftover reparse/hard-link must never become
        // the target of this write.
        var temp = file + "." + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)) + ".tmp";
        try
        {
            var security = new System.Security.AccessControl.FileSecurity();
            // Inheritance is disabled and inherited rules are not copied, so the only rule the
            // file gets is the current user's FullControl added next.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            var json = new JsonObject { ["code"] = value.Code, ["claimed"] = value.Claimed }.ToJsonString(Json.NoSpaces);
            // CreateNew throws if the random temp name already exists, so nothing already at that
            // path is written through. WriteThrough and the flush to disk make the content durable
            // before the move exposes it.
            using (var stream = new FileInfo(temp).Create(FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.FullControl, FileShare.None, 256, FileOptions.WriteThrough, security))
            { stream.Write(System.Text.Encoding.UTF8.GetBytes(json)); stream.Flush(flushToDisk: true); }
            // overwrite replaces any existing claim file in one step, so readers see either the
            // old content or the new content.
            File.Move(temp, file, overwrite: true);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    void Delete()
    {
        try
        {
            // A missing file is a no-op, and a reparse point is left in place rather than deleted
            // through.
            if (!File.Exists(ClaimPath) ||
                (File.GetAttributes(ClaimPath) & FileAttributes.ReparsePoint) != 0) return;
            File.Delete(ClaimPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// The wording of the verdicts, in one place so the launch dialog, the tray and the caption can't drift apart.
public static class LicenceStateCopy
{
    public const string NotConfirmedTitle  = "Licence not confirmed";
    public const string NotConfirmedReason = "Veltaro couldn't confirm this computer's licence and keeps trying. If you are offline, connect to the internet.";

    /// The dialog's main button. "Check now" rather than "Retry": it's a manual recheck, there's
    /// nothing to retry while the background check is itself running.
    public const string CheckNow = "Check now";
    /// …and its label while a recheck is in flight.
    public const string Checking = "Checking…";

    public const string NotConfirmedRow = "Licence not confirmed · Retrying";
    public const string CheckingRow     = "Checking your licence…";

    public const string RevokedTitle  = "Licence no longer valid";
    public const string RevokedReason = "This licence was refunded or revoked.";
    public const string EnterKey      = "Enter licence key";
    public const string BuyLicence    = "Buy a licence";
    public const string RevokedRow    = "Licence refunded or revoked";

    public const string RemovedTitle  = "This computer is not activated";
    public const string RemovedReason = "This computer was removed from your licence. Activate it again to use Veltaro.";
    public const string ActivateAgain = "Activate again";
    public const string RemovedRow    = "This computer was removed from the licence";

    /// The two seat verdicts differ on purpose: a full seat limit can be the person's own
    /// old computer, so we show the licence's cap and ask them to deactivate whichever one is no
    /// longer in use. A swap-limit lockout is different: every current seat is already
    /// deliberate, so the right answer is to write to us.
    public const string SeatLimitTitle = "All seats in use";
    public const string SwapLimitTitle  = "Too many computer changes";
    public const string SwapLimitReason = "Too many computers changed on this licence in the last 30 days. Write to hello@licensing.example to have it reset.";
    public const string WriteToUs       = "Write to us";
    public const string WriteToUsMail   = "mailto:hello@licensing.example";
    public const string SwapLimitRow    = "Computer change limit reached";
    public const string KeyUnknownTitle  = "Licence key not recognised";
    public const string KeyUnknownReason = "Veltaro's server has no record of this licence key. Enter another key, or write to hello@licensing.example.";
    public const string KeyUnknownRow    = "Licence key not recognised";
    public const string ManageComputers = "Manage computers";
    public const string SeatLimitRow    = "All licence seats in use";
    public const string OtherTitle     = "Licence not valid";

    public const string TakeoverRefusedTrialEnded      = "The trial has ended. Enter a licence key to drive the keypad.";
    public const string TakeoverRefusedNotConfirmed    = "Veltaro can't drive the keypad until it confirms this computer's licence. It keeps trying.";
    public const string TakeoverRefusedRevoked         = "This licence was refunded or revoked, so Veltaro can't drive the keypad. Enter another licence key.";
    public const string TakeoverRefusedRemoved         = "This computer was removed from the licence, so Veltaro can't drive the keypad. Press Activate again.";
    public const string TakeoverRefusedSeatLimit       = "All seats on this licence are in use, so Veltaro can't drive the keypad. Free a seat, then press Check now.";
    public const string TakeoverRefusedSeatLimitUnlisted =
        "All seats on this licence are in use, so Veltaro can't drive the keypad. Ask whoever manages this licence to free one, then press Check now.";
    public const string TakeoverRefusedSwapLimit       = "Too many computers changed on this licence in the last 30 days, so Veltaro can't drive the keypad. Write to hello@licensing.example.";
    public const string TakeoverRefusedKeyUnknown      = "This licence key is not recognised, so Veltaro can't drive the keypad. Enter another key or write to hello@licensing.example.";

    /// <summary>
    /// A seat count of 0 or below means the cap is unknown, so the wording asks whoever manages the
    /// licence instead of naming a number. For example, 3 gives "All 3 computer seats are in use."
    /// </summary>
    public static string SeatLimitReason(int seats)
        => seats switch
        {
            1 => "This licence's one computer seat is in use. Deactivate that computer, then press Check now.",
            > 1 => $"All {seats} computer seats are in use. Deactivate a computer, then press Check now.",
            _ => "All computer seats on this licence are in use. Ask whoever manages this licence to free one, then press Check now."
        };

    /// <summary>
    /// Any verdict that isn't Invalid, and any unlisted cause, gets the trial-ended wording.
    /// </summary>
    public static string TakeoverRefused(LicenceVerdict verdict)
        => verdict is LicenceVerdict.Invalid invalid
            ? invalid.Cause switch
            {
                InvalidCause.NotConfirmed => TakeoverRefusedNotConfirmed,
                InvalidCause.RefundedOrRevoked => TakeoverRefusedRevoked,
                InvalidCause.Removed => TakeoverRefusedRemoved,
                InvalidCause.SeatLimit => invalid.Seats == 0 ? TakeoverRefusedSeatLimitUnlisted : TakeoverRefusedSeatLimit,
                InvalidCause.SwapLimit => TakeoverRefusedSwapLimit,
                InvalidCause.KeyUnknown => TakeoverRefusedKeyUnknown,
                _ => TakeoverRefusedTrialEnded
            }
            : TakeoverRefusedTrialEnded;

    /// The sentence under a reason, or under the "checking" statement while a recheck is in flight.
    public static string Reason(InvalidCause cause, int seats = 0) => cause switch
    {
        InvalidCause.RefundedOrRevoked => RevokedReason,
        InvalidCause.Removed          => RemovedReason,
        InvalidCause.SeatLimit        => SeatLimitReason(seats),
        InvalidCause.SwapLimit        => SwapLimitReason,
        InvalidCause.KeyUnknown       => KeyUnknownReason,
        _                             => NotConfirmedReason
    };

    /// The caption's line, naming the same things the dialog does.
    public static string Row(InvalidCause cause, bool checking, string reason) => cause switch
    {
        InvalidCause.NotConfirmed      => checking ? CheckingRow : NotConfirmedRow,
        InvalidCause.RefundedOrRevoked => RevokedRow,
        InvalidCause.Removed           => RemovedRow,
        InvalidCause.SeatLimit         => SeatLimitRow,
        InvalidCause.SwapLimit         => SwapLimitRow,
        InvalidCause.KeyUnknown        => "Licence key not recognised",
        _                              => reason
    };
}

/// One licence seat as shown by Veltaro's activation response.
public sealed record ActivationSeat(string Id, string Label, long CreatedAt, long LastSeenAt, bool ThisComputer);

/// Veltaro's activation endpoint reply, which lists the seats as well as verifying.
///
/// Every reply that carries the seat list carries it here, whatever the call was. A reply
/// without a `seats` block is still recognised and yields no seat list rather than an error.
public sealed class ActivationResponse
{
    /// A malformed body is `JsonException`, which every caller already treats as unintelligible.
    public static ActivationResponse Parse(byte[] body)
    {
        var json = JsonNode.Parse(body) as JsonObject ?? throw new JsonException();
        return new ActivationResponse
        {
            Token     = (string?)json["token"],
            Error     = (string?)json["error"],
            Key       = (string?)json["key"],
            RemovedAt = json.ContainsKey("removedAt") ? Date(json["removedAt"]) : null,
            Seats     = json["seats"] is JsonArray seats ? [.. seats.Select(Seat)] : null
        };
    }

    static ActivationSeat Seat(JsonNode? node)
    {
        var seat = node as JsonObject ?? throw new JsonException();
        var id = (string?)seat["id"] ?? throw new JsonException();
        var label = (string?)seat["label"] ?? throw new JsonException();
        var created = Date(seat["createdAt"]);
        var seen = Date(seat["lastSeenAt"]);
        // "thisMac" must be a JSON boolean. If it is missing or null, the seat is rejected.
        var here = (bool?)seat["thisMac"] ?? throw new JsonException();
        return new ActivationSeat(id, label, created, seen, here);
    }

    /// The body's dates are Unix seconds, or ISO-8601 text in UTC. A missing or unreadable date
    /// makes the reply unintelligible rather than showing a made-up one.
    static long Date(JsonNode? node)
    {
        // A node whose text is an integer is taken as Unix seconds directly. A null node gives
        // null text, fails both branches and throws.
        if (long.TryParse(node?.ToString(), System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            return seconds;
        // Only text in one of the two exact ISO layouts below gets this far. Anything else throws.
        if ((string?)node is { } text && ParseIso(text) is { } instant)
            return instant.ToUnixTimeSeconds();
        throw new JsonException();
    }

    /// Millisecond or second precision, in UTC with a trailing `Z`.
    /// Anything else is unintelligible, not zero.
    static DateTimeOffset? ParseIso(string text)
        => DateTimeOffset.TryParseExact(text.Trim(), "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var stamp)
            ? stamp
            : DateTimeOffset.TryParseExact(text.Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var plain)
                ? plain : null;
    public string? Token { get; private init; }

    public IReadOnlyList<ActivationSeat>? Seats { get; private init; }

    public string? Error { get; private init; }
    public long? RemovedAt { get; private init; }
    public string? Key { get; private init; }
}

/// HttpClient-backed transport: one place owns the HTTPS-only client and its fixed response ceiling.
public sealed class HttpActivationServer : IActivationServer
{
    const int MaxResponseBytes = 32 * 1024;
    readonly HttpClient http;

    public HttpActivationServer(HttpMessageHandler? handler = null)
    {
        // A test can inject a recording/failing transport. The production default still must be
        // non-following, cookieless and proxy-disabled with certificate validation enabled.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        // Every Post, including reading the body, is bounded by 15 seconds in total.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
    }

    /// The four endpoints this release calls. The value is also the `/api/*` path segment.
    public static bool Allows(string path) => path is "redeem" or "activate" or "activations" or "deactivate";

    public async Task<(int StatusCode, ActivationResponse Answer)> Post(
        string path,
        IReadOnlyDictionary<string, string> body)
    {
        // The path is checked against the fixed list before it is appended to the URL. Any other
        // segment, including one containing '/', throws before a request exists.
        if (!Allows(path)) throw new InvalidOperationException("path not allowed: " + path);
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://licensing.example/api/" + path);
        request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        // Keys are sorted ordinally, so the same dictionary always serialises to the same byte
        // sequence. Only "reactivate" with the exact value "true" becomes a JSON boolean. Every
        // other value, including "reactivate" = "false", is sent as a JSON string.
        var json = new JsonObject(body.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
            new KeyValuePair<string, JsonNode?>(pair.Key, pair.Key == "reactivate" && pair.Value == "true"
                ? JsonValue.Create(true)
                : JsonValue.Create(pair.Value))));
        request.Content = new StringContent(json.ToJsonString(Json.NoSpaces), System.Text.Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns once headers arrive, so the capped loop below controls how
        // much of the body is taken.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // The buffer is one byte larger than the cap, so a body of exactly 32768 bytes (32 * 1024)
        // fits, and any longer body fills all 32769 bytes and is caught below. Reading stops
        // there, so an oversized reply is never read in full.
        var bytes = new byte[MaxResponseBytes + 1];
        var read = 0;
        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            while (read < bytes.Length)
            {
                var count = await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);
                if (count == 0) break;
                read += count;
            }
        }
        // Reaching read > MaxResponseBytes is only possible when the extra byte was filled. That
        // means the body was over the limit, so it is refused instead of being parsed truncated.
        if (read > MaxResponseBytes) throw new HttpRequestException("activation response larger than 32 KiB");
        var status = (int)response.StatusCode;
        // A body that isn't JSON is tolerated only for non-200 statuses. With status 200 the
        // JsonException propagates, so a success code never comes with an empty response.
        try { return (status, ActivationResponse.Parse(bytes[..read])); }
        catch (JsonException) when (status != 200)
        {
            // Endpoints may answer with an empty/non-JSON HTTP error. Keep the transport outcome;
            // do not invent a protocol shape.
            return (status, new ActivationResponse());
        }
    }
}
