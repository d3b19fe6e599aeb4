/*
 * Parses a protocol-buffers wire-format blob stored in a database row into a checked set of one to
 * four multiple-choice questions, and later builds a UTF-8 JSON reply from the option indexes a
 * caller picks. The database overload of Read opens the blob and passes its byte callbacks to the
 * second Read, which walks nested messages through the private Reader. Every structural mismatch
 * inside the parse throws InvalidWire, which is caught and turned into a null result. A successful
 * parse yields an instance whose Digest is the lowercase SHA-256 hex of a JSON rendering of the
 * parsed content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions;

public sealed class AntigravityQuestion : IEquatable<AntigravityQuestion>
{
    public required string ConversationID { init; get; }
    public required string TrajectoryID { init; get; }
    public required int StepIndex { init; get; }
    public required string ExecutionID { init; get; }
    public required IReadOnlyList<QuestionSpec> Questions { init; get; }
    /// <summary>
    /// Runs parallel to Questions: OptionIDs[i][j] is the id of Questions[i].Options[j], because
    /// Read fills both lists in the same loop.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<string>> OptionIDs { init; get; }
    public required string Digest { init; get; }

    public string Identity => $"antigravity:{ConversationID}:{TrajectoryID}:{StepIndex}:{ExecutionID}";

    /// <summary>
    /// Returns null unless there is one pick list per question and each list is non-empty, free of
    /// duplicates, holds exactly one index for a single-select question, and stays within the
    /// option range. For example, with three options single-select, [2] selects OptionIDs[q][2],
    /// while [0,0] or [3] give null.
    /// </summary>
    public byte[]? Response(IReadOnlyList<IReadOnlyList<int>> picks)
    {
        if (picks.Count != Questions.Count) return null;
        List<JsonValue> responses = [];
        for (int question = 0; question < Questions.Count; question++)
        {
            QuestionSpec q = Questions[question];
            IReadOnlyList<int> chosen = picks[question];
            if (chosen.Count == 0 || chosen.Distinct().Count() != chosen.Count ||
                !q.MultiSelect && chosen.Count != 1 ||
                chosen.Any(p => p < 0 || p >= q.Options.Count)) return null;
            responses.Add(JsonValue.Object(
                ("question", JsonValue.String(q.Text)),
                ("options", JsonValue.Array([.. OptionIDs[question].Zip(q.Options, (id, option) => JsonValue.Object(("id", JsonValue.String(id)), ("text", JsonValue.String(option.Label))))])),
                ("isMultiSelect", JsonValue.Bool(q.MultiSelect)),
                ("selectedOptionIds", JsonValue.Array([.. chosen.Select(p => JsonValue.String(OptionIDs[question][p]))])),
                ("writeInResponse", JsonValue.String("")),
                ("skipped", JsonValue.Bool(false))
            ));
        }
        JsonValue response = JsonValue.Object(
            ("cascadeId", JsonValue.String(ConversationID)),
            ("interaction", JsonValue.Object(
                ("trajectoryId", JsonValue.String(TrajectoryID)),
                ("stepIndex", JsonValue.Number(StepIndex)),
                ("askQuestion", JsonValue.Object(
                    ("responses", JsonValue.Array([.. responses])),
                    ("cancelled", JsonValue.Bool(false))
                ))
            ))
        );
        return Encoding.UTF8.GetBytes(response.Encoded());
    }

    /// <summary>
    /// The result stays null unless WithBlob invokes the callback and the parse succeeds.
    /// </summary>
    public static AntigravityQuestion? Read(SqliteReadOnly db, long rowID, string conversationID)
    {
        AntigravityQuestion? value = null;
        db.WithBlob("conversation_summaries", "raw_summary", rowID, blob =>
            value = Read(conversationID, blob.Length, blob.ReadByte, blob.ReadRange));
        return value;
    }

    public static AntigravityQuestion? Read(string conversationID, int byteCount,
        Func<int, byte?> readByte, Func<int, int, byte[]?> readRange)
    {
        // Rejects a conversation ID that is not a UUID, and rejects blobs that are empty or over
        // 1,048,576 bytes, before any byte is read.
        if (HookPayload.UuidValue(JsonValue.String(conversationID)) is null || byteCount <= 0 || byteCount > 1_048_576) return null;
        Reader reader = new(readByte, readRange);
        try
        {
            List<Field> root = reader.Fields(0, byteCount);
            // Root tag 8 must occur exactly once, be length-delimited and be at most 32,768 bytes
            // long.
            List<Field> answers = root.Where(f => f.Tag == 8).ToList();
            if (answers.Count != 1 || answers[0].Wire != 2 || answers[0].Length > 32_768) return null;
            List<Field> question = reader.Fields(answers[0].Start, answers[0].End);
            ulong step = reader.Integer(question, 2, 0);
            // The step defaults to 0 when absent and must fit in an int, because StepIndex is cast
            // from it.
            if (step > int.MaxValue) return null;
            List<Field> metadata = reader.Fields(reader.Range(question, 1));
            ulong schema = reader.Integer(metadata, 1);
            // Accepts only schema 132 or 138, requires metadata tag 4 to equal 9, and rejects any
            // metadata carrying tag 147.
            if ((schema != 132 && schema != 138) || reader.Integer(metadata, 4) != 9 ||
                metadata.Any(f => f.Tag == 147)) return null;
            List<Field> execution = reader.Fields(reader.Range(metadata, 5));
            string executionID = reader.String(execution, 12, 128);
            if (HookPayload.UuidValue(JsonValue.String(executionID)) is null) return null;
            List<Field> trajectory = reader.Fields(reader.Range(execution, 20));
            string trajectoryID = reader.String(trajectory, 1, 128);
            // Cross-checks the nested copies: the trajectory ID must match root tag 4, the
            // trajectory tag 4 must equal the caller's conversation ID, and the trajectory step
            // (default 0) must equal the question step.
            if (HookPayload.UuidValue(JsonValue.String(trajectoryID)) is null ||
                reader.String(root, 4, 128) != trajectoryID ||
                reader.String(trajectory, 4, 128) != conversationID ||
                reader.Integer(trajectory, 2, 0) != step) return null;
            List<Field> ask = reader.Fields(reader.Range(metadata, 56));
            if (ask.Count != 1 || ask[0].Tag != 22) return null;
            List<Field> container = reader.Fields(reader.Range(ask, 22));
            List<Field>? parallel;
            // Under schema 132 the questions are compared against themselves, and tag 140 must
            // still be a single length-delimited field because Range throws otherwise, even though
            // its range is discarded. Under 138 tag 140 must be absent and the parallel copy comes
            // from tag 154.
            if (schema == 132)
            {
                reader.Range(metadata, 140);
                if (metadata.Any(f => f.Tag == 154)) return null;
                parallel = container;
            }
            else
            {
                if (metadata.Any(f => f.Tag == 140)) return null;
                parallel = reader.Fields(reader.Range(metadata, 154));
            }
            List<Field> old = container.Where(f => f.Tag == 1).ToList();
            List<Field> current = parallel.Where(f => f.Tag == 1).ToList();
            // Both lists must hold 1 to 4 entries, must match in count, and must contain only
            // tag-1 fields.
            if (old.Count is < 1 or > 4 || old.Count != current.Count ||
                container.Count != old.Count || parallel.Count != current.Count)
                return null;
            List<QuestionSpec> questions = [];
            List<IReadOnlyList<string>> identifiers = [];
            for (int index = 0; index < old.Count; index++)
            {
                Field q = old[index], c = current[index];
                if (q.Wire != 2 || c.Wire != 2) return null;
                List<Field> query = reader.Fields(q.Start, q.End), choice = reader.Fields(c.Start, c.End);
                string text = reader.String(query, 1, 400);
                ulong multi = reader.Integer(query, 3, 0);
                // The multi-select flag must be 0 or 1, tag 6 must be 0 when present, and only
                // tags 1, 2, 3 and 6 may appear.
                if (multi > 1 || reader.Integer(query, 6, 0) != 0 ||
                    query.Any(f => f.Tag is 4 or 5) ||
                    !query.All(f => f.Tag is 1 or 2 or 3 or 6)) return null;
                List<Field> optionFields = [.. query.Where(f => f.Tag == 2)];
                if (optionFields.Count is < 2 or > 4) return null;
                List<QuestionOption> options = [];
                List<string> ids = [];
                foreach (Field f in optionFields)
                {
                    if (f.Wire != 2) return null;
                    List<Field> fields = reader.Fields(f.Start, f.End);
                    // Exactly two fields are allowed, and String's Range call needs one tag 1 (id,
                    // up to 128 bytes) and one tag 2 (label, up to 80 bytes), so two fields with
                    // the same tag also fail.
                    if (fields.Count != 2) return null;
                    ids.Add(reader.String(fields, 1, 128));
                    options.Add(new(reader.String(fields, 2, 80), ""));
                }
                // Duplicate ids are rejected by ordinal comparison, so the lookup of selected ids
                // in Response stays unambiguous.
                if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count) return null;
                byte[]? a = readRange(q.Start, q.Length), b = readRange(c.Start, c.Length);
                // The raw bytes of each question must equal its parallel copy byte for byte, and
                // the parallel entry must not be empty.
                if (a is null || b is null || !a.AsSpan().SequenceEqual(b) || choice.Count == 0) return null;
                questions.Add(new() { Text = text, MultiSelect = multi == 1, Options = options });
                identifiers.Add(ids);
            }
            // The conversation ID is left out of the digest input; it enters equality only through
            // its own comparison.
            JsonValue output = JsonValue.Object(
                ("trajectory", JsonValue.String(trajectoryID)),
                ("step", JsonValue.Number(step)),
                ("execution", JsonValue.String(executionID)),
                ("questions", JsonValue.Array([.. questions.Select(question => JsonValue.Object(
                    ("text", JsonValue.String(question.Text)),
                    ("header", JsonValue.String(question.Header)),
                    ("multiSelect", JsonValue.Bool(question.MultiSelect)),
                    ("options", JsonValue.Array([.. question.Options.Select(option =>
                        JsonValue.Object(("label", JsonValue.String(option.Label)), ("description", JsonValue.String(option.Description)))
                    )]))
                ))])),
                ("ids", JsonValue.Array([.. identifiers.Select(values => JsonValue.Array([.. values.Select(JsonValue.String)]))]))
            );
            return new()
            {
                ConversationID = conversationID,
                TrajectoryID = trajectoryID,
                StepIndex = (int)step,
                ExecutionID = executionID,
                Questions = questions,
                OptionIDs = identifiers,
                Digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(output.Encoded()))).ToLowerInvariant()
            };
        }
        catch (InvalidWire)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares every stored member, including questions and option-id lists element by element.
    /// </summary>
    public bool Equals(AntigravityQuestion? other) =>
        other is not null && ConversationID == other.ConversationID &&
        TrajectoryID == other.TrajectoryID && StepIndex == other.StepIndex &&
        ExecutionID == other.ExecutionID && Questions.SequenceEqual(other.Questions) &&
        Digest == other.Digest && OptionIDs.Count == other.OptionIDs.Count &&
        OptionIDs.Zip(other.OptionIDs).All(p => p.First.SequenceEqual(p.Second));

    public override bool Equals(object? obj) => Equals(obj as AntigravityQuestion);

    /// <summary>
    /// Hashes a subset of the members Equals compares, so equal instances hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ConversationID, StepIndex, Digest);

    private sealed class InvalidWire : Exception;

    /// <summary>
    /// Varint fields (wire 0) carry Value and leave Start and End at 0; other fields have a null
    /// Value, and Start and End bound their payload in the blob.
    /// </summary>
    private readonly record struct Field(int Tag, int Wire, ulong? Value, int Start, int End)
    {
        public int Length => End - Start;
    }

    private sealed class Reader(Func<int, byte?> readByte, Func<int, int, byte[]?> readRange)
    {
        public List<Field> Fields((int Start, int End) range) => Fields(range.Start, range.End);

        /// <summary>
        /// Reads one flat level of fields in the range start to end; nested messages are read by
        /// calling this again on a field's range.
        /// </summary>
        public List<Field> Fields(int start, int end)
        {
            int offset = start;

            // Little-endian base-128: 7 bits per byte, with 0x80 marking continuation, up to ten
            // bytes. For example, 0xAC 0x02 gives 44 | (2 << 7) = 300. A tenth byte above 1 would
            // overflow 64 bits.
            ulong Varint()
            {
                ulong result = 0;
                for (int shift = 0; shift <= 63; shift += 7)
                {
                    if (offset >= end) throw new InvalidWire();
                    byte? maybe = readByte(offset);
                    if (maybe is null) throw new InvalidWire();
                    byte b = maybe.Value;
                    if (shift == 63 && b > 1) throw new InvalidWire();
                    offset++;
                    result |= (ulong)(b & 0x7F) << shift;
                    if ((b & 0x80) == 0) return result;
                }
                throw new InvalidWire();
            }

            List<Field> result = [];
            while (offset < end)
            {
                // Caps one level at 4,096 fields.
                if (result.Count >= 4_096) throw new InvalidWire();
                // The low three bits hold the wire type and the rest hold the tag; key 0x42 (66)
                // is tag 8, wire 2.
                ulong key = Varint(), tag = key >> 3;
                if (tag == 0 || tag > int.MaxValue) throw new InvalidWire();
                int number = (int)tag;
                switch (key & 7)
                {
                    case 0:
                        result.Add(new(number, 0, Varint(), 0, 0));
                        break;
                    case 2:
                        {
                            ulong length = Varint();
                            // The length is bounded by the remaining bytes, so the int casts below
                            // cannot overflow.
                            if (length > (ulong)(end - offset)) throw new InvalidWire();
                            result.Add(new(number, 2, null, offset, offset + (int)length));
                            offset += (int)length;
                            break;
                        }
                    case 1 or 5:
                        // Wire 1 is a fixed 8-byte value and wire 5 a fixed 4-byte value; both are
                        // recorded with Value left null.
                        int width = (key & 7) == 1 ? 8 : 4;
                        if (width > end - offset) throw new InvalidWire();
                        result.Add(new(number, (int)(key & 7), null, offset, offset + width));
                        offset += width;
                        break;
                    // Wire types 3, 4, 6 and 7 are rejected.
                    default:
                        throw new InvalidWire();
                }
            }
            return result;
        }

        /// <summary>
        /// Requires exactly one field with the tag, and requires it to be length-delimited.
        /// </summary>
        public (int Start, int End) Range(List<Field> fields, int tag)
        {
            List<Field> matches = fields.Where(f => f.Tag == tag).ToList();
            if (matches.Count != 1 || matches[0].Wire != 2) throw new InvalidWire();
            return (matches[0].Start, matches[0].End);
        }

        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters; the decode error is
        /// an ArgumentException caught in String.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Returns the fallback only when the tag is absent; it throws when the tag is absent with
        /// no fallback, when it is repeated, or when the field is not a varint.
        /// </summary>
        public ulong Integer(List<Field> fields, int tag, ulong? fallback = null)
        {
            List<Field> matches = fields.Where(f => f.Tag == tag).ToList();
            return matches.Count == 0 && fallback is not null ? fallback.Value :
                matches.Count == 1 && matches[0].Value is { } value ? value : throw new InvalidWire();
        }

        public string String(List<Field> fields, int tag, int limit)
        {
            var (start, end) = Range(fields, tag);
            if (end == start || end - start > limit) throw new InvalidWire();
            byte[]? bytes = readRange(start, end - start);
            if (bytes is null) throw new InvalidWire();
            string result;
            try { result = StrictUtf8.GetString(bytes); }
            catch (ArgumentException) { throw new InvalidWire(); }
            // Whitespace-only strings and strings containing NUL are rejected, as are empty or
            // over-limit byte ranges checked above.
            if (result.Trim().Length == 0 || result.Contains('\0')) throw new InvalidWire();
            return result;
        }
    }
}
