using System;
using System.Text;

namespace Veltaro.Render;

/// <summary>Cubic Bezier on the open unit square: control points P1 and P2, endpoints (0,0) and (1,1).</summary>
/// <remarks>
/// Evaluated for real: solve the x-coordinate cubic for the parameter, then read the y-coordinate at it.
/// </remarks>
public sealed record PagerCurve(double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// The standard ease-in-out curve (0.42, 0, 0.58, 1).
    /// </summary>
    public static readonly PagerCurve EaseInOut = new(0.42, 0, 0.58, 1);

    /// <summary>The inverse curve: this one mirrored across the diagonal, exchanging the x and y coordinates.</summary>
    public PagerCurve Inverse => new(Y1, X1, Y2, X2);

    /// <summary>
    /// Bezier coordinate at t with endpoints 0 and 1 and control values a and b; this is increasing
    /// in t when the controls are within [0, 1].
    /// </summary>
    private static double Bezier(double a, double b, double t) =>
        3 * a * (1 - t) * (1 - t) * t + 3 * b * (1 - t) * t * t + t * t * t;

    /// <summary>The curve's output at <paramref name="x"/> in [0, 1].</summary>
    public double Value(double x)
    {
        // Inputs outside (0, 1) clamp to the endpoints without solving.
        if (x <= 0) return 0;
        if (x >= 1) return 1;

        var low = 0.0;
        var high = 1.0;
        var s = x;
        // Bisection on the x cubic; 64 halvings narrow the parameter far below double precision,
        // and the loop stops early once the error is under 1e-12.
        for (var i = 0; i < 64; i++)
        {
            s = (low + high) / 2;
            var estimate = Bezier(X1, X2, s);
            if (Math.Abs(estimate - x) < 1e-12) break;
            if (estimate < x) low = s; else high = s;
        }

        // The y coordinate is read at the last midpoint, whether the loop ended early or ran all
        // 64 steps.
        return Bezier(Y1, Y2, s);
    }

    /// <summary>
    /// Replaces the record's generated member printing with one fixed format for the four control
    /// values.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"X1 = {X1}, Y1 = {Y1}, X2 = {X2}, Y2 = {Y2}");
        return true;
    }
}
