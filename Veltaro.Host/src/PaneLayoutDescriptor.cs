/*
 * Works out pane grid geometry in points and in pixels scaled by BackingScale, and records which
 * pending approval was shown. Create turns a form factor into columns, tile size, hub size and
 * focus canvas size. Pixels and AllSizes map keys 0 to 8 to pixel sizes, and FocusCanvasPixels
 * scales the whole canvas. PanePresentedApproval copies a pending approval and later checks
 * whether a session's approval is still the same one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Host;

public sealed record PaneLayoutDescriptor(
    string FormFactor,
    int Columns,
    double TileWidth,
    double TileHeight,
    double HubWidth,
    double HubHeight,
    double Gap,
    double BackingScale,
    double FocusCanvasWidth,
    double FocusCanvasHeight)
{
    public static PaneLayoutDescriptor Create(PaneFormFactor factor, double backingScale = 2)
    {
        // Auto falls back to Keypad, so the later switches never see Auto.
        var clean = factor == PaneFormFactor.Auto ? PaneFormFactor.Keypad : factor;
        var columns = clean switch
        {
            PaneFormFactor.Keypad => 3,
            PaneFormFactor.Portrait => 2,
            PaneFormFactor.Landscape => 4,
            PaneFormFactor.List => 1,
            _ => 3
        };
        var (tileWidth, tileHeight) = clean switch
        {
            PaneFormFactor.Landscape => (142.5, 128.0),
            PaneFormFactor.List => (390.0, 72.0),
            _ => (192.0, 104.0)
        };
        const double gap = 6;
        // Keypad uses a fixed 3x3 grid. Other layouts use integer division 8 / columns, giving 4
        // rows for Portrait, 2 for Landscape and 8 for List.
        var rows = clean == PaneFormFactor.Keypad ? 3 : 8 / columns;
        // Gaps fall only between tiles. For Keypad, the width is 3*192+2*6=588 and the height is
        // 3*104+2*6=324.
        var width = columns * tileWidth + (columns - 1) * gap;
        var height = rows * tileHeight + (rows - 1) * gap;
        // In Keypad the hub is just another tile. In every other layout it spans the full grid
        // width and is 64 high.
        var (hubWidth, hubHeight) = clean == PaneFormFactor.Keypad ? (tileWidth, tileHeight) : (width, 64.0);
        return new PaneLayoutDescriptor(
            clean switch { PaneFormFactor.Keypad=>"keypad", PaneFormFactor.Portrait=>"portrait", PaneFormFactor.List=>"list", _=>"landscape" },
            columns,
            tileWidth,
            tileHeight,
            hubWidth,
            hubHeight,
            gap,
            backingScale,
            width,
            height+(clean==PaneFormFactor.Keypad?0:70));
    }
    public (int Width,int Height) Pixels(int key)
    {
        // Only keys 0 to 8 exist. Key 8 is the hub slot.
        if(key is < 0 or > 8)throw new ArgumentOutOfRangeException(nameof(key));
        var (w,h)=key==8&&FormFactor!="keypad"?(HubWidth,HubHeight):(TileWidth,TileHeight);
        // Rounding is away from zero, so a Landscape width of 142.5 at scale 1 becomes 143, not
        // 142.
        return((int)Math.Round(w*BackingScale,MidpointRounding.AwayFromZero),(int)Math.Round(h*BackingScale,MidpointRounding.AwayFromZero));
    }
    public IReadOnlyList<(int Width,int Height)> AllSizes()
    {
        return Enumerable.Range(0,9).Select(Pixels).ToList();
    }
    public (int Width,int Height) FocusCanvasPixels=>((int)Math.Round(FocusCanvasWidth*BackingScale,MidpointRounding.AwayFromZero),(int)Math.Round(FocusCanvasHeight*BackingScale,MidpointRounding.AwayFromZero));
}
public sealed record PaneFocusRect(string Id,int Key,string Role,string Action,string Label,double X,double Y,double W,double H);
public sealed record PanePresentedApproval(string SessionUid,string RequestId,string ToolName,string CommandSummary,string? Command=null,string? RequestText=null)
{
    public static PanePresentedApproval From(string sessionUid,Veltaro.Sessions.PendingApprovalInfo info)
        =>new(sessionUid,info.RequestID,info.ToolName,info.CommandSummary,info.Command,info.RequestText);
    /// <summary>
    /// All six fields must match by ordinal comparison. A null Command or RequestText matches only
    /// null.
    /// </summary>
    public bool Matches(Veltaro.Sessions.SessionSnapshot session,Veltaro.Sessions.PendingApprovalInfo info)
        =>string.Equals(SessionUid,session.Uid,StringComparison.Ordinal)
        &&string.Equals(RequestId,info.RequestID,StringComparison.Ordinal)
        &&string.Equals(ToolName,info.ToolName,StringComparison.Ordinal)
        &&string.Equals(CommandSummary,info.CommandSummary,StringComparison.Ordinal)
        &&string.Equals(Command,info.Command,StringComparison.Ordinal)
        &&string.Equals(RequestText,info.RequestText,StringComparison.Ordinal);
}
