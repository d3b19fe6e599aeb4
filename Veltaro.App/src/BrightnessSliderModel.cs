using System.Text.Json.Nodes;

namespace Veltaro.App;

/// The Brightness page's model, testable without WinUI: a continuous 0.3–1.0 slider over the
/// `brightness` preference. `refreshing` keeps programmatically showing the persisted value
/// from echoing back into the preference.
public sealed class BrightnessSliderModel
{
    public const double Minimum = 0.3;
    public const double Maximum = 1.0;
    private AppSettingsStore prefs;
    private bool refreshing;

    public BrightnessSliderModel(AppSettingsStore prefs)
    {
        this.prefs = prefs;
    }

    /// Shows the persisted brightness clamped into 0.3–1.0; returns the clamped value.
    public double Refresh(Action<double> show)
    {
        // An out-of-range stored value is clamped for display only; it is not written back until
        // the user moves the slider.
        var current = Math.Clamp(prefs.GetNumber("brightness"), Minimum, 1.0);
        refreshing = true;
        // The finally clears refreshing even if show throws, so later user changes are still
        // saved.
        try { show(current); }
        finally { refreshing = false; }
        return current;
    }

    /// The WinUI `ValueChanged` handler. Persists the value, rounded to two decimals, iff the change was user-made.
    public void SliderChanged(double value)
    {
        if (refreshing) return;
        // Rounding keeps slider jitter like 0.7000001 from storing long decimals; e.g. 0.456 is
        // stored as 0.46.
        prefs.Set("brightness", JsonValue.Create(Math.Round(value, 2))!);
    }
}
