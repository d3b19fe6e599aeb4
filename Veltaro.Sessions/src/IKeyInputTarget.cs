/*
 * Declares what the pad's key input reads from the view it drives: whether keys act, focus and
 * approval state, and which session, subagent or topic a numbered key would press. Members with
 * bodies are defaults, so an implementer only has to supply the members without one.
 */
namespace Veltaro.Sessions;

/// <summary>
/// What the pad's key input can ask of the view it drives.
/// </summary>
public interface IKeyInputTarget : IKeyInputActions
{
    bool KeyActionsEnabled { get; }

    bool IsFocused { get; }

    SessionSnapshot? PressTarget(int key);

    SessionSnapshot? FocusHeaderTarget();

    bool ApprovalPending { get; }

    bool IsSubagentsView { get; }

    bool ShowsSubagent(int key);

    /// <summary>
    /// Allow and deny both follow ApprovalPending unless an implementer overrides them separately.
    /// </summary>
    bool AllowPending => ApprovalPending;

    bool DenyPending => ApprovalPending;

    bool IsSubagentFocused => false;

    PadMode? InputMode => null;

    ulong InputNavigationRevision => 0;

    bool TopicPickerOpen => false;

    string? TopicPressTarget(int key) => null;

    HubNavigationTarget? DisplayedHubTarget() => null;

    string? SubagentPressTarget(int key) => null;

    bool QuestionViewActive => false;

    DateTimeOffset? QuestionArmedAt => null;

    QuestionViewState? QuestionPressState => null;

    DateTimeOffset? QuestionNavigationArmedAt => QuestionArmedAt;

    bool QuestionSendReady => false;

    bool QuestionPages => false;
}
