/*
 * Builds Brazil's national holidays for a given year and lists the ones that fall within a window
 * of months from a start date. Every holiday has a fixed day of the year except Good Friday, which
 * is derived from Easter Sunday. GetUpcoming generates the holidays of the start year and the
 * following year through GetForYear, so a window that crosses New Year still picks up the January
 * holiday.
 */
namespace TaltaVio.Core;

public sealed class BrazilNationalHolidayCalendar
{
    public IReadOnlyList<NationalHoliday> GetForYear(int year)
    {
        // Good Friday is two days before Easter Sunday, so Easter is computed first. For 2024,
        // Easter is March 31 and Good Friday is March 29.
        DateOnly easter = CalculateEasterSunday(year);
        return [
            new(new DateOnly(year, 1, 1), "Confraternização Universal"),
            new(easter.AddDays(-2), "Paixão de Cristo"),
            new(new DateOnly(year, 4, 21), "Tiradentes"),
            new(new DateOnly(year, 5, 1), "Dia Mundial do Trabalho"),
            new(new DateOnly(year, 9, 7), "Independência do Brasil"),
            new(new DateOnly(year, 10, 12), "Nossa Senhora Aparecida"),
            new(new DateOnly(year, 11, 2), "Finados"),
            new(new DateOnly(year, 11, 15), "Proclamação da República"),
            new(new DateOnly(year, 11, 20), "Dia Nacional de Zumbi e da Consciência Negra"),
            new(new DateOnly(year, 12, 25), "Natal")
        ];
    }

    /// <summary>
    /// Holidays come only from from.Year and from.Year + 1. The window includes from and excludes
    /// from.AddMonths(monthsAhead). For example, from 2024-12-10 with 2 months gives an end of
    /// 2025-02-10, so the result is Dec 25 followed by Jan 1 2025.
    /// </summary>
    public IReadOnlyList<NationalHoliday> GetUpcoming(DateOnly from, int monthsAhead = 2) =>
        Enumerable.Range(from.Year, 2).SelectMany(GetForYear)
            .Where(x => x.Date >= from && x.Date < from.AddMonths(monthsAhead))
            .OrderBy(x => x.Date).ToArray();

    // Algoritmo anônimo de Meeus/Jones/Butcher (calendário gregoriano).
    private static DateOnly CalculateEasterSunday(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100;
        int d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        // The value h + l - 7m + 114 holds both the month and the day. For 2024, a=10, h=4, l=5
        // and m=0 give 123, so the month is 123/31 = 3 and the day is 123%31 + 1 = 31.
        int month = (h + l - 7 * m + 114) / 31;
        int day = ((h + l - 7 * m + 114) % 31) + 1;
        return new DateOnly(year, month, day);
    }
}
