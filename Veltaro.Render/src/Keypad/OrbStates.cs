/*
 * Maps session activity onto orb states and gives each state a wire string, display word, detail
 * ink colour and membership in overlapping groups.
 */
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

// activity → orb state + wire vocabulary
public static class OrbStates
{
    /// <summary>
    /// Any activity without its own arm becomes Offline.
    /// </summary>
    public static OrbState From(SessionActivity a) => a switch
    {
        SessionActivity.Empty => OrbState.Empty, SessionActivity.Starting => OrbState.Starting,
        SessionActivity.Idle => OrbState.Idle, SessionActivity.Thinking => OrbState.Thinking, SessionActivity.Tool => OrbState.Tool,
        SessionActivity.Streaming => OrbState.Streaming, SessionActivity.WaitingPermission => OrbState.Permission,
        SessionActivity.WaitingQuestion => OrbState.Question, SessionActivity.Done => OrbState.Done, SessionActivity.Error => OrbState.Error,
        SessionActivity.Compacting => OrbState.Compacting,
        _ => OrbState.Offline,
    };
    /// <summary>
    /// The default arm returns "compacting", so Compacting and any state without its own arm share
    /// that string.
    /// </summary>
    public static string Activity(this OrbState s) => s switch
    {
        OrbState.Empty => "empty", OrbState.Offline => "offline", OrbState.Idle => "idle", OrbState.Starting => "starting",
        OrbState.Thinking => "thinking", OrbState.Tool => "tool", OrbState.Streaming => "streaming",
        OrbState.Permission => "waitingPermission", OrbState.Question => "waitingQuestion", OrbState.Done => "done",
        OrbState.Error => "error", _ => "compacting",
    };
    public static bool IsWaiting(this OrbState s) => s is OrbState.Permission or OrbState.Question;
    /// <summary>
    /// Starting counts as working but does not run the age clock; the waiting states run it without
    /// counting as working.
    /// </summary>
    public static bool IsWorking(this OrbState s) => s is OrbState.Starting or OrbState.Thinking or OrbState.Tool or OrbState.Streaming or OrbState.Compacting;

    // the age clock runs for thinking/tool/streaming/compacting and the waiting states
    public static bool RunsAgeClock(this OrbState s) => s is OrbState.Thinking or OrbState.Tool or OrbState.Streaming or OrbState.Compacting || s.IsWaiting();
    /// <summary>
    /// Empty is static but not stopped, Idle is stopped but not static, and Offline and Done are
    /// both.
    /// </summary>
    public static bool IsStatic(this OrbState s) => s is OrbState.Empty or OrbState.Offline or OrbState.Done;
    public static bool IsStoppedOrb(this OrbState s) => s is OrbState.Offline or OrbState.Idle or OrbState.Done;
    /// <summary>
    /// 0xA39482 for the seven listed states; 0xF2E8DC for Empty, Offline, Starting, Tool, Streaming
    /// and anything else.
    /// </summary>
    public static uint DetailInk(this OrbState s) => s is OrbState.Idle or OrbState.Thinking or OrbState.Permission or OrbState.Question or OrbState.Done or OrbState.Error or OrbState.Compacting ? 0xA39482u : 0xF2E8DCu;

    /// <summary>
    /// Empty shows no word, Streaming shows "Writing" and Permission "Waiting", unlike their wire
    /// strings.
    /// </summary>
    public static string StatusWord(this OrbState s) => s switch
    {
        OrbState.Empty => "", OrbState.Offline => "Offline", OrbState.Idle => "Idle", OrbState.Starting => "Starting",
        OrbState.Thinking => "Thinking", OrbState.Tool => "Tool", OrbState.Streaming => "Writing", OrbState.Permission => "Waiting",
        OrbState.Question => "Question", OrbState.Done => "Done", OrbState.Error => "Error", _ => "Compacting",
    };
}
