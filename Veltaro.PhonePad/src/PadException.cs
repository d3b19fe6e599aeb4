/*
 * Carries a PadFailureKind, with the message defaulting to that kind's name.
 */
namespace Veltaro.PhonePad;

public sealed class PadException : Exception
{
    public PadFailureKind Failure { get; }

    public PadException(PadFailureKind kind, string message = null)
        : base(message ?? kind.ToString())
    {
        Failure = kind;
    }
}
