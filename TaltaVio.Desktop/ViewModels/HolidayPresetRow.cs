/*
 * Pairs a holiday preset with its items and an audio summary, exposing the id, the name and an
 * item-count line for display.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public sealed record HolidayPresetRow(
    HolidayProgramPreset Preset,
    IReadOnlyList<HolidayProgramPresetItem> Items,
    string AudioSummary)
{
    public Guid Id => Preset.Id;
    public string Name => Preset.Name;
    public string Summary => $"{Items.Count} áudio(s) · {AudioSummary}";
}
