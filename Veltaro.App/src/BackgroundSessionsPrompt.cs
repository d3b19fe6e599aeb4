/*
 * Offers, the first time background sessions are detected, to turn on the showBackgroundSessions
 * pref. Detected opens the prompt through the presenter and passes the Accept and Decline
 * callbacks. Either answer records that the prompt was shown, clears the asking flag and closes
 * the presenter. Accept also switches the pref on first.
 */
using Veltaro.Host;

namespace Veltaro.App;

/// First-run consent text.
public sealed record BackgroundSessionsPromptView(string Title, string Body, string Accept, string Decline)
{
    public static BackgroundSessionsPromptView Copy() => new(
        Title: "Show background sessions?",
        Body: "Claude Code is running sessions in the background, from agent view or claude --bg. Veltaro can show them on the keypad and phone pad like your other sessions. You can change this later in Settings.",
        Accept: "Show Them",
        Decline: "Not Now");
}

public sealed class BackgroundSessionsPrompt
{
    private readonly AppSettingsStore prefs;
    private readonly IBackgroundSessionsPresenter presenter;
    private bool asking;

    public BackgroundSessionsPrompt(AppSettingsStore prefs, IBackgroundSessionsPresenter presenter)
    {
        this.prefs = prefs;
        this.presenter = presenter;
    }

    /// Asks at most once: silent while a prompt is open, once the switch is already on,
    /// or once the prompt has been answered.
    public void Detected()
    {
        if (asking || presenter.IsOpen) return;
        if (prefs.GetBoolean("showBackgroundSessions")) return;
        if (prefs.GetBoolean("veltaro.app.backgroundSessionsPromptShown")) return;

        // This is set before Show, so a Detected call made while Show runs returns at once.
        asking = true;
        presenter.Show(BackgroundSessionsPromptView.Copy(), Accept, Decline);
    }

    private void Accept()
    {
        prefs.Set("showBackgroundSessions", System.Text.Json.Nodes.JsonValue.Create(true)!);
        Answered();
    }

    private void Decline() => Answered();

    private void Answered()
    {
        // The prompt is marked as shown on both answers, so a decline is never asked again.
        prefs.Set("veltaro.app.backgroundSessionsPromptShown", System.Text.Json.Nodes.JsonValue.Create(true)!);
        asking = false;
        presenter.Close();
    }
}
