namespace Veltaro.Render;

/// <summary>The 2-letter provider mark: built-ins are fixed (claude-code → "Cc",
/// codex → "Cx"); any other agent takes the first word of its last dotted
/// segment, first letter capitalized, second lowercase.</summary>
public static class ProviderMark
{
    private static readonly Dictionary<string, string> builtIns = new()
    {
        ["claude-code"] = "Cc",
        ["codex"] = "Cx",
        ["zcode"] = "Zc",
        ["antigravity"] = "Ag",
        ["kimi-code"] = "Km",
    };

    public static string Monogram(string agent)
    {
        if (builtIns.TryGetValue(agent, out var known)) return known;
        // Only the part after the last dot counts, so a name like "com.example.my-tool" gives
        // "My".
        var last = agent.Split('.')[^1];
        // Splitting on runs of non-alphanumerics can yield a leading empty piece, so the first
        // non-empty one is taken; a name with no letters or digits gives "".
        var word = System.Text.RegularExpressions.Regex.Split(last, "[^A-Za-z0-9]+").FirstOrDefault(w => w.Length > 0) ?? "";
        // A one-character word gives a one-letter mark.
        return (word.Length > 0 ? word[..1].ToUpperInvariant() : "")
             + (word.Length > 1 ? word[1..2].ToLowerInvariant() : "");
    }
}

/// <summary>Keypad legend ink: done, idle, error, compacting, thinking and
/// waiting labels use TextDim; every other status uses Text.</summary>
public static class KeypadInks
{
    public static uint DetailInk(AgentPalette palette, string status) => status switch
    {
        "done" or "idle" or "error" or "compacting" or "thinking"
            or "waitingPermission" or "waitingQuestion" => palette.TextDim,
        _ => palette.Text,
    };

}
