using System;
using System.Text.Json.Nodes;

namespace Veltaro.App;

/// <summary>The colour wheel's reserved-band rules, kept free of UI types.</summary>
public static class HueRingModel
{
    public const double SegmentStep = 3;
    public const double BandLow = 345;
    public const double BandHigh = 76;
    /// The wheel's error segment (drawn gray, unselectable).
    public const double ErrorHue = 30.9;
    public const double ErrorBand = 45;
    /// The hue at which the wheel draws its seam tick.
    public const double SeamHue = 210.9;
    public const double OuterInset = 7;
    public const double BandWidth = 17;

    /// <summary>
    /// C# % keeps the sign of the dividend, so −30 % 360 is −30. It is shifted to 330.
    /// </summary>
    public static double Wrap(double h) { var w = h % 360; return w < 0 ? w + 360 : w; }
    /// <summary>
    /// This gives the signed shortest turn from a to b, in the range [−180, 180). For example,
    /// Arc(350, 30.9) = 40.9.
    /// </summary>
    public static double Arc(double a, double b) => Wrap(b - a + 180) - 180;
    /// <summary>
    /// The band spans from 345.9° to 75.9° exclusive. The tiny epsilon keeps the exact edges 345.9
    /// and 75.9 selectable.
    /// </summary>
    public static bool IsReserved(double hue) => Math.Abs(Arc(Wrap(hue), ErrorHue)) < ErrorBand - 0.000000001;
    public static double ResolvedBaseHue(double baseHue) => PushedOutOfErrorBand(Wrap(baseHue));

    public static double PushedOutOfErrorBand(double h)
    {
        var d = Arc(h, ErrorHue);
        // A hue inside the band is pushed to the nearer edge. For example, h = 10 gives d = 20.9
        // and becomes 345.9.
        return Math.Abs(d) < ErrorBand ? Wrap(ErrorHue + (d > 0 ? -ErrorBand : ErrorBand)) : h;
    }

    public static double Selectable(double h)
    {
        var hue = Wrap(h);
        if (!IsReserved(hue))
        {
            return hue;
        }
        // A reserved hue snaps to whichever of 345 or 76 is nearer. For example, 10 is 25 from 345
        // and 66 from 76, so it becomes 345.
        return Math.Min(Math.Abs(hue - BandLow), Math.Abs(hue + 360 - BandLow)) <= Math.Abs(hue - BandHigh)
            ? BandLow : BandHigh;
    }

    public static double HueAt(double x, double y, double size)
    {
        var angle = Math.Atan2(y - size / 2, x - size / 2) * 180 / Math.PI;
        // The angle is rounded to a whole degree before snapping. Atan2 measures from the +x axis,
        // so 90 is added to make the top 0°.
        return Selectable(Math.Round(angle + 90, MidpointRounding.AwayFromZero));
    }

    public static double Step(double from, double delta)
    {
        var landed = Wrap(from + delta);
        if (!IsReserved(landed))
        {
            return landed;
        }
        // When the knob is already at the edge it is moving away from, the step jumps across the
        // band. For example, 76 stepped by −5 goes to 345. Otherwise the step stops at the near
        // edge, so 80 stepped by −5 goes to 76.
        return delta > 0
            ? (Math.Abs(from - BandLow) < 0.5 ? BandHigh : BandLow)
            : (Math.Abs(from - BandHigh) < 0.5 ? BandLow : BandHigh);
    }

    /// <summary>A wheel angle's position on a ring of radius r centred on (cx,cy).</summary>
    public static (double X, double Y) Point(double cx, double cy, double r, double h)
    {
        var rad = (h - 90) * Math.PI / 180;
        return (cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    /// <summary>Whether a committed hue is the template's own default.</summary>
    public static bool IsDefaultCommit(double committedHue, double defaultBaseHue) =>
        Math.Abs(committedHue - defaultBaseHue) < 0.5;

    /// <summary>Replaces just this agent's entry in the sparse hue document;
    /// a null hue removes the entry.</summary>
    public static JsonObject WithHue(JsonObject? raw, string agentId, double? hue)
    {
        // A null document is replaced with a new one. A non-null document is changed in place and
        // returned.
        var agent = raw ?? new JsonObject();
        if (hue is { } h)
        {
            agent[agentId] = h;
        }
        else
        {
            agent.Remove(agentId);
        }
        return agent;
    }
}
