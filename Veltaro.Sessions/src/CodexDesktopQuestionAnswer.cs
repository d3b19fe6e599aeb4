/*
 * Holds validated single-choice questions and a SHA-256 digest of the raw request, and turns
 * chosen option indexes back into an answer JSON object. CodexQuestionText.ParseRequest builds it
 * through Make, and From is a shortcut over that parse. String and Flag are helpers the parser
 * uses to read ids and boolean flags.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Veltaro.Sessions;
public sealed record CodexDesktopQuestionAnswer {
	public required IReadOnlyList<Question> Questions { get; init; }
	public required string Digest { get; init; }
	/// <summary>
	/// Equality and hashing rest on the digest plus the ordered id/label pairs.
	/// </summary>
	public bool Equals(CodexDesktopQuestionAnswer? o) => o is not null && Digest == o.Digest &&
		Questions.SequenceEqual(o.Questions);
	public override int GetHashCode() => Digest.GetHashCode();
	public static CodexDesktopQuestionAnswer? From(JsonValue? raw)
		=> CodexQuestionText.ParseRequest(raw)?.Answer;
	public static CodexDesktopQuestionAnswer? Make(IReadOnlyList<QuestionSpec> questions,
			IReadOnlyList<string> ids, JsonValue raw) {
		if (questions.Count != ids.Count) return null;
		// The digest covers the re-encoded JSON; an encoding over 32768 UTF-8 bytes yields no
		// answer.
		var data = Encoding.UTF8.GetBytes(raw.Encoded());
		if (data.Length > 32768) return null;
		return new() { Questions = ids.Zip(questions).Select(i => new Question(i.First, i.Second.Options.Select(o => o.Label.Trim()).ToList())).ToList(),
				Digest = Hash(data) };
	}
	public sealed record Question(string Id, IReadOnlyList<string> Labels) {
		public bool Equals(Question? o) => o is not null && Id == o.Id && Labels.SequenceEqual(o.Labels);
		public override int GetHashCode() => HashCode.Combine(Id, Labels.Count);
	}
	/// <summary>
	/// Needs exactly one index per question. For example, labels [Yes, No] with selection [1] give
	/// {"answers":{id:{"answers":["No"]}}}. Any count or range miss returns null.
	/// </summary>
	public JsonValue? Response(IReadOnlyList<IReadOnlyList<int>> selections) {
		if (selections.Count != Questions.Count) return null;
		var result = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
		for (var i = 0; i < Questions.Count; i++) {
			var chosen = selections[i];
			if (chosen.Count != 1 || chosen[0] is < 0 || chosen[0] >= Questions[i].Labels.Count) return null;
			result[Questions[i].Id] = JsonValue.Object(new (string, JsonValue)[] {
				("answers", JsonValue.Array(new[] { JsonValue.String(Questions[i].Labels[chosen[0]]) })) });
		}
		return JsonValue.Object(new (string, JsonValue)[] { ("answers", JsonValue.Object(result)) });
	}
	public static string? String(JsonValue? raw, int limit)
		=> raw?.Str is { Length: > 0 } s && Encoding.UTF8.GetByteCount(s) <= limit ? s : null;
	/// <summary>
	/// An absent value counts as false; otherwise the result is whatever BoolValue gives.
	/// </summary>
	public static bool? Flag(JsonValue? raw) => raw is null ? false : raw.BoolValue;
	internal static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
