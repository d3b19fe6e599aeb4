using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class OrbPaletteTests
{
    [Fact]
    public void GeneratedPaletteOnTheReferenceHueReproducesTheReferenceRamps()
    {
        // An empty state map keeps every colour derived but makes the spec differ from Claude's,
        // so the recipe runs instead of the shipped table being returned.
        var generated = OrbPalette.Make(AdapterPaletteSpec.Claude with { States = new Dictionary<SessionActivity, uint>() });
        Assert.NotSame(OrbPalette.Reference, generated);
        Assert.Equal(OrbPalette.Reference.Ramps.Keys.Order(), generated.Ramps.Keys.Order());
        foreach (var (state, stops) in OrbPalette.Reference.Ramps)
        {
            var derived = generated.Ramps[state];
            Assert.Equal(stops.Length, derived.Length);
            // The table is the hand-tuned original of the recipe: every derived stop sits below
            // a just-noticeable difference (about 2 in ΔE_OK × 100) from it.
            for (var i = 0; i < stops.Length; i++)
                Assert.True(OkLabMath.DeltaE(stops[i], derived[i]) < 2, $"{state}[{i}]: #{stops[i]:x6} vs #{derived[i]:x6}");
        }
    }
}
