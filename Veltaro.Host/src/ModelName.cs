using System.Text.RegularExpressions;

namespace Veltaro.Host;

/// <summary>
/// Reduces the model id an agent reports to a name that is safe to send.
///
/// <para>Ids from a known family are kept as they are; anything else is reported as <see cref="Other"/>.</para>
/// </summary>
public static class ModelName
{
    /// <summary>The string reported for every model id outside <see cref="Families"/>.</summary>
    public const string Other = "other";

    /// <summary>The bucket budget for one day's model counts.</summary>
    public const int MaxPerDay = 16;

    /// <summary>
    /// Each pattern is anchored at both ends, so a family prefix inside a longer string does not
    /// match.
    /// </summary>
    private static readonly string[] Families =
    [
        "^claude-(opus|sonnet|haiku)-\\d[a-z0-9.-]{0,20}$",
        "^gpt-\\d[a-z0-9.-]{0,20}$",
        "^o[134](-(mini|pro|preview|high|medium|low))?(-\\d{4}-\\d{2}-\\d{2})?$",
        "^codex-(mini|\\d)[a-z0-9.-]{0,20}$",
        "^glm-\\d[a-z0-9.-]{0,16}$",
        "^gemini-\\d[a-z0-9.-]{0,20}$",
        "^qwen\\d[a-z0-9.:-]{0,24}$",
        "^deepseek-(v\\d|r\\d|chat|coder)[a-z0-9.-]{0,16}$",
        "^kimi-k\\d[a-z0-9.-]{0,16}$",
        "^grok-\\d[a-z0-9.-]{0,16}$",
    ];

    // Compiled once: Normalize screens every distinct name any tool hands over.
    private static readonly Regex[] FamilyPatterns = [.. Families.Select(pattern => new Regex(pattern, RegexOptions.CultureInvariant))];

    // Lowercase letters, digit, dot, colon, hyphen — no quote, no backslash, no control character.
    private static readonly HashSet<char> Allowed = [.. "abcdefghijklmnopqrstuvwxyz0123456789._:-"];

    /// <summary>
    /// Whether the server would keep this value: <see cref="Other"/>, or a name of 2 to 48 allowed characters
    /// that matches one of the <see cref="Families"/>.
    /// </summary>
    public static bool IsAcceptable(string s) =>
        s == Other || (s.Length is >= 2 and <= 48 && s.All(Allowed.Contains)
            && Array.Exists(FamilyPatterns, regex => regex.IsMatch(s)));

    /// <summary>
    /// The agent's string for the current model, reduced to what is safe to send — or <c>null</c> when there is no model to report.
    ///
    /// <para>Some tools append a context-window marker after the id in square brackets (Claude Code's
    /// <c>claude-opus-4-6[1m]</c>, the 1M window). The marker is not a model and would file the same day under a
    /// second bucket, so everything from the last <c>[</c> is cut.</para>
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Empty is an absence, not a model name.
        var trimmed = (raw ?? "").Trim();
        // Null, empty and whitespace-only input all return null rather than Other.
        if (trimmed.Length == 0) return null;

        // Lowercasing first lets "Claude-Opus-4" match the lowercase-only patterns and Allowed
        // set.
        var s = trimmed.ToLowerInvariant();
        // Only a trailing marker is cut: "claude-opus-4-6[1m]" becomes "claude-opus-4-6", while a
        // bracket in the middle is left to fail the character check.
        if (s.EndsWith(']'))
        {
            var bracket = s.LastIndexOf('[');
            // A "]" with no "[" leaves the string whole, and it then reports as Other.
            if (bracket >= 0) s = s[..bracket];
        }
        // Anything that fails the length, character or family test collapses to the single Other
        // bucket, which keeps the distinct values per day bounded.
        return IsAcceptable(s) ? s : Other;
    }
}
