/*
 * Builds the text and dot states the phone pad settings show, working only from plain inputs.
 * CardChip combines sign-in, switch, run and error state into a label and a dot. Phone and Entries
 * turn phone rows into titled, ordered list entries, and both rely on LastSeen for the last-seen
 * detail and the sort. Phone labels pass through PhoneApprovalPrompt.SanitizeLabel with a limit of
 * 40 before they are shown or compared.
 */
using System.Globalization;
using Veltaro.Host;
using Veltaro.PhonePad;

namespace Veltaro.App;

// The wording and dot state the settings show for the phone pad.
public static class PhonePadCopy
{
    public const int VisibleCount = 3;
    public enum ChipDot { Off, Error, Connected, Waiting }

    /// <summary>
    /// With no known phone total (zero or negative), the chip shows only the connected count: (2,
    /// 0) gives "2 connected" and (2, 3) gives "2 of 3 connected".
    /// </summary>
    public static string Chip(int connected, int phones) =>
        phones <= 0 ? $"{connected} connected" : $"{connected} of {phones} connected";

    public static (string Text, ChipDot Dot) CardChip(
        bool signedIn, bool enabled, bool running, int connected, int phones, bool error)
    {
        // The text comes from the first failing condition: signed out, then switched off, then not
        // yet running. The dot ignores running, so a pad that is starting already shows Error,
        // Connected or Waiting. For example, signed in, enabled, running, 0 of 2 phones and no
        // error give "0 of 2 connected" with Waiting.
        bool on = enabled && signedIn;
        var text = !signedIn ? "Signed out" : !on ? "Off" : !running ? "Starting" : Chip(connected, phones);
        var dot = !on ? ChipDot.Off : error ? ChipDot.Error : connected > 0 ? ChipDot.Connected : ChipDot.Waiting;
        return (text, dot);
    }

    /// <summary>
    /// A status line appears only for a pad that is on, not yet running and not enterprise; every
    /// other combination yields an empty string.
    /// </summary>
    public static string StatusLine(bool on, bool running, bool enterprise = false) =>
        !on || running || enterprise ? "" : "Starting phone pad…";

    public const string SwitchTitle = "Use phones as pads";
    public const string ApprovalAllow = "Allow";
    public const string ApprovalDontAllow = "Don’t allow";
    public const string Unblock = "Unblock";
    public const string LetItAskNow = "Let it ask now";
    public const string StateWaiting = "Waiting for confirmation";
    public const string StateUpdateRequired = "Update Veltaro Mobile on this phone to confirm it";
    public const string StateBlocked = "Blocked on this PC";
    public const string ConfirmedStoreUnreadableNotice = "Veltaro couldn't read which phones you allowed on this PC. Each phone will ask again; allow the ones you use.";

    public static (string Title, string Detail) SplitTitle(string label, string title)
    {
        // Splits only when title is strictly longer than label and starts with it under ordinal
        // comparison. The detail keeps whatever follows, including any leading separator;
        // otherwise the whole title comes back with an empty detail.
        if (title.Length <= label.Length || !title.StartsWith(label, StringComparison.Ordinal))
            return (title, "");
        return (label, title[label.Length..]);
    }

    public static string WrappableDetail(string detail)
    {
        // Turns every space after the first " · " into a no-break space, so the line can wrap only
        // at or before the separator. "Android · last seen today" can break after the dot but not
        // inside "last seen today". With no separator, the whole detail becomes unbreakable.
        var index = detail.IndexOf(" · ", StringComparison.Ordinal);
        return index < 0 ? detail.Replace(' ', '\u00A0') : detail[..(index + 3)] + detail[(index + 3)..].Replace(' ', '\u00A0');
    }

    public static string ShowAll(int count) => $"Show all ({count})";

    public static string HeldOffDetail(DateTimeOffset until) =>
        $"No answer to its last request. It can ask again at {until.ToLocalTime():t}.";

    public static string LimitNotice(DateTimeOffset until) =>
        $"Too many new phone requests. New phones can ask again at {until.ToLocalTime():t}.";

    // Six digits are grouped as 123 456.
    public static string FormatApprovalCode(string code) =>
        code.Length == 6 ? code[..3] + " " + code[3..] : code;

    public static string ApprovalTitle(string label) =>
        $"Allow “{PhoneApprovalPrompt.SanitizeLabel(label, 40)}” to control this PC?";
    public static string ApprovalMeta(string platform, string phoneId) =>
        PhoneApprovalPrompt.PlatformAndIdLine(platform, phoneId);
    public static string ApprovalBody(string code, bool viaRelay)
    {
        // The network sentence is appended only when viaRelay is set.
        var body = $"Check that the phone shows {FormatApprovalCode(code)}. Allow only if the numbers match.";
        return viaRelay ? body + " This phone is not on this PC’s network." : body;
    }

    public static string MigrationNoticeBody(IReadOnlyList<string> labels) =>
        "Veltaro now asks before a new phone can control this PC. Phones already in use stay allowed: " +
        string.Join(", ", labels.Select(l => PhoneApprovalPrompt.SanitizeLabel(l, 40))) +
        ". Remove any you don’t recognise in Settings.";

    public static (string Title, string Detail) Phone(PhonePadPhoneRow phone, CultureInfo? culture = null)
    {
        var title = PhoneApprovalPrompt.SanitizeLabel(phone.Label, 40);
        var platform = PhoneApprovalPrompt.PlatformName(phone.Platform);
        string detail;
        // A held-off phone shows its retry time only when HeldOffUntil is set; without it, the
        // next branch shows it as waiting. The state branches are checked before Connected, so a
        // waiting, held-off, update-required or blocked phone never reads as connected.
        if (phone.State == PhonePadPhoneState.HeldOff && phone.HeldOffUntil is { } until)
            detail = platform.Length > 0 ? platform + " · " + HeldOffDetail(until) : HeldOffDetail(until);
        else if (phone.State is PhonePadPhoneState.Waiting or PhonePadPhoneState.HeldOff)
            detail = platform.Length > 0 ? platform + " · " + StateWaiting : StateWaiting;
        else if (phone.State == PhonePadPhoneState.UpdateRequired)
            detail = platform.Length > 0 ? platform + " · " + StateUpdateRequired : StateUpdateRequired;
        else if (phone.State == PhonePadPhoneState.Blocked)
            detail = platform.Length > 0 ? platform + " · " + StateBlocked : StateBlocked;
        else if (phone.Connected)
            detail = platform + " · connected";
        else if (LastSeen(phone) is { } seen)
            detail = platform + " · last seen " + SettingsDates.Abbreviated(seen.ToLocalTime(), culture ?? CultureInfo.CurrentCulture, false);
        else
            detail = platform;
        return (title, detail);
    }

    /// <summary>
    /// Parses the stored string with the invariant culture, treats a value without an offset as UTC
    /// and normalises to UTC. A null or unparsable value gives null, which Phone and Entries treat
    /// as never seen.
    /// </summary>
    public static DateTimeOffset? LastSeen(PhonePadPhoneRow phone) =>
        phone.LastSeen != null && DateTimeOffset.TryParse(phone.LastSeen, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var seen)
            ? seen
            : null;

    // The last four hex digits of the id tell phones with the same name apart.
    public static string IdSuffix(string id)
    {
        // Hyphens are removed before the tail is taken, and an id shorter than four digits comes
        // back whole, lower-cased.
        var hex = id.Replace("-", "");
        return hex[Math.Max(0, hex.Length - 4)..].ToLowerInvariant();
    }

    // Most recently seen first, unseen phones after them, ties in their given order.
    public static IReadOnlyList<(PhonePadPhoneRow Phone, string Label)> Entries(IReadOnlyList<PhonePadPhoneRow> phones)
    {
        var sorted = phones
            .Select((phone, offset) => (Phone: phone, Offset: offset, Seen: LastSeen(phone), Label: PhoneApprovalPrompt.SanitizeLabel(phone.Label, 40)))
            .ToList();
        // List.Sort is not stable, so the original offset is the final tie-break that keeps equal
        // entries in input order.
        sorted.Sort((a, b) =>
        {
            // Comparing y with x puts the newer timestamp first.
            if (a.Seen is { } x && b.Seen is { } y && x != y) return y.CompareTo(x);
            if (a.Seen.HasValue && !b.Seen.HasValue) return -1;
            if (!a.Seen.HasValue && b.Seen.HasValue) return 1;
            return a.Offset.CompareTo(b.Offset);
        });
        // Counts are taken over sanitised labels, so phones whose labels clean up to the same text
        // all get a suffix. Two "Pixel" rows with ids ending ab12 and cd34 become "Pixel · ab12"
        // and "Pixel · cd34".
        var counts = sorted.GroupBy(k => k.Label).ToDictionary(g => g.Key, g => g.Count());
        return [.. sorted.Select(k => (k.Phone, counts[k.Label] > 1 ? k.Label + " · " + IdSuffix(k.Phone.Id) : k.Label))];
    }
}
