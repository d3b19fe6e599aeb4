namespace Veltaro.Sessions;

/// <summary>
/// A transient notice: a title line, an optional detail line and a severity tone.
/// </summary>
/// <param name="Title">The emphasized title line.</param>
/// <param name="Detail">An optional detail line; <see langword="null"/> for a title-only notice.</param>
/// <param name="Tone">The severity tone.</param>
public sealed record Notice(string Title, string? Detail = null, NoticeTone Tone = NoticeTone.Neutral);
