/*
 * Lists twelve orb states in declaration order, so Empty equals zero.
 */
namespace Veltaro.Render.Keypad;

public enum OrbState
{
    Empty, Offline, Idle, Starting, Thinking, Tool, Streaming,
    Permission, Question, Done, Error, Compacting
}
