/*
 * Two per-day presence records, one for agents and one for models, convert to and from
 * System.Text.Json object nodes. ToJson writes each set's members in sorted order, so the same set
 * always produces the same array no matter how the HashSet orders them internally. FromJson reads
 * back that shape, treats a missing "sessions" or "subagents" array as an empty set, and collapses
 * any repeated string into one entry.
 */
using System.Text.Json.Nodes;

namespace Veltaro.Host
{
    /// <summary>One local day of agent presence.</summary>
    public sealed class AgentDay
    {
        /// <summary>
        /// Only distinct ids are kept, so the count of a set is the number of different ids seen
        /// that day.
        /// </summary>
        public HashSet<string> Sessions { get; set; } = new();
        public HashSet<string> Subagents { get; set; } = new();
        public bool Enabled { get; set; }
        public int MaxConcurrent { get; set; }
        public int BusyMin { get; set; }

        /// <summary>JsonNode round-trip for the agent-day shape,
        /// including empty sets and the enabled flag.</summary>
        public JsonObject ToJson() => new()
        {
            ["enabled"] = Enabled,
            ["maxConcurrent"] = MaxConcurrent,
            ["busyMin"] = BusyMin,
            ["sessions"] = new JsonArray(Sessions.Order()
                .Select(value => (JsonNode)value).ToArray()),
            ["subagents"] = new JsonArray(Subagents.Order()
                .Select(value => (JsonNode)value).ToArray()),
        };

        /// <summary>Parse a day written by ToJson.</summary>
        public static AgentDay FromJson(JsonObject node) => new()
        {
            Enabled = (bool)node["enabled"]!,
            MaxConcurrent = (int)node["maxConcurrent"]!,
            BusyMin = (int)node["busyMin"]!,
            Sessions = new(((JsonArray?)node["sessions"]
                ?? new JsonArray()).Select(value => (string)value!)),
            Subagents = new(((JsonArray?)node["subagents"]
                ?? new JsonArray()).Select(value => (string)value!)),
        };
    }

    /// <summary>One local day of distinct model presence.</summary>
    public sealed class ModelDay
    {
        public HashSet<string> Sessions { get; set; } = new();
        public int BusyMin { get; set; }

        /// <summary>
        /// Writes only busyMin and a sorted sessions array; ModelDay has no enabled flag or
        /// concurrency field.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["busyMin"] = BusyMin,
            ["sessions"] = new JsonArray(Sessions.Order()
                .Select(value => (JsonNode)value).ToArray()),
        };

        /// <summary>
        /// A missing "sessions" key gives an empty set, while "busyMin" must be present.
        /// </summary>
        public static ModelDay FromJson(JsonObject node) => new()
        {
            BusyMin = (int)node["busyMin"]!,
            Sessions = new(((JsonArray?)node["sessions"]
                ?? new JsonArray()).Select(value => (string)value!)),
        };
    }
}
