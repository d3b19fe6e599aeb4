using System.Collections.Generic;
using System.Linq;

namespace Veltaro.PhonePad;

/// <summary>
/// Per-link state shaper: turns the current model into state records for a
/// phone, either as a full snapshot or as a delta against what was last sent.
/// Encode-side only.
/// </summary>
public sealed class PadStateEncoder
{
    /// <summary>Last sent client sequence; the next record uses Seq+1.</summary>
    public ulong Seq { get; private set; } = 0;

    /// <summary>The full model this encoder believes the phone has
    /// (<c>null</c> until the first snapshot).</summary>
    public JObj Sent { get; private set; }

    public int Snapshots { get; private set; } = 0;
    public int Deltas { get; private set; } = 0;

    private static JObj Enveloped(JObj body, string kind, ulong seq, uint epoch, ulong hostNowMs)
    {
        var e = body.Clone();
        e.Set("seq", J.N(seq));
        e.Set("kind", J.S(kind));
        e.Set("epoch", J.N(epoch));
        e.Set("hostNowMs", J.N(hostNowMs));
        e.Set("stateVersion", J.N(1));
        return e;
    }

    /// <summary>
    /// One full record when it fits <paramref name="maxBytes"/>; otherwise
    /// key-greedy packing in ordinal key order (a single key that does not fit
    /// alone is rejected as capacity). Seq stays contiguous across parts.
    /// </summary>
    public List<PadRecord> Snapshot(JObj model, uint epoch, ulong hostNowMs, int maxBytes)
    {
        var body = Enveloped(model, "snapshot", Seq + 1, epoch, hostNowMs);
        PadRecord single = null;
        // A payload the record type rejects is treated like an oversize one and falls through to
        // splitting.
        try { single = PadRecord.Json(PadType.State, body); } catch (PadException) { }
        if (single != null && single.Payload.Length <= maxBytes)
        {
            Seq += 1; Sent = model; Snapshots += 1;
            return new List<PadRecord> { single };
        }

        var parts = new List<JObj>();
        var cur = new JObj();
        foreach (var k in model.Keys.OrderBy(k => k, System.StringComparer.Ordinal))
        {
            var trial = cur.Clone();
            trial.Set(k, model.Get(k));
            // Sizing uses seq 0 plus two-digit part placeholders, so a chunk that fits here leaves
            // room for its real envelope; larger real values can still overflow, and those are
            // caught below.
            var age = Enveloped(trial, "snapshot", 0, epoch, hostNowMs);
            age.Set("part", J.N(99));
            age.Set("parts", J.N(99));
            if (PadJson.Write(age, true).Length <= maxBytes) cur = trial;
            else
            {
                // An empty current chunk means this key alone overflows the limit, so no split can
                // carry it.
                if (cur.Count == 0) throw new PadException(PadFailureKind.Capacity);
                parts.Add(cur);
                // The key that overflowed starts the next chunk on its own; it is checked when the
                // following key is tried or at the final encode.
                cur = J.O((k, model.Get(k)));
            }
        }
        if (cur.Count > 0) parts.Add(cur);

        var res = new List<PadRecord>();
        for (int i = 0; i < parts.Count; i++)
        {
            // Parts take consecutive seqs after the last one sent, so three parts after Seq 10 get
            // 11, 12 and 13.
            var e = Enveloped(parts[i], "snapshot", Seq + (ulong)i + 1, epoch, hostNowMs);
            e.Set("part", J.N(i));
            e.Set("parts", J.N(parts.Count));
            var rec = PadRecord.Json(PadType.State, e);
            // A real envelope can outgrow the placeholder estimate, so each part is checked again
            // against the limit.
            if (rec.Payload.Length > maxBytes) throw new PadException(PadFailureKind.Capacity);
            res.Add(rec);
        }
        // Seq, Sent and the counter change only after every part has been built, so a capacity
        // failure leaves the encoder state untouched.
        Seq += (ulong)res.Count; Sent = model; Snapshots += 1;
        return res;
    }

    /// <summary>
    /// No Sent → snapshot; no ops and not forced → nothing; a delta that
    /// cannot be built or is oversize degrades to a snapshot; forcing always
    /// yields a record.
    /// </summary>
    public List<PadRecord> Delta(JObj model, uint epoch, ulong hostNowMs, int maxBytes, bool force = false)
    {
        if (Sent == null) return Snapshot(model, epoch, hostNowMs, maxBytes);
        var ops = PadStateDiff.Ops(Sent, model);
        // With force set and nothing changed, an empty ops list is still sent, which works like a
        // keepalive carrying the current seq.
        if (ops.Count == 0 && !force) return new List<PadRecord>();
        var arr = new JArr();
        foreach (var o in ops) arr.Add(o);
        var body = Enveloped(J.O(("ops", arr)), "delta", Seq + 1, epoch, hostNowMs);
        PadRecord rec = null;
        try { rec = PadRecord.Json(PadType.State, body); } catch (PadException) { }
        if (rec == null || rec.Payload.Length > maxBytes)
            return Snapshot(model, epoch, hostNowMs, maxBytes);
        // Sent is only moved forward once a record is really produced, so the next diff runs
        // against what the phone last got.
        Seq += 1; Sent = model; Deltas += 1;
        return new List<PadRecord> { rec };
    }
}
