/*
 * Validates an untrusted question array into QuestionSpec objects. When every question fits the
 * single-choice shape, it also produces a CodexDesktopQuestionAnswer. A structural or size
 * violation rejects the whole array, while failing the stricter answerability checks only drops
 * the Answer.
 */
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>Untrusted item/tool/requestUserInput parser.</summary>
public static class CodexQuestionText {
	public static IReadOnlyList<QuestionSpec> Parse(JsonValue? value)
		=> ParseRequest(value)?.Questions ?? Array.Empty<QuestionSpec>();

	public static Parsed? ParseRequest(JsonValue? value) {
		var questions = value?.Arr;
		// Accepts only an array of one to four objects.
		if (questions is null || questions.Any(q => q.Tag != JsonValue.TagKind.Object) ||
				questions.Length is < 1 or > 4) return null;
		var result = new List<QuestionSpec>();
		var ids = new List<string>();
		var all = true;
		var seen = new HashSet<string>(StringComparer.Ordinal);
		foreach (var q in questions) {
			var text = Bounded(q["question"], 400, required: true);
			var header = Bounded(q["header"], 40);
			if (text is null || header is null) return null;
			JsonValue[] options;
			var rawOptions = q["options"];
			// Missing or JSON-null options give a question with no choices. A non-array, a
			// non-object entry or more than four entries rejects the request.
			if (rawOptions is null || rawOptions.Tag == JsonValue.TagKind.Null) options = Array.Empty<JsonValue>();
			else if (rawOptions.Arr is { } o && o.All(v => v.Tag == JsonValue.TagKind.Object) && o.Length <= 4) options = o;
			else return null;
			var parsed = new List<QuestionOption>();
			foreach (var item in options) {
				var label = Bounded(item["label"], 80, required: true);
				var description = Bounded(item["description"], 200);
				if (label is null || description is null) return null;
				parsed.Add(new QuestionOption(label, description));
			}
			var id = CodexDesktopQuestionAnswer.String(q["id"], 256);
			// A missing, empty, over-long or repeated id keeps parsing going but clears all, so no
			// Answer is produced.
			if (id is not null && seen.Add(id)) ids.Add(id);
			else all = false;
			var labels = parsed.Select(o => o.Label.Trim()).ToList();
			// Answerable questions need 2–4 options, with isSecret and multiSelect absent or false
			// and isOther absent or boolean. Their labels must also be unique after trimming,
			// matching the trimmed labels Make stores.
			all = all && parsed.Count is >= 2 and <= 4 &&
						CodexDesktopQuestionAnswer.Flag(q["isSecret"]) == false &&
						CodexDesktopQuestionAnswer.Flag(q["multiSelect"]) == false &&
						CodexDesktopQuestionAnswer.Flag(q["isOther"]) is not null &&
						labels.Distinct(StringComparer.Ordinal).Count() == labels.Count;
			result.Add(new QuestionSpec { Text = text, Header = header,
				Options = parsed });
		}
		return new(result, all ? CodexDesktopQuestionAnswer.Make(result, ids, value) : null);
	}

	internal static string? Bounded(JsonValue? v, int limit, bool required = false) {
		// Optional fields default to an empty string; required ones must also be non-blank after
		// trimming.
		if (v is null || v.Tag == JsonValue.TagKind.Null) return required ? null : "";
		var s = v.Str;
		return s is null || Encoding.UTF8.GetByteCount(s) > limit ||
		       (required && s.Trim().Length == 0) ? null : s;
	}
	public sealed record Parsed(IReadOnlyList<QuestionSpec> Questions, CodexDesktopQuestionAnswer? Answer);
}
