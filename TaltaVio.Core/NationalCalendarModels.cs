/*
 * Immutable records for national holidays, shown as dd/MM/yyyy, and user-defined holidays with an
 * optional Year and a recurrence flag.
 */
namespace TaltaVio.Core;

public sealed record NationalHoliday(DateOnly Date, string Name)
{
    public string DisplayDate => Date.ToString("dd/MM/yyyy");
}

public sealed record CustomHolidayDefinition(
    Guid Id,
    string Name,
    int Month,
    int Day,
    int? Year,
    bool RecursAnnually,
    DateTimeOffset CreatedAtUtc);
