using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions
{
    // What a key on the physical pad will render. A panel that has no session
    // behind it ends up as an `Empty`.
    public abstract record KeyContent
    {
        public sealed record Empty : KeyContent
        {
            /// <summary>
            /// Having no fields, every Empty equals every other.
            /// </summary>
            public Empty() { }
        }

        public sealed record Session(SessionSnapshot Snapshot) : KeyContent;

        public sealed record Hub(HubSummary Summary) : KeyContent;

        public sealed record Topic(TopicKey Key) : KeyContent;

        public sealed record Focus(SessionSnapshot Snapshot, FocusPart Part) : KeyContent;

        public sealed record NoticeKey(Notice Notice) : KeyContent;
    }

    // What the pad is doing right now.
    public abstract record PadMode
    {
        public sealed record Grid : PadMode
        {
            public Grid() { }
        }

        // Focus Mode: one session, loaded into the pad wholesale.
        public sealed record FocusMode(string Uid) : PadMode;

        // One level down the fleet tree - the parent's direct subagents as a list.
        public sealed record Subagents(string ParentUID, int Page) : PadMode;

        // One level deeper: a subagent showing its own children. The path is
        // ParentUID then SubagentUID.
        public sealed record SubagentFocus(string ParentUID, string SubagentUID, int Page) : PadMode;
    }

    // The full pad: nine faces plus the mode they are drawn in.
    public sealed record PadLayout
    {
        public IReadOnlyList<KeyContent> Keys { get; }
        public PadMode Mode { get; }

        // Always exactly nine, empty-cell faces filling the rest.
        public PadLayout(IReadOnlyList<KeyContent> keys, PadMode mode = null)
        {
            // A null list becomes empty, and keys past the ninth are dropped.
            var padded = (keys ?? Array.Empty<KeyContent>()).Take(9).ToList();
            while (padded.Count < 9) padded.Add(new KeyContent.Empty());
            Keys = padded;
            // A missing mode means the grid.
            Mode = mode ?? new PadMode.Grid();
        }

        /// <summary>
        /// Compares keys element by element, so two layouts built from separate lists with equal
        /// faces count as equal and an unchanged pad can be recognised as such.
        /// </summary>
        public bool Equals(PadLayout other)
        {
            return other is not null && Mode.Equals(other.Mode) && Keys.SequenceEqual(other.Keys);
        }

        public override int GetHashCode()
        {
            // Only the key count feeds the hash, which stays consistent with the element-wise
            // equality; since the count is always nine, only Mode spreads the hash.
            return HashCode.Combine(Mode, Keys.Count);
        }

        // The layout used when there is nothing to show.
        public static PadLayout Blank { get; } = new(Array.Empty<KeyContent>());
    }
}
