namespace Veltaro.App.L10n;

/// <summary>Localised text. English is the source language and no other table ships, so every
/// text resolves to itself.</summary>
public static class Strings
{
    public static string Resolve(string text) => text;
}
