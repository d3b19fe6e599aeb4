/*
 * Scans a Codex app-server frame byte by byte, without building a tree, to pick out type, method,
 * version, params.conversationId and params.hostId. Consume may be fed a frame in several chunks,
 * since all scanning state lives in fields. A stack of Context entries tracks the key path. Wanted
 * decides which strings are buffered, and Record stores them. Once Valid is false it never turns
 * true again.
 */
using System.Text;
using System.Text.Json;
namespace Veltaro.Sessions;

/// Parses Codex app-server frames just far enough to extract authority fields and reject
/// malformed JSON.
internal sealed class FrameRouteScanner {
	private sealed class Context {
		public bool Object;
		public string? Key;
		public bool ExpectsKey;
		public List<string> Path = new();
	}
	private readonly List<Context> stack = new();
	private readonly List<byte> token = new();
	/// <summary>
	/// scalar marks an unquoted token in progress; collecting means the current string's bytes are
	/// being buffered.
	/// </summary>
	private bool inString, escaped, collecting, stringIsKey, scalar;
	public bool Valid { get; private set; } = true;
	public string? Type { get; private set; }
	public string? Method { get; private set; }
	public int? Version { get; private set; }
	public string? ConversationID { get; private set; }
	public string? HostID { get; private set; }
	/// <summary>
	/// Rebuilt on every read: inside {"params":{ with pending key "hostId" it yields [params,
	/// hostId].
	/// </summary>
	List<string> Path
		=> stack.Count == 0 ? new() : stack[^1].Path is var path && stack[^1].Key is null
																 ? new(path) : new(path) { stack[^1].Key! };

	static bool Is(List<string> path, params string[] expected) => path.SequenceEqual(expected);
	static bool Wanted(List<string> path)
		=> Is(path, "type") || Is(path, "method") || Is(path, "version")
			 || Is(path, "params", "conversationId") || Is(path, "params", "hostId");

	public void Consume(IEnumerable<byte> bytes) {
		foreach (var b in bytes) {
			if (inString) {
				if (collecting) {
					// The buffer holds the full literal, both quotes included, so JsonValue.Parse
					// can unescape it. Past 1024 bytes collection is dropped and the string
					// decodes to null.
					if (token.Count < 1024) token.Add(b);
					else { collecting = false; token.Clear(); }
				}
				// The byte after a backslash is skipped, so an escaped quote does not end the
				// string.
				if (escaped) { escaped = false; continue; }
				if (b == '\\') { escaped = true; continue; }
				if (b != '"') continue;
				inString = false;
				string? decoded = null;
				if (collecting) {
					try { decoded = JsonValue.Parse(token.ToArray()).Str; }
					catch (JsonException) { }
					catch (InvalidOperationException) { }
				}
				if (stringIsKey) {
					if (stack.Count == 0) { Valid = false; continue; }
					stack[^1].Key = decoded;
					stack[^1].ExpectsKey = false;
					if (decoded is null) Valid = false;
				} else {
					Record(decoded, Path);
					FinishValue();
				}
				token.Clear();
				continue;
			}
			if (scalar) {
				// A scalar ends at a comma, closing bracket or whitespace. No continue follows, so
				// that byte then reaches the switch: in "version":7} the brace both ends 7 and
				// pops the object.
				if (b is not ((byte)',' or (byte)'}' or (byte)']') && b > ' ') {
					if (token.Count < 128) token.Add(b);
					continue;
				}
				if (Is(Path, "version")) Version = int.TryParse(
					Encoding.UTF8.GetString(token.ToArray()), global::System.Globalization.NumberStyles.AllowLeadingSign,
					global::System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
				scalar = false;
				token.Clear();
				FinishValue();
			}
			if (b <= ' ') continue;
			switch (b) {
				case (byte)':': continue;
				case (byte)'"':
					inString = true; escaped = false;
					stringIsKey = stack.Count > 0 && stack[^1].Object && stack[^1].ExpectsKey;
					collecting = stringIsKey || Wanted(Path);
					token.Clear();
					if (collecting) token.Add((byte)'"');
					continue;
				case (byte)'{' or (byte)'[':
					if (stack.Count >= 64) { Valid = false; continue; }
					stack.Add(new Context { Object = b == '{', Path = Path, Key = null,
						ExpectsKey = b == '{'
					});
					continue;
				case (byte)'}' or (byte)']':
					if (stack.Count > 0) { stack.RemoveAt(stack.Count - 1); FinishValue(); }
					else Valid = false;
					continue;
				case (byte)',':
					// After a comma an object expects a key again; arrays never do.
					if (stack.Count > 0) { stack[^1].ExpectsKey = stack[^1].Object; }
					continue;
				default:
					scalar = true;
					token.Clear();
					token.Add(b);
					continue;
			}
		}
	}

	void FinishValue() { if (stack.Count > 0) stack[^1].Key = null; }
	void Record(string? value, List<string> path) {
		if (value is null) return;
		if (Is(path, "type")) Type = value;
		else if (Is(path, "method")) Method = value;
		else if (Is(path, "params", "conversationId")) {
			// Two different conversationId values in one frame mark it invalid; type, method and
			// hostId just keep the last value.
			if (ConversationID is not null && ConversationID != value) Valid = false;
			ConversationID = value; //both routing observations must be nonconflicting
		} else if (Is(path, "params", "hostId")) HostID = value;
	}
}
