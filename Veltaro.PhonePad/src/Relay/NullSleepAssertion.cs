/*
 * A sleep assertion holding no system resource: Acquire and Release only toggle IsActive, ignoring
 * arguments.
 */
namespace Veltaro.PhonePad.Relay;

public sealed class NullSleepAssertion : IAwaySleepAsserting
{
    public bool IsActive { get; private set; }

    public void Acquire(string reason, double maxDurationSeconds)
    {
        IsActive = true;
    }

    public void Release()
    {
        IsActive = false;
    }
}
