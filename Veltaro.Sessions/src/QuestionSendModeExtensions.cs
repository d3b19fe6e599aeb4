namespace Veltaro.Sessions;

/// <summary>Helpers for <see cref="QuestionSendMode"/>.</summary>
public static class QuestionSendModeExtensions
{
    /// <summary>
    /// Whether the mode is one of the feedback modes, <see cref="QuestionSendMode.Sent"/>
    /// through <see cref="QuestionSendMode.NotSent"/>.
    /// </summary>
    public static bool IsFeedback(this QuestionSendMode mode) => mode is
        >= QuestionSendMode.Sent
        and <= QuestionSendMode.NotSent;
}
