/*
 * Groups weekly schedule entries into a single display row. Shared settings come from the first
 * entry, and the row summarises the days, times and enabled state across all entries.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public sealed record ScheduleRow(
    IReadOnlyList<WeeklySchedule> Items,
    string AudioName)
{
    /// <summary>
    /// Items must hold at least one entry. The first entry supplies the group's configuration,
    /// priority and player rule.
    /// </summary>
    public WeeklySchedule Schedule => Items[0];
    public Guid ConfigurationId => Schedule.EffectiveConfigurationId;
    public string State =>
        Items.All(x => x.IsEnabled) ? "Ativo"
        : Items.Any(x => x.IsEnabled) ? "Parcial"
        : "Inativo";
    public string Days => string.Join(", ",
        Items.Select(x => x.DayOfWeek).Distinct().OrderBy(DayOrder).Select(DayName));
    public string TimeRule
    {
        get
        {
            // Only times on the first entry's day are used. Two or more times are read as a series
            // stepped by the first gap, e.g. 08:00, 08:30 and 09:00 give "08:00–09:00, a cada 30
            // min".
            var times = Items.Where(x => x.DayOfWeek == Schedule.DayOfWeek)
                .Select(x => x.LocalTime).Distinct().Order().ToArray();
            if (times.Length == 1) return $"às {times[0]:HH:mm}";
            var minutes = (int)(times[1] - times[0]).TotalMinutes;
            var every = minutes % 60 == 0 ? $"{minutes / 60}h" : $"{minutes} min";
            return $"{times[0]:HH:mm}–{times[^1]:HH:mm}, a cada {every}";
        }
    }
    public string SpotifyRule => Schedule.ResumeSpotifyAfterPlayback
        ? "Player retoma"
        : "Player fica pausado";
    public string Summary => $"{Days} · {TimeRule} · prioridade {Schedule.Priority} · {SpotifyRule} · {State}";
    private static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday => "Dom",
        DayOfWeek.Monday => "Seg",
        DayOfWeek.Tuesday => "Ter",
        DayOfWeek.Wednesday => "Qua",
        DayOfWeek.Thursday => "Qui",
        DayOfWeek.Friday => "Sex",
        _ => "Sáb"
    };
    /// <summary>
    /// Sunday sorts as 7, so day lists start on Monday.
    /// </summary>
    private static int DayOrder(DayOfWeek day) => day == DayOfWeek.Sunday ? 7 : (int)day;
}
