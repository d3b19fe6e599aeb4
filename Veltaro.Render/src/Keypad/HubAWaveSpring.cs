/*
 * Turns hub counts into six wave channels and eases them between frames with one critically damped
 * spring per channel. Sample keeps value, velocity, target and last time across calls, so frame
 * times must arrive in increasing order.
 */
namespace Veltaro.Render.Keypad;

public sealed record HubAWaveValues(double Energy, double Waiting, double Error, double Red, double Green, double Blue)
{
    public bool Moving => Energy + Waiting + Error > 0.0001;
    public static HubAWaveValues Of(HubText h, PaletteSet pal)
    {
        var accent = h.Waiting > 0 ? pal.PermText : h.Errors > 0 ? pal.ErrText : pal.Accent(OrbState.Thinking);
        // Energy grows with the square root of Working capped at 8: Working 2 gives sqrt(2/8) =
        // 0.5. Waiting outranks errors, so Error is 1 only when nothing waits.
        return new(Math.Sqrt(Math.Min(8, Math.Max(0, h.Working)) / 8.0), h.Waiting > 0 ? 1 : 0, h.Waiting == 0 && h.Errors > 0 ? 1 : 0, ((accent >> 16) & 255) / 255.0, ((accent >> 8) & 255) / 255.0, (accent & 255) / 255.0);
    }
}
public sealed class HubAWaveSpring
{
    double[] value = [], velocity = new double[6], target = [];
    double? time;
    public bool IsSettling => value.Length != target.Length || value.Zip(target, (a, b) => Math.Abs(a - b)).Any(d => d > 0.0001) || velocity.Any(v => Math.Abs(v) > 0.0008);
    public HubAWaveValues Sample(HubAWaveValues next, double t, bool still = false)
    {
        double[] goal = [next.Energy, next.Waiting, next.Error, next.Red, next.Green, next.Blue];
        // A first call, a clock that moved backwards or a still frame snaps to the goal with zero
        // velocity.
        if (time == null || t < time || still)
        {
            value = (double[])goal.Clone(); target = (double[])goal.Clone(); velocity = new double[6]; time = t;
            return next;
        }
        // Exact critically damped step at rate 8: from offset x and velocity v, after dt the
        // offset is (x + (v + 8x)dt)e^(-8dt).
        var dt = t - time.Value; const double w = 8.0; var decay = Math.Exp(-w * dt);
        for (var i = 0; i < 6; i++)
        {
            var error = value[i] - target[i]; var p = velocity[i] + w * error;
            value[i] = target[i] + (error + p * dt) * decay;
            velocity[i] = (velocity[i] - w * p * dt) * decay;
        }
        // The new goal only becomes the target after this step, so it starts pulling on the next
        // call.
        target = (double[])goal.Clone(); time = t;
        return new(value[0], value[1], value[2], value[3], value[4], value[5]);
    }
}
