/*
 * Turns a session's pending request, either a tool approval or a set of multiple-choice questions,
 * from a parsed JSON body into an AdapterRequest. Every rule violation throws AdapterFailure with
 * status 422 and the key path of the offending field. A question request can be fingerprinted:
 * SwiftJson writes a compact, fixed-key-order JSON of its specs, and Digest caches the lowercase
 * hex SHA-256 of that text. The file also holds small HTTP request and response records;
 * HttpResponse turns itself into raw wire bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions;

public sealed class AdapterRequest
{
    public required string Id { get; init; }
    public required RequestContent Content { get; init; }
    /// <summary>
    /// Each new instance gets its own uppercase GUID after "adapter:"; Clone passes the value on,
    /// so a clone keeps its source's ID.
    /// </summary>
    public string CorrelationID { get; init; } = $"adapter:{Guid.NewGuid().ToString().ToUpperInvariant()}";
    /// <summary>
    /// Parse leaves this at Dates.DistantPast; Expiry is always this value plus MaxAge.
    /// </summary>
    public DateTimeOffset RequestedAt { get; set; }
    public bool Decided { get; set; }

    /// <summary>Live requests expire: 120 s approval / 600 s question.</summary>
    public double MaxAge
    {
        get
        {
            // Only Approval gets 120 seconds; Question, and any other content, gets 600.
            return Content is RequestContent.Approval ? 120 : 600;
        }
    }

    /// <summary>
    /// For example, an approval requested at 10:00:00 expires at 10:02:00.
    /// </summary>
    public DateTimeOffset Expiry => RequestedAt.AddSeconds(MaxAge);

    /// <summary>
    /// An approval yields an empty list, so its Digest is the hash of "[]".
    /// </summary>
    public IReadOnlyList<QuestionSpec> QuestionSpecs
    {
        get
        {
            if (Content is not RequestContent.Question question)
            {
                return Array.Empty<QuestionSpec>();
            }
            return question.Specs;
        }
    }

    /// <summary>
    /// Filled on the first read of Digest and reused after that; Content is init-only, so it cannot
    /// be replaced once the cache is set.
    /// </summary>
    string? digest;

    /// <summary>Lowercase hex of SHA256 over the Swift-contract JSON
    /// projection ({"header","multiSelect","options","text"}; array order
    /// preserved; option keys sorted; "/" escaped as "\/"; no
    /// whitespace).</summary>
    public string Digest
    {
        // Convert.ToHexString returns uppercase hex, so the result is lowercased to give the
        // documented form.
        get => digest ?? (digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SwiftJson(QuestionSpecs)))).ToLowerInvariant());
    }

    /// <summary>
    /// The cached digest is not copied, so a clone computes it again on first read; Content is
    /// shared by reference.
    /// </summary>
    public AdapterRequest Clone()
    {
        return new AdapterRequest
        {
            Id = Id,
            Content = Content,
            CorrelationID = CorrelationID,
            RequestedAt = RequestedAt,
            Decided = Decided,
        };
    }

    /// <summary>
    /// Keys are written in a fixed alphabetical order: header, multiSelect, options, text, and
    /// description before label inside each option. One question with header "H", no multi-select,
    /// options "A" and "B" with empty descriptions, and text "Q?" gives
    /// [{"header":"H","multiSelect":false,"options":[{"description":"","label":"A"},{"description":"","label":"B"}],"text":"Q?"}].
    /// </summary>
    internal static string SwiftJson(IReadOnlyList<QuestionSpec> specs)
    {
        StringBuilder builder = new("[");
        for (int i = 0; i < specs.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }
            QuestionSpec question = specs[i];
            builder.Append("{\"header\":").Append(SwiftString(question.Header));
            builder.Append(",\"multiSelect\":").Append(question.MultiSelect ? "true" : "false");
            builder.Append(",\"options\":[");
            for (int j = 0; j < question.Options.Count; j++)
            {
                if (j > 0)
                {
                    builder.Append(',');
                }
                QuestionOption option = question.Options[j];
                builder.Append("{\"description\":").Append(SwiftString(option.Description)).Append(",\"label\":").Append(SwiftString(option.Label)).Append('}');
            }
            builder.Append("],\"text\":").Append(SwiftString(question.Text)).Append('}');
        }
        return builder.Append(']').ToString();
    }

    /// <summary>
    /// Quotes the string and escapes double quote, backslash and slash, plus the named control
    /// characters. Other characters, including non-ASCII, are copied unchanged, and Digest later
    /// encodes them as UTF-8. For example, a/b becomes "a\/b".
    /// </summary>
    internal static string SwiftString(string s)
    {
        StringBuilder builder = new("\"");
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '/': builder.Append("\\/"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                default:
                    if (ch < 32)
                    {
                        builder.Append($"\\u{(int)ch:x4}");
                    }
                    else
                    {
                        builder.Append(ch);
                    }
                    break;
            }
        }
        return builder.Append('"').ToString();
    }

    public abstract record RequestContent
    {
        public sealed record Approval(string Tool, string Summary) : RequestContent;

        public sealed record Question(IReadOnlyList<QuestionSpec> Specs) : RequestContent
        {
            /// <summary>
            /// Compares the specs element by element in order, so two lists with different
            /// instances but equal contents count as equal.
            /// </summary>
            public bool Equals(Question? other)
            {
                return other is not null && Specs.SequenceEqual(other.Specs);
            }

            /// <summary>
            /// Using only the count keeps the hash consistent with Equals, because equal sequences
            /// always have equal lengths.
            /// </summary>
            public override int GetHashCode()
            {
                return Specs.Count;
            }
        }
    }

    /// <summary>
    /// Returns (false, null) when neither key is present, (true, null) when a key is present but
    /// only as JSON null, and (true, request) for a valid request. Any invalid input throws.
    /// </summary>
    public static (bool Valid, AdapterRequest? Request) Parse(IReadOnlyDictionary<string, JsonValue> body, string prefix)
    {
        // A key set to JSON null counts as absent here.
        string[] present = new[] { "approval", "question" }.Where(key => body.TryGetValue(key, out JsonValue? value) && value.Tag != JsonValue.TagKind.Null).ToArray();
        if (present.Length > 1)
        {
            throw new AdapterFailure(422, "invalid_field", "one pending request per session", $"{prefix}approval");
        }
        if (present.Length == 0)
        {
            // For example, {} gives (false, null) and {"question": null} gives (true, null).
            return (body.ContainsKey("approval") || body.ContainsKey("question"), null);
        }
        string kind = present[0];
        string keyPath = prefix + kind;
        IReadOnlyDictionary<string, JsonValue>? dictionary = body[kind].Obj;
        string? id = dictionary is null ? null : AdapterFields.String(dictionary.GetValueOrDefault("id"), keyPath + ".id", 1, 128, true);
        // A non-object value and a missing id both give the same error at the request's own key
        // path.
        if (dictionary is null || id is null)
        {
            throw new AdapterFailure(422, "invalid_field", "request must be an object with id", keyPath);
        }
        // The stored Id is the value returned by this check, not the raw id string.
        string canonicalID = ExternalAdapterSource.SessionIDCheck(id, keyPath + ".id");
        if (kind == "approval")
        {
            string tool = AdapterFields.Text(dictionary.GetValueOrDefault("toolName"), keyPath + ".toolName", 1, 80, true)!;
            // Tool names in InteractiveTools are refused as approvals; they must arrive as a
            // question.
            if (InteractiveTools.Contains(tool))
            {
                throw new AdapterFailure(422, "invalid_field", "interactive tools must use question", keyPath + ".toolName");
            }
            string summary = AdapterFields.Text(dictionary.GetValueOrDefault("commandSummary"), keyPath + ".commandSummary", 1, 512, true)!;
            return (true, new AdapterRequest { Id = canonicalID, Content = new RequestContent.Approval(tool, summary), RequestedAt = Dates.DistantPast });
        }
        JsonValue[]? questionsValue = dictionary.GetValueOrDefault("questions")?.Arr;
        // The question count must be 1 to 4, so an empty array or five questions are rejected.
        if (questionsValue is null || questionsValue.Length < 1 || questionsValue.Length > 4)
        {
            throw new AdapterFailure(422, "invalid_field", "1...4 questions required", keyPath + ".questions");
        }
        List<QuestionSpec> specs = new();
        for (int index = 0; index < questionsValue.Length; index++)
        {
            string questionPath = $"{keyPath}.questions[{index}]";
            IReadOnlyDictionary<string, JsonValue>? question = questionsValue[index].Obj;
            JsonValue[]? optionsValue = question?.GetValueOrDefault("options")?.Arr;
            // A question that is not an object gets the same error as one with fewer than 2 or
            // more than 4 options.
            if (question is null || optionsValue is null || optionsValue.Length < 2 || optionsValue.Length > 4)
            {
                throw new AdapterFailure(422, "invalid_field", "question requires 2...4 options", questionPath);
            }
            string text = AdapterFields.Text(question.GetValueOrDefault("text"), questionPath + ".text", 1, 1024, true)!;
            // The header is optional, may be empty and is at most 12 long; an absent header is
            // stored as "".
            string header = AdapterFields.Text(question.GetValueOrDefault("header"), questionPath + ".header", 0, 12, false) ?? "";
            bool multiSelect = AdapterFields.Bool(question.GetValueOrDefault("multiSelect"), questionPath + ".multiSelect") ?? false;
            List<QuestionOption> options = new();
            for (int optionIndex = 0; optionIndex < optionsValue.Length; optionIndex++)
            {
                string optionPath = $"{questionPath}.options[{optionIndex}]";
                IReadOnlyDictionary<string, JsonValue>? option = optionsValue[optionIndex].Obj;
                if (option is null)
                {
                    throw new AdapterFailure(422, "invalid_field", "option must be an object", optionPath);
                }
                options.Add(new QuestionOption(AdapterFields.Text(option.GetValueOrDefault("label"), optionPath + ".label", 1, 120, true)!, AdapterFields.Text(option.GetValueOrDefault("description"), optionPath + ".description", 0, 512, false) ?? ""));
            }
            // Labels are compared with default string equality, which is case-sensitive.
            // ["Yes","Yes"] has 1 distinct label against 2 options and is rejected, while "Yes"
            // and "yes" are both allowed.
            if (options.Select(s => s.Label).Distinct().Count() != options.Count)
            {
                throw new AdapterFailure(422, "invalid_field", "option labels must be unique", questionPath);
            }
            specs.Add(new QuestionSpec { Text = text, Header = header, MultiSelect = multiSelect, Options = options });
        }
        return (true, new AdapterRequest { Id = canonicalID, Content = new RequestContent.Question(specs), RequestedAt = Dates.DistantPast });
    }
}

/// <summary>
/// Version defaults to HTTP/1.1 and Body defaults to an empty array.
/// </summary>
public sealed record HttpRequest
{
    public required string Method { get; init; }
    public required string Path { get; init; }
    public string Version { get; init; } = "HTTP/1.1";
    public required IReadOnlyDictionary<string, string> Headers { get; init; }
    public byte[] Body { get; init; } = Array.Empty<byte>();
    public bool KeepAlive { get; init; }

    public string? Query { get; init; }
}

public sealed record HttpResponse(int Status, string Body = "", int? RetryAfter = null)
{
    /// <summary>
    /// Content-Type is sent only for a non-empty body. Content-Length counts UTF-8 bytes, not
    /// characters, so a body of "é" sends 2. Passing close adds a Connection: close header.
    /// </summary>
    public byte[] Serialized(bool close)
    {
        byte[] data = Encoding.UTF8.GetBytes(Body);
        StringBuilder head = new($"HTTP/1.1 {Status} {Reason(Status)}\r\n");
        if (data.Length > 0)
        {
            head.Append("Content-Type: application/json\r\n");
        }
        head.Append($"Content-Length: {data.Length}\r\n");
        if (RetryAfter is int retryAfter)
        {
            head.Append($"Retry-After: {retryAfter}\r\n");
        }
        if (close)
        {
            head.Append("Connection: close\r\n");
        }
        head.Append("\r\n");
        return Encoding.UTF8.GetBytes(head.ToString()).Concat(data).ToArray();
    }

    public static string Reason(int status)
    {
        // Any status not in this table gets the reason "Error".
        return status switch
        {
            200 => "OK",
            201 => "Created",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            409 => "Conflict",
            411 => "Length Required",
            413 => "Payload Too Large",
            415 => "Unsupported Media Type",
            422 => "Unprocessable Content",
            429 => "Too Many Requests",
            500 => "Internal Server Error",
            431 => "Request Header Fields Too Large",
            501 => "Not Implemented",
            503 => "Service Unavailable",
            504 => "Gateway Timeout",
            505 => "HTTP Version Not Supported",
            _ => "Error",
        };
    }

    /// <summary>
    /// A single shared instance; the record is immutable, so it can be reused for every response.
    /// </summary>
    public static readonly HttpResponse NotFound = new(404, "{\"error\":\"not found\"}");
}
