/*
 * Keeps a small persisted queue of feedback payloads and sends them by POST, keeping each one
 * until the endpoint acknowledges it. The constructor loads the JSON file and falls back to an
 * empty queue if the file cannot be read. Enqueue adds a payload and saves the queue, and a timer
 * later calls RetryAsync. RetryAsync marks each due record an hour ahead and saves before posting,
 * then removes the record only after an accepted reply. Every change to the list is followed by
 * Save, which rewrites the whole file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.PhonePad;

namespace Veltaro.Host;

// All mutation happens under one lock. Writes propagate IOException so the form
// can show a failure instead of a false "queued". Remote completion takes a
// snapshot of the due records, so a record the form enqueues while a request is
// in flight is neither lost nor sent twice.
public sealed class FeedbackQueue : IDisposable
{
    // NextAttempt is when the record may be sent again.
    private sealed record Pending(FeedbackPayload Payload, DateTimeOffset NextAttempt);

    public const string EndpointUrl = "https://veltaro.example/api/feedback";
    /// <summary>
    /// Enqueue throws QueueFull once 20 records are held; records leave only after a successful
    /// send.
    /// </summary>
    public const int MaxQueued = 20;

    private readonly string path;
    private readonly Func<DateTimeOffset> now;
    private readonly HttpMessageHandler? handler;
    private readonly object gate = new();
    private List<Pending> pending = [];
    private readonly string appVersion;
    /// <summary>
    /// Set while a RetryAsync pass runs, so a second timer tick returns at once instead of posting
    /// the same records in parallel.
    /// </summary>
    private bool sending;

    public FeedbackQueue(string appVersion,
        string? stateDirectory = null,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? now = null)
    {
        path = Path.Combine(stateDirectory ?? HookProtocol.StateDirectory, "feedback.json");
        this.appVersion = appVersion;
        this.handler = handler;
        this.now = now ?? (() => DateTimeOffset.UtcNow);

        if (!File.Exists(path)) return;
        try
        {
            // Throwing IOException here lands in the catch below, so a reparse point is treated
            // like a corrupt file and the queue starts empty.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("Feedback queue is a reparse point");
            // A JSON null document yields an empty queue; a non-array root raises
            // InvalidCastException, which the catch also handles.
            var root = (JsonArray?)JsonNode.Parse(File.ReadAllBytes(path)) ?? [];
            pending.AddRange(root.Select(ItemFromJson));
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException
            or InvalidCastException or FeedbackException)
        {
            // A corrupt queue file is not worth recovery beyond starting clean.
            pending = [];
        }
    }

    private static Pending ItemFromJson(JsonNode node)
    {
        var obj = (JsonObject)node;
        var payload = FeedbackPayload.FromJson((JsonObject)obj["payload"]!);
        // When ParseDate yields null, MinValue makes the record due on the first retry pass.
        return new Pending(payload, BetaStatusChecker.ParseDate((string?)obj["nextAttempt"])
            ?? DateTimeOffset.MinValue);
    }

    private static JsonObject ItemToJson(Pending item) => new()
    {
        ["payload"] = item.Payload.ToJson(),
        ["nextAttempt"] = BetaStatusChecker.FormatDate(item.NextAttempt),
    };

    public string? LastError { get; private set; }

    /// <summary>
    /// These accessors read under the lock, and Payloads returns a copied list so callers never see
    /// later changes.
    /// </summary>
    public int PendingCount { get { lock (gate) return pending.Count; } }
    public IReadOnlyList<FeedbackPayload> Payloads
    { get { lock (gate) return pending.Select(item => item.Payload).ToList(); } }
    public bool Contains(string id) { lock (gate) return pending.Any(item => item.Payload.Id == id); }

    public void Enqueue(FeedbackPayload payload)
    {
        lock (gate)
        {
            // A duplicate id is ignored before the size check, so re-enqueueing a queued id does
            // not throw even when the queue is full.
            if (Contains(payload.Id)) return;
            if (pending.Count >= MaxQueued) throw new FeedbackException(FeedbackError.QueueFull);
            // Kept so that a failed save restores the list as it was before the add.
            var snapshot = pending.ToList();
            // NextAttempt is the current time, so the record is due on the next retry.
            pending.Add(new Pending(payload, now()));
            try { Save(); } catch (IOException) { pending = snapshot; throw; }
        }
    }

    // Retries only records past their NextAttempt. Best effort: the caller is a
    // UI timer, and a later one retries whatever is still queued.
    public async Task RetryAsync()
    {
        List<FeedbackPayload> due;
        lock (gate)
        {
            if (sending) return;
            sending = true;
            // Only records due at this moment are taken; anything enqueued during the pass waits
            // for a later one.
            due = [.. pending.Where(item => item.NextAttempt <= now()).Select(item => item.Payload)];
        }
        try
        {
            // HttpClient disposes only a handler created here; a handler passed in stays usable
            // for later passes.
            var http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false },
                disposeHandler: handler is null)
            { Timeout = TimeSpan.FromSeconds(20) };
            using (http)
            {
                foreach (var payload in due)
                {
                    lock (gate)
                    {
                        // The record may have been removed since the snapshot, so it is skipped if
                        // its id is gone.
                        var index = pending.FindIndex(item => item.Payload.Id == payload.Id);
                        if (index < 0) continue;
                        // An hour between tries.
                        pending[index] = pending[index] with { NextAttempt = now().AddHours(1) };
                        // A failed save ends the whole pass; the finally block still clears
                        // sending.
                        try { Save(); } catch (IOException) { LastError = "Could not save feedback. Please use email."; return; }
                    }

                    // A failed post leaves the record in place with the hour delay already set.
                    if (await PostAsync(http, payload).ConfigureAwait(false))
                    {
                        lock (gate)
                        {
                            var snapshot = pending.ToList();
                            // Removed by id rather than index, because the list may have changed
                            // while the request was awaited.
                            pending.RemoveAll(item => item.Payload.Id == payload.Id);
                            try { Save(); LastError = null; }
                            catch (IOException) { pending = snapshot; LastError = "Could not save feedback. Please use email."; }
                        }
                    }
                }
            }
        }
        finally
        {
            lock (gate) sending = false;
        }
    }

    private async Task<bool> PostAsync(HttpClient http, FeedbackPayload payload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, EndpointUrl)
            {
                Content = new StringContent(payload.Body(), System.Text.Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("User-Agent", "Veltaro/" + appVersion);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            // Only 202 Accepted counts; any other status, redirects included since they are not
            // followed, means the send failed.
            if (response.StatusCode != HttpStatusCode.Accepted) return false;
            var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Anything longer than a short acknowledgement is not the endpoint's reply.
            return body.Length <= 4096
                && JsonNode.Parse(body) is { } json
                && (bool?)json["ok"] == true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or TaskCanceledException or InvalidOperationException or JsonException)
        { return false; }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Rewrites the full queue on every change; an IOException reaches the caller, which
        // restores its snapshot.
        File.WriteAllText(path, CanonicalJson.Serialize(new JsonArray([.. pending.Select(ItemToJson)]), false, "  "));
    }

    public void Dispose() { }
}
