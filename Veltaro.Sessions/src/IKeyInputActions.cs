/*
 * Declares the actions keypad input drives, from session taps and holds to focus, paging, subagent
 * views, approvals and question answers, letting input handling call through one interface.
 */
namespace Veltaro.Sessions;

public interface IKeyInputActions
{
    void NoteKeypadInput();
    void TapSession(SessionSnapshot session, int key);
    void HoldSession(SessionSnapshot session, int key);
    void ToggleOverlay();
    void FocusFirstWaiting();
    void ExitFocus();
    void FocusStep(int delta);
    void Page(int delta);
    void OpenSubagentsView();
    void ReleaseKeypad();
    /// <summary>
    /// Begin/Cancel/Commit groups split a press into start, abandon and complete steps.
    /// </summary>
    void BeginAllowHold();
    void CancelAllowHold();
    void CommitAllow();
    void Deny();
    void BeginDenyPress();
    void CancelDenyPress();
    void CommitDenyPress();
    void CloseSubagentsView();
    void TapSubagent(int key);
    void TapSubagent(string uid, int key);
    void CloseSubagentFocus();
    void TapTopic(string id);
    void FocusWaitingTarget(HubNavigationTarget target);
    void PickOption(int option);
    void QuestionNext();
    void BeginSendHold();
    void CancelSendHold();
    void CommitSend();
    void QuestionOther();
    void QuestionStep(int delta);
}
