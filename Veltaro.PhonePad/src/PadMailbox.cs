using System;
using System.Collections.Generic;

namespace Veltaro.PhonePad;

/// The outgoing queue of one connection: control records first (at most 32
/// waiting), then the staged state records, then the newest frame of each key in
/// round-robin key order.
public sealed class PadMailbox
{
    /// Called when a superseded or unsent frame leaves the queue.
    public Action<PadRecord> OnFrameDropped { get; set; }
    /// <summary>
    /// Control records; Control throws Capacity once 32 are waiting.
    /// </summary>
    private readonly List<PadRecord> controls = new List<PadRecord>();
    /// <summary>
    /// At most one frame per key; a newer frame replaces the older and reports it dropped.
    /// </summary>
    private readonly Dictionary<int, PadRecord> frames = new Dictionary<int, PadRecord>();
    /// <summary>
    /// The key the round-robin scan starts from, so one busy key cannot starve the others.
    /// </summary>
    private int nextKey;
    /// The staged state records; each SetState replaces them.
    private List<PadRecord> stateRecords = new List<PadRecord>();
    /// The layout epoch currently being drained. A different epoch discards every
    /// queued key frame, so frames of the old layout are never sent after it.
    private uint? layoutEpoch;
    public int PendingFrames => frames.Count;

    public void Control(PadRecord record)
    {
        // Beyond 32 waiting controls the connection fails with Capacity instead of growing the
        // queue.
        if (controls.Count >= 32) { throw new PadException(PadFailureKind.Capacity, null); }
        controls.Add(record);
    }

    public void Frame(int key, PadRecord record)
    {
        // The superseded frame is reported before it is overwritten.
        if (frames.TryGetValue(key, out PadRecord previous)) { OnFrameDropped?.Invoke(previous); }
        frames[key] = record;
    }

    /// Stages the state records of one send cycle in their sent order, replacing
    /// whatever is waiting. A replaced state record is not reported dropped.
    public void SetState(List<PadRecord> records)
    {
        stateRecords = records;
    }

    public IReadOnlyList<PadRecord> PendingState => stateRecords;

    /// Discards the queued frames, the staged state records and any queued layout
    /// record.
    public void SuppressPresentation()
    {
        DropFrames();
        stateRecords.Clear();
        // Other control records stay queued.
        controls.RemoveAll(r => r.Type == PadType.Layout);
    }

    /// Discards every queued, not-yet-drained frame.
    public void ClearFrames()
    {
        DropFrames();
    }

    /// Queues a layout record. A different epoch first discards the queued frames.
    public void Layout(PadRecord record)
    {
        if (record.Type != PadType.Layout
            || record.Object()?.Get("epoch") is not JNum epoch
            || !PadJson.Number(epoch).HasValue)
        {
            throw new PadException(PadFailureKind.ProtocolViolation, null);
        }
        // A layout epoch is taken as its low 32 bits.
        uint newEpoch = (uint)PadJson.Number(epoch).Value;
        if (layoutEpoch != newEpoch)
        {
            // Frames are discarded before the layout record is queued, so no old-layout frame
            // remains to go out after it.
            ClearFrames();
            layoutEpoch = newEpoch;
        }
        Control(record);
    }

    /// <summary>
    /// Returns null when nothing is queued. Order: controls, then staged state records, then one
    /// frame per call.
    /// </summary>
    public PadRecord Next()
    {
        if (controls.Count > 0)
        {
            PadRecord control = controls[0];
            controls.RemoveAt(0);
            return control;
        }
        if (stateRecords.Count > 0)
        {
            PadRecord state = stateRecords[0];
            stateRecords.RemoveAt(0);
            return state;
        }
        for (int offset = 0; offset < 9; offset++)
        {
            int key = (nextKey + offset) % 9;
            if (!frames.TryGetValue(key, out PadRecord frame)) { continue; }
            // The next scan starts after the key just sent. Example: frames on keys 2 and 5 with
            // nextKey 3 send 5 first, then 2.
            nextKey = (key + 1) % 9;
            frames.Remove(key);
            return frame;
        }
        return null;
    }

    private void DropFrames()
    {
        // Every discarded frame is reported before the dictionary is cleared.
        foreach (PadRecord record in frames.Values) { OnFrameDropped?.Invoke(record); }
        frames.Clear();
    }
}
