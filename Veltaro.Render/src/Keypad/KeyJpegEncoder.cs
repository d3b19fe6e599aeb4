using System.Runtime.InteropServices;

namespace Veltaro.Render.Keypad;

/// <summary>The keypad JPEG encoder: one native TurboJPEG compressor for square RGBX images, 4:4:4 with optimized
/// tables, writing into one preallocated no-realloc buffer. Encoded keys must fit in Cap bytes; the ladder picks
/// the highest quality that fits.</summary>
public sealed class KeyJpegEncoder : IDisposable
{
  /// <summary>The absolute size cap.</summary>
  public const int Cap = 4075;

  private readonly int Side;
  private nint handle;
  private unsafe byte* buffer;
  private readonly int capacity;

  /// <summary>Compress calls, and the subset made by the ladder.</summary>
  public long Encodes { get; private set; }
  public long LadderEncodes { get; private set; }

  /// <summary>The quality the last ladder call emitted; null before any call and after Invalidate().</summary>
  public int? LastLadderQuality { get; private set; }

  /// <summary>Whether a ladder call may start from the last emitted quality.</summary>
  public bool LadderStartsAtLastQuality { get; set; } = true;

  /// <summary>The failure text of the last failed call; empty while healthy.</summary>
  public string LastError { get; private set; } = "";

  /// <summary>
  /// lastQuality is -1 unless the latest Compress succeeded; lastSize keeps the last successful
  /// size even after a later failure.
  /// </summary>
  private int lastQuality = -1, lastSize = -1;

  public unsafe KeyJpegEncoder(int side = 118)
  {
    this.Side = side;
    // A failed init leaves a zero handle; every Compress then reports the failure instead of
    // throwing here.
    this.handle = TurboJpeg.tj3InitVersion(TurboJpeg.InitCompress, 3002000);
    // Worst-case output size for 4:4:4 at this side, so with NOREALLOC any legal output fits the
    // one buffer.
    this.capacity = (int)TurboJpeg.tj3JPEGBufSize(this.Side, this.Side, TurboJpeg.Samp444);
    this.buffer = (byte*)NativeMemory.Alloc((nuint)Math.Max(this.capacity, 1));
    if (this.handle != nint.Zero)
    {
      TurboJpeg.tj3Set(this.handle, TurboJpeg.ParamSubsamp, TurboJpeg.Samp444);
      TurboJpeg.tj3Set(this.handle, TurboJpeg.ParamOptimize, 1);
      TurboJpeg.tj3Set(this.handle, TurboJpeg.ParamNoRealloc, 1);
    }
  }

  /// <summary>Compress side×side RGBX at the given quality into the fixed buffer; the encoded size, or null on
  /// failure with LastError set.</summary>
  public unsafe int? Compress(byte[] rgbx, int quality)
  {
    this.Encodes++;
    // Cleared first so a failed call never leaves a stale quality that the ladder would mistake
    // for the buffer's contents.
    this.lastQuality = -1;
    if (this.handle == nint.Zero) { this.LastError = "tj3Init failed"; return null; }
    if (rgbx.Length < this.Side * this.Side * 4) { this.LastError = "rgbx buffer too small"; return null; }
    if (TurboJpeg.tj3Set(this.handle, TurboJpeg.ParamQuality, quality) != 0)
    {
      this.LastError = TurboJpeg.ErrorOf(this.handle);
      return null;
    }
    var p = this.buffer;
    var size = (nuint)this.capacity;
    fixed (byte* src = rgbx)
      if (TurboJpeg.tj3Compress8(this.handle, src, this.Side, this.Side * 4, this.Side,
          TurboJpeg.PixelRgbx, &p, &size) != 0)
      {
        this.LastError = TurboJpeg.ErrorOf(this.handle);
        return null;
      }
    // The buffer must not have been reallocated or outgrown.
    if (p != this.buffer || size > (nuint)this.capacity)
    {
      this.LastError = "turbojpeg reallocated a NOREALLOC buffer";
      return null;
    }
    this.lastQuality = quality;
    this.lastSize = (int)size;
    return (int)size;
  }

  /// <summary>A copy of the bytes the last successful Compress wrote.</summary>
  public unsafe byte[] LastBytes() => this.lastSize < 0
    ? []
    : new ReadOnlySpan<byte>(this.buffer, this.lastSize).ToArray();

  /// <summary>Encode, then copy out. Null on failure (LastError).</summary>
  public byte[]? Encode(byte[] rgbx, int quality) => this.Compress(rgbx, quality) is null ? null : this.LastBytes();

  /// <summary>The ladder path: returns the emitted bytes and quality, or null with the error on failure.
  /// LadderEncodes counts the compress calls the ladder makes.</summary>
  public (byte[] bytes, int q)? Encode(byte[] rgbx, int minimumQuality, bool fromLastQuality, out string error)
  {
    // Both the instance switch and the caller must allow it; otherwise the ladder starts cold from
    // the top rung.
    var last = this.LadderStartsAtLastQuality && fromLastQuality ? this.LastLadderQuality : null;
    var chosen = ChooseFromLast(q => { this.LadderEncodes++; return this.Compress(rgbx, q); }, minimumQuality, last);
    if (chosen is null) { error = this.LastError.Length > 0 ? this.LastError : "jpeg encode failed"; return null; }
    this.LastLadderQuality = chosen.Value.Q;
    // The ladder may pick a rung other than the last one compressed (for example the rung above),
    // so the buffer is re-encoded at the chosen quality before copying.
    if (this.lastQuality != chosen.Value.Q && this.Compress(rgbx, chosen.Value.Q) is null)
    { error = this.LastError; return null; }
    error = "";
    return (this.LastBytes(), chosen.Value.Q);
  }

  /// <summary>Drop the ladder's previous emitted quality.</summary>
  public void Invalidate() => this.LastLadderQuality = null;

  /// <summary>The ladder rungs in first-fit order.</summary>
  public static readonly int[] Ladder = [86, 82, 78, 74, 70];

  /// <summary>The probe rungs: the ladder rungs at or above the floor, then minus 4 down to the floor, ending with
  /// the floor itself when it is above 20 and not yet reached.</summary>
  public static List<int> Probes(int minimumQuality)
  {
    var rungs = new List<int>();
    foreach (var q in Ladder) if (q >= minimumQuality) rungs.Add(q);
    for (var q = Ladder[^1] - 4; q >= minimumQuality; q -= 4) rungs.Add(q);
    // The floor is appended when no rung reached it, e.g. floor 62: 86,82,78,74,70,66,62 already
    // ends at 62; floor 64 gives ...,70,66,64. An empty list always gets the floor so there is at
    // least one probe.
    if (rungs.Count == 0 || minimumQuality > 20 && rungs[^1] > minimumQuality) rungs.Add(minimumQuality);
    return rungs;
  }

  /// <summary>The ladder with one remembered rung: tries the rung above the remembered one first, and walks down
  /// from the remembered rung when that does not fit; without a usable remembered rung, walks from the top.</summary>
  public static (int Size, int Q)? ChooseFromLast(Func<int, int?> sizeAt, int minimumQuality, int? last)
  {
    var rungs = Probes(minimumQuality);
    var sizes = new int?[rungs.Count];
    // Each rung is compressed at most once per call, and a null size (compress error) is cached as
    // a retry.
    int? SizeOf(int h) => sizes[h] ??= sizeAt(rungs[h]);
    int? TopDown(int from)
    {
      for (var h = from; ; h++)
      {
        if (SizeOf(h) is not { } n) return null;
        // The last rung is returned even when oversized, so a result is always produced unless a
        // compress fails.
        if (n <= Cap || h == rungs.Count - 1) return h;
      }
    }
    // A remembered rung not on the ladder indexes nowhere: the top rung, exactly the cold-start path.
    var i = last is { } l ? rungs.IndexOf(l) : -1;
    int? hit;
    if (i > 0)
    {
      if (SizeOf(i - 1) is not { } up) return null;     // a compress must fail loudly, never claim a hit
      // Stepping up only one rung per call lets quality recover gradually; if it does not fit, the
      // walk resumes at the remembered rung downward.
      hit = up <= Cap ? i - 1 : TopDown(i);
    }
    else
      hit = TopDown(0);   // i == 0 is the top rung itself; -1 is a stale/foreign remembrance
    if (hit is not { } at) return null;
    return (sizes[at]!.Value, rungs[at]);
  }

  /// <summary>
  /// Stateless first-fit over the same probes: the highest rung at or above the floor that fits,
  /// else the lowest tried.
  /// </summary>
  public static (int size, int q)? Choose(Func<int, int?> sizeAt, int minimumQuality)
  {
    int? chosenSize = null; var chosenQ = 0;
    foreach (var q in Ladder)
    {
      if (q < minimumQuality) continue;
      if ((chosenSize = sizeAt(q)) is null) return null;   // a compress ERROR (not oversize) fails loudly
      chosenQ = q;
      if (chosenSize <= Cap) break;
    }
    for (var q = Ladder[^1] - 4; !(chosenSize <= Cap) && q >= minimumQuality; q -= 4)
    {
      if ((chosenSize = sizeAt(q)) is null) return null;
      chosenQ = q;
    }
    if (minimumQuality > 20 && chosenSize > Cap && chosenQ > minimumQuality)
    {
      if ((chosenSize = sizeAt(minimumQuality)) is null) return null;
      chosenQ = minimumQuality;
    }
    // Reached only when no ladder rung is at or above the floor (floor above 86), so the floor
    // itself is encoded.
    if (chosenSize is null) { chosenSize = sizeAt(minimumQuality); chosenQ = minimumQuality; }
    return chosenSize is { } s ? (s, chosenQ) : null;
  }

  private unsafe void Release()
  {
    // Handle and buffer are zeroed after freeing so Dispose followed by the finalizer, or a second
    // Dispose, frees nothing twice.
    if (this.handle != nint.Zero) { TurboJpeg.tj3Destroy(this.handle); this.handle = nint.Zero; }
    if ((nuint)this.buffer != 0) { NativeMemory.Free(this.buffer); this.buffer = null; }
  }

  public void Dispose() { this.Release(); GC.SuppressFinalize(this); }
  /// <summary>
  /// Native memory and the TurboJPEG handle are freed here too if Dispose is never called.
  /// </summary>
  ~KeyJpegEncoder() => this.Release();
}
