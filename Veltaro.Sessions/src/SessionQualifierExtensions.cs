/*
 * Maps session qualifiers to display strings.
 */
namespace Veltaro.Sessions;

/// <summary>Qualifier presentation text.</summary>
public static class SessionQualifierExtensions
{
  /// <summary>
  /// Any qualifier not listed, including an unnamed numeric value, yields an empty string.
  /// </summary>
  public static string Text(this SessionQualifier q) => q switch
  {
    SessionQualifier.HostDisconnected => "Host disconnected",
    SessionQualifier.HooksNotReceived => "Hooks not received",
    SessionQualifier.FinalTextOnly => "Remote · final text only",
    SessionQualifier.AnswerOnScreen => "Answer on screen",
    _ => "",
  };
}
