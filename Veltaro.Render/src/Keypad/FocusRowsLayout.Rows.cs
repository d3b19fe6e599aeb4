namespace Veltaro.Render.Keypad;

public sealed partial class FocusRowsLayout
{
    /// <summary>Lays wrapped segments (three per visual line) into the six tiles: tiles 0–2 are
    /// the focus row, six lines deep; tiles 3–5 the bottom row (row 3), used for two more lines
    /// while row3 is on. The newest lines sit at the bottom of the window: a window of
    /// StreamWindow lines with row 3, HeldWindow without, blended by shrink (1 = no row 3), and
    /// roll (1 → 0) eases a newly born line up into place. Lines listed in clipped are left out.</summary>
    private FocusRowsLayout(List<(string Text, int Start)> segs, double roll, double shrink, bool row3, bool caret,
        double advance, HashSet<int>? clipped)
    {
        var tiles = Enumerable.Range(0, 6).Select(i => new List<Line>()).ToArray();
        int n = (segs.Count + 2) / 3;
        VisualLines = segs.Count;
        double caretX = 0, caretY = 0;
        int caretTile = -1;
        for (int j = 0; j < n; j++)
        {
            if (clipped is not null && clipped.Contains(j)) continue;
            int fromTail = n - 1 - j;
            double wide = n > StreamWindow ? StreamWindow - 1 - fromTail + roll : j;
            double narrow = n > HeldWindow ? HeldWindow - 1 - fromTail + roll : j;
            double p = wide + (narrow - wide) * shrink;
            // A line scrolling out above the window fades over its last pitch.
            double alpha = Math.Clamp(1 + p, 0, 1);
            if (alpha <= 0) continue;
            bool newest = j == n - 1;
            for (int k = 0; k < 3 && j * 3 + k < segs.Count; k++)
            {
                string text = segs[j * 3 + k].Text;
                double top = FirstBase + p * Pitch;
                // The focus row takes lines whose baseline can still reach the key; row 3 the ones
                // that have moved below it, clipped at Row3Clip.
                if (p < RowLines && text.Length > 0) tiles[k].Add(new Line(text, top, alpha, newest));
                double below = FirstBase + (p - RowLines) * Pitch;
                if (row3 && p > RowLines - 1 && below <= Row3Clip && text.Length > 0) tiles[3 + k].Add(new Line(text, below, alpha, newest));
                if (newest && (text.Length > 0 || k == 0))
                {
                    caretTile = p >= RowLines && row3 ? 3 + k : k;
                    caretX = Border.Position + text.Length * advance;
                    caretY = caretTile >= 3 ? below : top;
                }
            }
        }
        // With nothing typed yet the caret waits at the start of the first line.
        if (caret && n == 0) { caretTile = 0; caretX = Border.Position; caretY = FirstBase; }
        Tiles = tiles.Select((lines, i) => new Tile { Lines = lines, BottomRow = i >= 3 }).ToList();
        if (caret && caretTile >= 0) { Tiles[caretTile].CaretX = caretX; Tiles[caretTile].CaretY = caretY; }
    }
}
