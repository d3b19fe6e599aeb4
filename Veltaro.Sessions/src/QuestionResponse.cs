/*
 * Decodes question items and their answer options from JSON, dropping any item that does not fit
 * the expected shape. KimiQuestionItem.Decode requires an id, question text and an options array.
 * It decodes each option through KimiQuestionOption.Decode and rejects the whole item if any
 * option fails, the option count falls outside 2 to 4, or option IDs repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Veltaro.Sessions;

public sealed record KimiQuestionOption(string ID, string Label, string? Description = null)
{
    internal static KimiQuestionOption? Decode(JsonElement element)
    {
        var id = KimiSnapshotResponse.Text(element, "id");
        var label = KimiSnapshotResponse.Text(element, "label");
        return string.IsNullOrEmpty(id) || string.IsNullOrEmpty(label)
            ? null
            : new KimiQuestionOption(id, label, KimiSnapshotResponse.Text(element, "description"));
    }
}

public sealed record KimiQuestionItem(
    string ID,
    string Question,
    string? Header = null,
    string? Body = null,
    IReadOnlyList<KimiQuestionOption>? Options = null,
    bool? MultiSelect = null,
    bool? AllowOther = null)
{
    /// <summary>
    /// A null Options argument becomes an empty list, so readers never need to check it for null.
    /// </summary>
    public IReadOnlyList<KimiQuestionOption> Options { get; } = Options ?? Array.Empty<KimiQuestionOption>();

    internal static KimiQuestionItem? Decode(JsonElement element)
    {
        var id = KimiSnapshotResponse.Text(element, "id");
        var question = KimiSnapshotResponse.Text(element, "question");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(question) ||
            !element.TryGetProperty("options", out var optionsValue) ||
            optionsValue.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var options = new List<KimiQuestionOption>();
        foreach (var value in optionsValue.EnumerateArray())
        {
            if (KimiQuestionOption.Decode(value) is not { } option)
            {
                return null;
            }
            options.Add(option);
        }
        // For example, three options with IDs a, b and a give only two distinct IDs, so the item
        // is rejected. IDs compare ordinally, so A and a count as different.
        if (options.Count is < 2 or > 4 ||
                 options.Select(o => o.ID).Distinct(StringComparer.Ordinal).Count() != options.Count)
        {
            return null;
        }
        // Only a JSON true or false sets MultiSelect; a missing key or any other kind leaves it
        // null.
        var multiSelect = element.TryGetProperty("multi_select", out var multi) &&
                          multi.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? multi.GetBoolean()
            : (bool?)null;
        // AllowOther is always false for decoded items, whatever the JSON holds.
        return new KimiQuestionItem(
            id,
            question,
            KimiSnapshotResponse.Text(element, "header"),
            KimiSnapshotResponse.Text(element, "body"),
            options,
            multiSelect,
            false);
    }
}
