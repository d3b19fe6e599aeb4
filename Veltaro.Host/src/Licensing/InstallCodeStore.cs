using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;

public sealed partial class InstallCodeStore
{
    /// <summary>
    /// The stored claim state, or null when there is none. A reparse point, unreadable or corrupt
    /// file, or a code outside the grammar reads as null, which fails closed to a new request code.
    /// </summary>
    public InstallClaimState? Read()
    {
        try
        {
            if (!File.Exists(ClaimPath) || (File.GetAttributes(ClaimPath) & FileAttributes.ReparsePoint) != 0) return null;
            if (JsonNode.Parse(File.ReadAllText(ClaimPath)) is not JsonObject root
                || root["code"] is not JsonValue code || !code.TryGetValue<string>(out var text) || !InstallCode.IsValid(text)
                || root["claimed"] is not JsonValue claimed || !claimed.TryGetValue<bool>(out var isClaimed)) return null;
            return new InstallClaimState(text, isClaimed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
