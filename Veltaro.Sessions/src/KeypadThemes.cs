using System.Collections.Generic;

namespace Veltaro.Sessions;

/// The keypad personality theme's stable raw ids and their resolution.
public static class KeypadThemes
{
	/// <summary>
	/// These strings are stored, so renaming one would make saved rows resolve to Frosted.
	/// </summary>
	public const string Frosted = "frosted";
	public const string Bit = "bit";
	public const string Dew = "dew";
	public const string Ember = "ember";
	public const string Neko = "neko";
	public const string Puff = "puff";

	/// The retired id still resolved in stored rows.
	internal const string LegacyMochi = "mochi";

	/// The raw id stored and sent.
	public static string Raw(this KeypadTheme theme) => theme switch {
		KeypadTheme.Bit => Bit,
		KeypadTheme.Dew => Dew,
		KeypadTheme.Ember => Ember,
		KeypadTheme.Neko => Neko,
		KeypadTheme.Puff => Puff,
		_ => Frosted
	};

	/// Null for Frosted; otherwise the raw character id.
	public static string CharacterId(this KeypadTheme theme)
		=> theme is KeypadTheme.Frosted ? null : theme.Raw();

	/// <summary>
	/// True for every value except Frosted, including an undefined enum value.
	/// </summary>
	public static bool IsCharacter(this KeypadTheme theme) => theme is not KeypadTheme.Frosted;

	/// The user-facing name.
	public static string Title(this KeypadTheme theme) => theme switch {
		KeypadTheme.Bit => "Bit",
		KeypadTheme.Dew => "Dew",
		KeypadTheme.Ember => "Ember",
		KeypadTheme.Neko => "Neko",
		KeypadTheme.Puff => "Puff",
		_ => "Frosted"
	};

	/// "" is unset (Frosted); a real character; or an unrecognized value,
	/// which resolves to Frosted.
	public static KeypadTheme Resolve(string raw) => Parse(raw);

	/// Whether a stored value resolves to a real character.
	public static bool IsStoredCharacter(string raw) => IsCharacter(Parse(raw));

	/// Case-sensitive.
	public static KeypadTheme Parse(string raw) => raw switch {
		Bit => KeypadTheme.Bit,
		Dew => KeypadTheme.Dew,
		Ember => KeypadTheme.Ember,
		Neko or LegacyMochi => KeypadTheme.Neko,
		Puff => KeypadTheme.Puff,
		_ => KeypadTheme.Frosted
	};

	/// <summary>
	/// Unlike Parse, unknown values give null and "frosted" is matched, so an explicit Frosted
	/// override survives instead of being dropped.
	/// </summary>
	public static KeypadTheme? TryParse(string raw) => raw switch {
		Frosted => KeypadTheme.Frosted,
		Bit => KeypadTheme.Bit,
		Dew => KeypadTheme.Dew,
		Ember => KeypadTheme.Ember,
		LegacyMochi or Neko => KeypadTheme.Neko,
		Puff => KeypadTheme.Puff,
		_ => null
	};

	/// All valid per-agent overrides from the stored dictionary.  Unrecognized
	/// values are skipped rather than failing the whole setting.
	public static Dictionary<AgentKind, KeypadTheme> Overrides(
		System.Collections.Generic.IReadOnlyDictionary<string, string>? stored)
	{
		var result = new Dictionary<AgentKind, KeypadTheme>();
		if (stored is null) return result;
		foreach (var (key, raw) in stored) {
			// One unrecognized value is skipped, so it never discards the other overrides.
			if (TryParse(raw) is not { } theme) continue;
			// Keys become AgentKind as written, without checking them against known agents.
			result[new AgentKind(key)] = theme;
		}
		return result;
	}

	/// Exact agent override, else the global setting.
	public static KeypadTheme For(KeypadTheme global,
		System.Collections.Generic.IReadOnlyDictionary<AgentKind, KeypadTheme>? overrides,
		AgentKind? agent)
		=> agent is { } a && overrides is not null && overrides.TryGetValue(a, out var theme)
			? theme
			: global;

	/// The five named characters, in id order (Mochi retired).
	public static readonly KeypadTheme[] Characters = {
		KeypadTheme.Bit, KeypadTheme.Dew, KeypadTheme.Ember, KeypadTheme.Neko, KeypadTheme.Puff
	};
}
