using System.Runtime.Versioning;

namespace Veltaro.App;

/// <summary>The popover panel's matte: one near-black tone across every backend.</summary>
public static class PopoverMaterial
{
    /// <summary>#242424</summary>
    public static ChromeColor PanelBackground => PopoverChrome.MaterialColor;
}
