/*
 * Groups an urgent orb state, a lead palette and summary text with a mutable list of travelling
 * key lights.
 */
namespace Veltaro.Render.Keypad;

public sealed record SummaryJob(OrbState Urgent, PaletteSet Lead, SummaryText Text)
{
    public List<KeyLight> Travellers { get; set; } = new();
}
