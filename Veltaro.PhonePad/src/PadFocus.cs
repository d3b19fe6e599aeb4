using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.PhonePad
{
    /// <summary>
    /// The semantic identity of a tablet-tappable region (not the geometry — see
    /// <see cref="PadFocusRegion"/>).
    /// </summary>
    public enum PadFocusRole
    {
        Header,
        Text,
        /// <summary>The "Exit" right-action — escapes the focus without answering. Wire "back";
        /// "exit" is accepted as a legacy alias.</summary>
        Exit,
        Deny,
        Allow,
        Option,
        Send,
    }

    // ----- wire name tables ('role'/'touch') -----

    public static class PadFocusRoles
    {
        /// <summary>
        /// Both "back" and "exit" decode to Exit, so RawName cannot simply invert this table; it
        /// writes "back" only.
        /// </summary>
        private static readonly Dictionary<string, PadFocusRole> ByName = new Dictionary<string, PadFocusRole>
        {
            ["header"] = PadFocusRole.Header,
            ["text"] = PadFocusRole.Text,
            ["back"] = PadFocusRole.Exit,
            ["exit"] = PadFocusRole.Exit,
            ["deny"] = PadFocusRole.Deny,
            ["allow"] = PadFocusRole.Allow,
            ["option"] = PadFocusRole.Option,
            ["send"] = PadFocusRole.Send,
        };

        public static string RawName(PadFocusRole role)
        {
            switch (role)
            {
                case PadFocusRole.Header: return "header";
                case PadFocusRole.Text: return "text";
                // Always writes "back", never the "exit" alias, so encoding then decoding returns
                // Exit.
                case PadFocusRole.Exit: return "back";
                case PadFocusRole.Deny: return "deny";
                case PadFocusRole.Allow: return "allow";
                case PadFocusRole.Option: return "option";
                case PadFocusRole.Send: return "send";
                default: throw new ArgumentOutOfRangeException(nameof(role));
            }
        }

        public static PadFocusRole? FromName(string name)
        {
            // Lookup is case-sensitive; an unknown or null name yields null rather than throwing.
            return name != null && ByName.TryGetValue(name, out PadFocusRole role) ? role : null;
        }
    }

    public static class PadFocusTouches
    {
        public static string RawName(PadFocusTouch touch)
        {
            switch (touch)
            {
                case PadFocusTouch.None: return "none";
                case PadFocusTouch.Tap: return "tap";
                case PadFocusTouch.Hold: return "hold";
                default: throw new ArgumentOutOfRangeException(nameof(touch));
            }
        }

        public static PadFocusTouch? FromName(string name)
        {
            // Unlike roles, touch names have no aliases, so this switch is the exact inverse of
            // RawName.
            switch (name)
            {
                case "none": return PadFocusTouch.None;
                case "tap": return PadFocusTouch.Tap;
                case "hold": return PadFocusTouch.Hold;
                default: return null;
            }
        }
    }

    /// <summary>
    /// The optional label and detail text of a focus button.
    /// </summary>
    public sealed record PadFocusContent(string Label, string Detail = "");

    /// <summary>
    /// One tablet-tappable surface, keyed by keypad index 0..8. <c>Touch</c> is "tap" or "hold" for
    /// action regions.
    /// </summary>
    public sealed record PadFocusButton(
        PadFocusRole Role,
        int Key,
        PadFocusTouch Touch = PadFocusTouch.Tap,
        PadFocusContent Content = null);

    /// <summary>
    /// The buttons of a focus plus the question line shown on-pad. <see cref="Create"/> is the checked
    /// constructor — it refuses an empty or oversized set, duplicate, out-of-range or reserved keys,
    /// header/text roles and buttons without a touch.
    /// </summary>
    public sealed class PadFocus : IEquatable<PadFocus>
    {
        /// <summary>Key presses are 0..8; the header reserves 4, the text region reserves 5.</summary>
        public const int HeaderKey = 4;
        public const int TextKey = 5;

        /// <summary>At most six tappable regions alongside the header and text.</summary>
        public IReadOnlyList<PadFocusButton> Buttons { get; }
        /// <summary>The plain on-pad question line. Null/empty = none.</summary>
        public string Question { get; }

        private PadFocus(IReadOnlyList<PadFocusButton> buttons, string question)
        {
            Buttons = buttons;
            Question = question;
        }

        /// <summary>
        /// Checked constructor; null when any rule is broken.
        /// </summary>
        public static PadFocus Create(IReadOnlyList<PadFocusButton> buttons, string question = null)
        {
            // Keys are read before the count check, so a null list throws instead of returning
            // null; an empty list passes here and is refused on the next line.
            int[] keys = buttons.Select(b => b.Key).ToArray();
            if (buttons.Count < 1 || buttons.Count > 6) return null;
            // Keys {1, 1} give Distinct().Count() 1 against Length 2, so the whole set is refused
            // rather than one button being dropped.
            if (keys.Distinct().Count() != keys.Length) return null;                  // distinct keys
            if (keys.Any(k => k < 0 || k > 8 || k == HeaderKey || k == TextKey)) return null; // range + reserved
            // Only action roles may appear, and each must be tappable; a Touch of None would make
            // the region unreachable.
            if (buttons.Any(b => (b.Role == PadFocusRole.Header || b.Role == PadFocusRole.Text) ||
                                 b.Touch == PadFocusTouch.None)) return null;          // tap regions
            // Copies into a fresh array so later changes to the caller's list cannot break the
            // rules just checked.
            return new PadFocus(buttons.ToArray(), question);
        }

        public bool Equals(PadFocus other)
        {
            // Order matters: the same buttons listed in a different order are not equal, matching
            // the order-sensitive hash below.
            return other != null && Question == other.Question
                && Buttons.Count == other.Buttons.Count
                && Buttons.Zip(other.Buttons, (a, b) => a == b).All(p => p);
        }

        public override bool Equals(object obj) => Equals(obj as PadFocus);

        public override int GetHashCode()
        {
            int hash = 397;
            foreach (PadFocusButton b in Buttons)
            {
                // Folds each button into the running hash in list order; unchecked overflow wraps,
                // which is harmless for hashing.
                hash = hash * 31
                     + (b.Role, b.Key, (int)b.Touch, b.Content?.Label, b.Content?.Detail).GetHashCode();
            }
            // A null question hashes like an empty one, but Equals still tells null and "" apart;
            // that is allowed, since equal objects still share a hash.
            return hash ^ (Question ?? "").GetHashCode();
        }
    }

    // ----- geometry -----

    /// <summary>
    /// A region's rectangle within the canonical frame, plus its (role, key, touch) identity.
    /// <c>ToObject()</c> is its wire element.
    /// </summary>
    public readonly record struct PadFocusRegion(
        PadFocusRole Role,
        int Key,
        PadFocusTouch Touch,
        int X,
        int Y,
        int Width,
        int Height)
    {
        /// <summary>wire element: role, key, touch, x, y, width, height</summary>
        public JObj ToObject()
        {
            // Casting to ulong assumes non-negative values; a negative coordinate would wrap to a
            // very large number on the wire.
            return J.O(
                ("role", J.S(PadFocusRoles.RawName(Role))),
                ("key", J.N((ulong)Key)),
                ("touch", J.S(PadFocusTouches.RawName(Touch))),
                ("x", J.N((ulong)X)),
                ("y", J.N((ulong)Y)),
                ("width", J.N((ulong)Width)),
                ("height", J.N((ulong)Height)));
        }
    }

    /// <summary>
    /// The canonical frame.
    /// </summary>
    public readonly record struct PadFocusFrame(int X, int Y, int Width, int Height);
}
