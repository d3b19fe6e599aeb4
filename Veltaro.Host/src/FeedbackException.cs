namespace Veltaro.Host;

public sealed partial class FeedbackException
{
    /// <summary>The message is the fixed user-facing sentence for the error, never the user's own text.</summary>
    public FeedbackException(FeedbackError error) : base(FeedbackErrorText.Describe(error))
    {
        Error = error;
    }
}
