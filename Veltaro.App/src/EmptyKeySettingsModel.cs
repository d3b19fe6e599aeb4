/*
 * Holds the Settings draft for the link opened when an empty key is pressed, checking each edit
 * with EmptyKeyUrlValidator and passing only accepted values to the save callback, while a
 * rejected edit keeps the last saved value and gets its wording from EmptyKeySettingsCopy.Error.
 */
using System;
using Veltaro.Host;
using Veltaro.Sessions;

namespace Veltaro.App;

public static class EmptyKeySettingsCopy
{
    public const string Title = "Press an empty key";
    public const string Caption =
        "Optional. Pressing a key with no session, on the keypad, phone or Veltaro menu, opens this link on this computer. Leave blank to do nothing.";
    public const string Placeholder = "https://… or yourapp://…";
    public const string Clear = "Clear";

    /// <summary>
    /// A null error, or any kind not listed here, maps to null, which leaves no message to show.
    /// </summary>
    public static string? Error(EmptyKeyUrlError? error) => error switch
    {
        EmptyKeyUrlError.TooLong =>
            "This link is too long. Use 512 characters or fewer.",
        EmptyKeyUrlError.Malformed =>
            "Enter a full link, with no spaces, that starts with https:// or an app prefix such as yourapp://.",
        EmptyKeyUrlError.ForbiddenScheme =>
            "Veltaro does not open this kind of link, for your safety. Use an https:// link or an app link.",
        EmptyKeyUrlError.InsecureHTTP =>
            "Use https:// for web links. Plain http:// works only for localhost.",
        _ => null,
    };
}

/// <summary>
/// Draft, validation and save for the Settings empty-key setting. Saving is immediate,
/// and only a value the validator accepts is saved.
/// </summary>
public sealed class EmptyKeySettingsModel
{
    private readonly Action<string> save;

    public EmptyKeySettingsModel(string savedValue, Action<string> save)
    {
        this.SavedValue = this.Draft = savedValue;
        this.save = save;
    }

    public string Draft { get; private set; }
    public string SavedValue { get; private set; }
    public string? ErrorMessage { get; private set; }
    /// <summary>
    /// Based on the draft, not the saved value, so a rejected entry can still be cleared.
    /// </summary>
    public bool CanClear => this.Draft.Length > 0;

    public void Edit(string raw)
    {
        this.Draft = raw;
        if (EmptyKeyUrlValidator.TryValidate(raw, out _, out var error))
        {
            // Surrounding whitespace never reaches storage.
            this.SavedValue = raw.Trim(' ', '\t', '\r', '\n');
            this.ErrorMessage = null;
            this.save(this.SavedValue);
        }
        else
        {
            // SavedValue stays as it was and save is not called, so storage keeps the last
            // accepted link.
            this.ErrorMessage = EmptyKeySettingsCopy.Error(error);
        }
    }

    /// <summary>
    /// Goes through Edit, so clearing is validated and saved like typed text.
    /// </summary>
    public void Clear() => this.Edit("");
}
