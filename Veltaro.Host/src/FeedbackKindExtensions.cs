/*
 * Maps each FeedbackKind to a lowercase wire string, with unlisted values mapped to other; Label
 * capitalises the first letter, so Complaint gives complaint on the wire and Complaint as a label.
 */
namespace Veltaro.Host;

public static class FeedbackKindExtensions
{
    public static string Wire(this FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => "bug",
        FeedbackKind.Idea => "idea",
        FeedbackKind.Complaint => "complaint",
        _ => "other"
    };

    public static string Label(this FeedbackKind kind)
    {
        var wire = kind.Wire();
        return char.ToUpperInvariant(wire[0]) + wire[1..];
    }
}
