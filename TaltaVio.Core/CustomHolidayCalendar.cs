/*
 * Expands user-defined holidays into dated occurrences on or after a start date. Annual
 * definitions repeat for up to yearsAhead years, and a one-time definition appears once if its
 * fixed year gives a valid date. The result is sorted by date and then by name.
 */
namespace TaltaVio.Core;

public sealed class CustomHolidayCalendar
{
    public IReadOnlyList<CustomHolidayOccurrence> GetOccurrences(
        IEnumerable<CustomHolidayDefinition> definitions,
        DateOnly from,
        int yearsAhead = 2)
    {
        if (yearsAhead < 1) throw new ArgumentOutOfRangeException(nameof(yearsAhead));
        List<CustomHolidayOccurrence> occurrences = [];
        foreach (CustomHolidayDefinition definition in definitions)
        {
            if (definition.RecursAnnually)
            {
                // yearOffset counts only the years that produced an occurrence, so past or invalid
                // dates do not use up a slot, and the search stops after from.Year + 12. For
                // example, Feb 29 from 2025-03-01 with 2 years yields 2028 and 2032.
                for (int yearOffset = 0, year = from.Year; yearOffset < yearsAhead && year <= from.Year + 12; year++)
                {
                    if (!TryCreateDate(year, definition.Month, definition.Day, out DateOnly date) || date < from) continue;
                    occurrences.Add(new(definition.Id, date, definition.Name, true));
                    yearOffset++;
                }
                continue;
            }

            // A non-recurring definition with no Year produces no occurrence.
            if (definition.Year is { } fixedYear
                && TryCreateDate(fixedYear, definition.Month, definition.Day, out DateOnly oneTimeDate)
                && oneTimeDate >= from)
            {
                occurrences.Add(new(definition.Id, oneTimeDate, definition.Name, false));
            }
        }
        return occurrences
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Name)
            .ToArray();
    }

    /// <summary>
    /// Returns false instead of throwing when the DateOnly constructor rejects a year, month or
    /// day.
    /// </summary>
    private static bool TryCreateDate(int year, int month, int day, out DateOnly date)
    {
        try { date = new DateOnly(year, month, day); return true; }
        catch (ArgumentOutOfRangeException) { date = default; return false; }
    }
}
