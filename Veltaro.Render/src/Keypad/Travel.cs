/*
 * Tracks one travel animation and turns it into a per-key KeyLight. Position eases a Move from
 * From to the target key's origin, while Arrive and Depart stay at From. Light samples that path
 * at sub-frame times, weights each sample for the key, records offsets and finds the pixel window
 * the light can touch. It returns null when the key gets no visible share.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Veltaro.Render.Keypad;

using static KeyTravelMotion;

public sealed class Travel
{
    public Kind Kind;
    public string Uid = "";
    public Vector2 From;
    public int FromKey, ToKey;
    public double T0;
    public KeyMemory Snapshot;

    public float Progress(double ts) => KeyTravelMotion.Progress(ts - T0);

    public Vector2 Position(double ts) =>
        Kind != Kind.Move ? From :
        From + (KeyTravelMotion.KeyOrigin(ToKey) - From) * KeyTravelMotion.EaseInOutCubic(Progress(ts));
    public float Weight(int k, float p) => KeyTravelMotion.Weight(Kind, k, FromKey, ToKey, p);

    public KeyLight Light(int k, FieldSample[] samples, float seed, double t)
    {
        // Offsets are divided by pitch, so one unit of du is 118 px; cols uses the same scale to
        // get back to pixels.
        float pitch = 118;
        Vector2 stem = KeyTravelMotion.KeyOrigin(k);
        KeyLight tunnel = new((FieldSample[])samples.Clone(), seed);
        // Keys that are neither end of the trip get the short Tail.
        if (k != FromKey && k != ToKey) tunnel.Tail = KeyTravelMotion.Tail;
        Vector2 lo = new(float.PositiveInfinity), hi = new(float.NegativeInfinity);
        for (int f = 0; f < samples.Length; f++)
        {
            // Each sample sits at the midpoint of its slice of a 1/30 step; with 4 samples, f=0 is
            // at t + 0.125/30.
            double ts = t + (f + .5) / samples.Length / 30;
            float p = Progress(ts);
            Vector2 du = (Position(ts) - stem) / pitch;
            // Puts the light in the key's normalized space, anchored at (0.5, 0.84).
            float u = .5f + du.X, v = .84f + du.Y;
            // Distance outside the 0..1 square; for example, u=2.5 with v inside gives over=1.5,
            // which is beyond Reach, so w becomes 0.
            float over = MathF.Max(0, MathF.Max(-u, u - 1)), down = MathF.Max(0, MathF.Max(-v, v - 1));
            float w = Weight(k, p);
            if (over * over + down * down > KeyTravelMotion.Reach * KeyTravelMotion.Reach) w = 0;
            tunnel.Du.Add(du.X);
            tunnel.Dv.Add(du.Y);
            tunnel.W.Add(w);
            // Dims Floor mid-trip: the factor is 1 at p=0, 0 at p=0.5, and back to 1 at p=1.
            if (Kind == Kind.Move) tunnel.Samples[f].P.Floor *= 1 - Look.Smoothstep(0, .2f, p) * (1 - Look.Smoothstep(.8f, 1, p));
            if (w > 0)
            {
                // Only samples with positive weight widen the bounds.
                lo = Vector2.Min(lo, new(u, v));
                hi = Vector2.Max(hi, new(u, v));
            }
        }
        if (!tunnel.W.Any(w => w > .0005f)) return null;
        (tunnel.Col0, tunnel.Col1) = cols(lo.X, hi.X, ref pitch);
        (tunnel.Row0, tunnel.Row1) = cols(lo.Y, hi.Y, ref pitch);
        return tunnel;
    }

    /// <summary>
    /// Widens the range by Reach on both sides, scales it to pixels and clamps it to 0..118. With
    /// a=0.2 and b=0.8, the result is (0,118), and an empty range gives (0,0).
    /// </summary>
    private static (int Col0, int Col1) cols(float a, float b, ref float pitch)
    {
        int col0 = System.Math.Max(0, (int)MathF.Floor((a - KeyTravelMotion.Reach) * pitch));
        int col1 = System.Math.Min(118, (int)MathF.Ceiling((b + KeyTravelMotion.Reach) * pitch));
        return col0 >= col1 ? (0, 0) : (col0, col1);
    }
}
