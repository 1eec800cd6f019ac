/*
 * Immutable record tying a local date's holiday to a template; CustomHolidayId defaults to null.
 */
namespace TaltaVio.Core;

public sealed record HolidayAssignment(
    Guid Id,
    DateOnly LocalDate,
    string HolidayName,
    Guid TemplateId,
    bool SuppressWeeklySchedule,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc,
    Guid? CustomHolidayId = null);
