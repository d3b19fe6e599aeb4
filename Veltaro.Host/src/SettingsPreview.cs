/*
 * Tracks two flags and shows the preview only while both the window is visible and the keypad page
 * is selected.
 */
namespace Veltaro.Host;

public sealed class SettingsPreview
{
    private readonly Action<bool> setVisible;
    private bool shown, keypadPage, on;
    public bool On => on;

    public SettingsPreview(Action<bool> setVisible) => this.setVisible = setVisible;

    public void Page(bool keypad) { keypadPage = keypad; Apply(); }
    public void Window(bool visible) { shown = visible; Apply(); }

    private void Apply()
    {
        var want = shown && keypadPage;
        // Calls setVisible only when the combined state actually changes.
        if (want == on) { return; }
        on = want;
        setVisible(want);
    }
}
