/*
 * Parses HTTP/1.0 and HTTP/1.1 requests out of a byte buffer that may still be filling, and
 * returns NeedMore, a finished Request with the number of bytes it used, or a Failure carrying a
 * status code. Parse first decodes the head (request line and headers) through ParseHead. It then
 * reads the body either as a fixed Content-Length span or through the chunked decoder. An
 * HttpParseProgress passed between calls keeps the parsed head, the head search offset and, for
 * chunked bodies, the decoded data and chunk cursor, so later calls on the same buffer skip
 * finished work. Size caps on headers, bodies, chunk framing and trailers turn oversized input
 * into 431 or 413 failures.
 */
using System.Text;

namespace Veltaro.Sessions;

/// <summary>
/// Progress cursor for resumable parsing. Callers keep one cursor per
/// partial request buffer and call Parse repeatedly as bytes arrive: the head
/// terminator search resumes where the previous read stopped, and a chunked
/// body is decoded onward from the chunk cursor instead of from the body start.
/// </summary>
public sealed class HttpParseProgress
{
    /// <summary>
    /// Data of every fully decoded chunk; it grows across calls and becomes the body once the
    /// trailer section ends.
    /// </summary>
    internal List<byte> ChunkBody = new List<byte>();
    /// <summary>
    /// Offset where the next search for the blank line that ends the head begins.
    /// </summary>
    internal int HeadScanFrom;
    internal HttpRequestParser.Head? HeadValue;
    /// <summary>
    /// Wire offset just past the last fully consumed chunk or trailer line; it is set to BodyStart
    /// when the head is parsed.
    /// </summary>
    internal int ChunkPos;
    /// <summary>
    /// Set to the offset after the zero-size chunk line; once it has a value, decoding switches to
    /// trailer lines.
    /// </summary>
    internal int? TrailerStart;

    public bool HeadComplete => HeadValue != null;

    public HttpRequestParser.Head? Head => HeadValue;

    /// <summary>
    /// Before the head is found this is the head search offset; afterwards it is the chunk cursor
    /// for chunked bodies, or the fixed body start otherwise.
    /// </summary>
    public int ResumeOffset =>
        HeadValue == null ? HeadScanFrom
        : HeadValue.Chunked ? ChunkPos
        : HeadValue.BodyStart;
}

/// <summary>
/// Outcome of one Parse call; Consumed in Request is the offset just past the request, so any later
/// bytes in the buffer belong to the caller's next request.
/// </summary>
public abstract record HttpParseResult
{
    public sealed record NeedMore : HttpParseResult;
    public sealed record Request(HttpRequest Value, int Consumed) : HttpParseResult;
    public sealed record Failure(int Status, string Reason) : HttpParseResult;
}

public static class HttpRequestParser
{
    public const int MaxHeaderBytes = 16384;
    public const int MaxBodyBytes = 2 * 1024 * 1024;
    public const int MaxChunkedWireBytes = MaxBodyBytes + 64 * 1024;
    public const int MaxChunkSizeDigits = 8;
    private static readonly byte[] Crlf = "\r\n"u8.ToArray();

    private static readonly byte[] CrlfCrlf = "\r\n\r\n"u8.ToArray();

    /// <summary>
    /// Convenience overload for a complete buffer: it uses the whole length and a fresh cursor, so
    /// nothing carries over between calls.
    /// </summary>
    public static HttpParseResult Parse(byte[] buf) => Parse(buf, buf.Length, new HttpParseProgress());

    /// <param name="buf">Accumulated request bytes; only count are valid.</param>
    /// <param name="progress">Resume cursor owned by the caller across partial
    /// reads of one request. Not reentrant: one cursor per buffer, and it holds
    /// positions plus the chunk data decoded so far.</param>
    public static HttpParseResult Parse(byte[] buf, int count, HttpParseProgress progress)
    {
        var head = progress.HeadValue;
        // The head is parsed only once per cursor; later calls go straight to the body.
        if (head == null)
        {
            var scan = ParseHead(buf, count, progress.HeadScanFrom, out var next, out var parsed);
            if (scan != null) return scan;
            if (parsed == null)
            {
                progress.HeadScanFrom = next;
                return new HttpParseResult.NeedMore();
            }
            progress.HeadValue = parsed;
            // The chunk decoder starts at the first byte after the head.
            progress.ChunkPos = parsed.BodyStart;
            head = parsed;
        }

        HttpParseResult Done(byte[] body, int consumed) =>
            new HttpParseResult.Request(new HttpRequest
            {
                Method = head.Method, Path = head.Path, Version = head.Version,
                Headers = head.Headers, Body = body, KeepAlive = head.KeepAlive, Query = head.Query,
            }, consumed);

        if (head.Chunked)
        {
            var chunked = DecodeChunked(buf, count, head.BodyStart, progress, out var body, out var end);
            if (chunked != null) return chunked;
            return body == null ? new HttpParseResult.NeedMore() : Done(body, end);
        }

        // Waits until the whole declared body is present: with BodyStart 100 and Length 20, a
        // count of 119 gives NeedMore, while 130 gives a 20-byte body with Consumed 120. Length is
        // 0 without a Content-Length header, so such a request completes at the head.
        return count - head.BodyStart < head.Length
            ? new HttpParseResult.NeedMore()
            : Done(buf.AsSpan(head.BodyStart, head.Length).ToArray(), head.BodyStart + head.Length);
    }

    private static HttpParseResult? ParseHead(byte[] buf, int count, int scanFrom,
        out int next, out Head? parsed)
    {
        parsed = null;
        next = scanFrom;

        // scanFrom cancels out of the limit, so the terminator may start at any index up to
        // MaxHeaderBytes + 4, whatever offset the search resumes from.
        var idx = Find(CrlfCrlf, buf, count, scanFrom, MaxHeaderBytes + 4 - scanFrom);
        if (idx == null)
        {
            if (count > MaxHeaderBytes) return new HttpParseResult.Failure(431, "headers too large");
            // Backs up three bytes so that a terminator split across reads is still found; with 50
            // bytes received, the next search starts at 47.
            next = Math.Max(0, count - (CrlfCrlf.Length - 1));
            return null;
        }

        // Latin-1 maps each byte to one char, so the head decodes without errors; the first line
        // is the request line.
        var lines = System.Text.Encoding.Latin1.GetString(buf, 0, idx.Value)
            .Split("\r\n").ToList();
        var first = lines[0];
        lines.RemoveAt(0);
        var parts = first.Split(' ');
        // The request line must split on single spaces into exactly a method, a target and a
        // version, with a non-empty method and a target that starts with a slash.
        if (parts.Length != 3 || parts[0].Length == 0 || !parts[1].StartsWith('/'))
            return new HttpParseResult.Failure(400, "bad request line");
        var version = parts[2];
        if (version != "HTTP/1.1" && version != "HTTP/1.0")
            return new HttpParseResult.Failure(505, "unsupported version");

        var headers = new Dictionary<string, string>();
        foreach (var ln in lines)
        {
            if (ln.Length == 0) continue;
            var colon = ln.IndexOf(':');
            if (colon < 0) return new HttpParseResult.Failure(400, "bad header line");
            // Names are trimmed and lowercased so that lookups such as "content-length" match any
            // casing on the wire.
            var key = ln[..colon].Trim(' ', '\t').ToLowerInvariant();
            var value = ln[(colon + 1)..].Trim(' ', '\t');
            if (key.Length == 0) return new HttpParseResult.Failure(400, "empty header name");
            // Repeated headers are joined with ", ", while repeated Content-Length values must be
            // identical and are kept once.
            if (headers.TryGetValue(key, out var prev))
            {
                if (key == "content-length" && prev != value)
                    return new HttpParseResult.Failure(400, "conflicting content-length");
                if (key != "content-length") headers[key] = prev + ", " + value;
            }
            else headers[key] = value;
        }
        var conn = headers.GetValueOrDefault("connection")?.ToLowerInvariant() ?? "";
        // HTTP/1.1 stays open unless Connection mentions close; HTTP/1.0 stays open only when it
        // mentions keep-alive.
        var keepAlive = version == "HTTP/1.1" ? !conn.Contains("close") : conn.Contains("keep-alive");
        var target = parts[1];
        var q = target.IndexOf('?');
        var path = q < 0 ? target : target[..q];
        var query = q < 0 ? null : target[(q + 1)..];
        var head = new Head { Method = parts[0], Path = path, Version = version,
                              Headers = headers, KeepAlive = keepAlive, Query = query,
                              BodyStart = idx.Value + CrlfCrlf.Length };

        // Transfer-Encoding is checked before Content-Length, so a chunked request ignores any
        // Content-Length it carries and skips the body size check below.
        if (headers.ContainsKey("transfer-encoding"))
        {
            // chunked only; other transfer-codings are not spoken
            if (headers["transfer-encoding"].ToLowerInvariant() != "chunked")
                return new HttpParseResult.Failure(501, "unsupported transfer-encoding");
            // Only a value equal to chunked, ignoring case, reaches here; a list such as "gzip,
            // chunked" fails with 501.
            parsed = head with { Chunked = true };
            return null;
        }

        if (headers.TryGetValue("content-length", out var cl))
        {
            // AllowLeadingSign lets "+5" through; negative values and values beyond int range
            // fail.
            if (!int.TryParse(cl, System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0)
                return new HttpParseResult.Failure(400, "bad content-length");
            head = head with { Length = n };
        }

        if (head.Length > MaxBodyBytes) return new HttpParseResult.Failure(413, "body too large");
        parsed = head;
        return null;
    }

    /// Bounds the raw wire bytes one chunked request may take, even while no
    /// complete body has been decoded yet.
    private static HttpParseResult? DecodeChunked(byte[] buf, int count, int start,
        HttpParseProgress p, out byte[]? body, out int end)
    {
        // The wire cap counts bytes from the body start and applies only when the body is still
        // unfinished and no other failure occurred.
        var result = DecodeChunkUnits(buf, count, start, p, out body, out end);
        return result == null && body == null && count - start > MaxChunkedWireBytes
            ? new HttpParseResult.Failure(413, "body too large")
            : result;
    }

    private static HttpParseResult? DecodeChunkUnits(byte[] buf, int count, int start,
        HttpParseProgress p, out byte[]? body, out int end)
    {
        body = null;
        end = 0;
        // Resumes from the saved cursor, so chunks decoded in earlier calls are neither re-read
        // nor appended again.
        var pos = p.ChunkPos;
        for (;;)
        {
            if (pos - start > MaxChunkedWireBytes)
                return new HttpParseResult.Failure(413, "body too large");
            if (p.TrailerStart is int trailerStart)
            {
                // All trailer lines share one MaxHeaderBytes allowance, counted from the end of
                // the zero-size chunk line.
                var budget = MaxHeaderBytes - (pos - trailerStart);
                if (budget <= 0) return new HttpParseResult.Failure(431, "trailers too large");
                var term = Find(Crlf, buf, count, pos, budget);
                if (term == null)
                    return count - pos > budget
                        ? new HttpParseResult.Failure(431, "trailers too large")
                        : null;
                // An empty line (CRLF right at pos) ends the trailers and completes the body;
                // other trailer lines are stepped over unread.
                var trailersEnd = term == pos;
                pos = term.Value + Crlf.Length;
                p.ChunkPos = pos;
                if (trailersEnd)
                {
                    body = p.ChunkBody.ToArray();
                    end = pos;
                    return null;
                }
                continue;
            }
            // A chunk size line may search at most 1024 start positions for its CRLF; a longer
            // line fails once more than 1024 bytes past pos have arrived.
            var le = Find(Crlf, buf, count, pos, 1024);
            if (le == null)
                return count - pos > 1024
                    ? new HttpParseResult.Failure(400, "bad chunk size line")
                    : null;
            var size = ChunkSize(buf.AsSpan(pos, le.Value - pos));
            if (size == null) return new HttpParseResult.Failure(400, "bad chunk size");
            var dataStart = le.Value + Crlf.Length;
            if (size == 0)
            {
                pos = dataStart;
                p.ChunkPos = pos;
                p.TrailerStart = pos;
                continue;
            }
            // Checked before the int cast, so a large eight-digit size cannot overflow and the
            // total decoded body stays within MaxBodyBytes.
            if (size > MaxBodyBytes - p.ChunkBody.Count)
                return new HttpParseResult.Failure(413, "body too large");
            var sz = (int)size.Value;
            // Needs the data plus its trailing CRLF; while incomplete the cursor is not advanced,
            // so the chunk is read again whole on the next call.
            if (count - dataStart - Crlf.Length < sz) return null;
            if (buf[dataStart + sz] != 13 || buf[dataStart + sz + 1] != 10)
                return new HttpParseResult.Failure(400, "bad chunk terminator");
            p.ChunkBody.AddRange(buf.AsSpan(dataStart, sz).ToArray());
            pos = dataStart + sz + Crlf.Length;
            p.ChunkPos = pos;
        }
    }

    private static long? ChunkSize(ReadOnlySpan<byte> line)
    {
        // Chunk extensions after ';' are dropped, then spaces and tabs are trimmed; "1a;name=x"
        // yields 26 (1×16 + 10).
        var ext = line.IndexOf((byte)';');
        if (ext >= 0) line = line[..ext];
        while (line.Length > 0 && (line[0] == 32 || line[0] == 9)) line = line[1..];
        while (line.Length > 0 && (line[^1] == 32 || line[^1] == 9)) line = line[..^1];
        if (line.Length == 0 || line.Length > MaxChunkSizeDigits) return null;
        long n = 0;
        foreach (var b in line)
        {
            // Maps ASCII 0-9, a-f and A-F to their hex values; any other byte rejects the line.
            var v = b is >= 48 and <= 57 ? b - 48 :
                    b is >= 97 and <= 102 ? b - 87 :
                    b is >= 65 and <= 70 ? b - 55 : -1;
            if (v < 0) return null;
            n = n * 16 + v;
        }
        return n;
    }

    /// <summary>
    /// Returns the first index at or after from where needle occurs within the first count bytes,
    /// trying at most limit + 1 start positions; for CRLF in a 10-byte buffer searched from 0, the
    /// last start tried is 8.
    /// </summary>
    public static int? Find(byte[] needle, byte[] buf, int count, int from, int limit)
    {
        var last = Math.Min(count - needle.Length, from + limit);
        if (from > last) return null;
        for (var i = Math.Max(0, from); i <= last; i++)
        {
            if (buf[i] != needle[0]) continue;
            var ok = true;
            for (var j = 1; j < needle.Length; j++)
                if (buf[i + j] != needle[j]) { ok = false; break; }
            if (ok) return i;
        }
        return null;
    }

    /// <summary>
    /// Parsed request head: BodyStart is the offset just past the blank line, and Length is the
    /// Content-Length value, 0 when absent or chunked.
    /// </summary>
    public sealed record Head
    {
        public required string Method { get; init; }
        public required string Path { get; init; }
        public required string Version { get; init; }
        public required IReadOnlyDictionary<string, string> Headers { get; init; }
        public bool KeepAlive { get; init; }
        public string? Query { get; init; }
        public int BodyStart { get; init; }
        public bool Chunked { get; init; }
        public int Length { get; init; }
    }
}
