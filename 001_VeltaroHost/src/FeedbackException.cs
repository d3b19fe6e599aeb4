namespace Veltaro.Host;

public sealed partial class FeedbackException
{
    /// <summary>The message is a fixed sentence for the error, never the user's own text.</summary>
    public FeedbackException(FeedbackError error) : base(error switch
    {
        FeedbackError.InvalidMessage => "Write a message of up to 4,000 characters.",
        FeedbackError.InvalidEmail => "That email address doesn't look right.",
        FeedbackError.InvalidMachineHash => "This computer's identifier could not be read.",
        FeedbackError.QueueFull => "Too many messages are waiting to be sent. Try again later.",
        FeedbackError.PayloadTooLarge => "This message is too long to send.",
        _ => error.ToString(),
    })
    {
        Error = error;
    }
}
