/*
 * Wraps core holiday, template and assignment objects in immutable records that turn their values
 * into Portuguese display text for the desktop views. Each text property is computed on every read
 * from the wrapped objects, and each record joins its pieces into one Summary line that list items
 * can bind to.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public sealed record NationalHolidayRow(NationalHoliday Holiday, int ConfigurationCount, Guid? CustomHolidayId = null, bool CustomHolidayRecursAnnually = false, bool AlsoNational = false)
{
    public bool IsCustom => CustomHolidayId is not null;
    public string Date => Holiday.Date.ToString("dd/MM/yyyy");
    /// <summary>
    /// Turns the date into a DateTime at midnight and formats it as the full weekday name in the
    /// current culture.
    /// </summary>
    public string Day => Holiday.Date.ToDateTime(TimeOnly.MinValue).ToString("dddd");
    /// <summary>
    /// AlsoNational takes precedence even over IsCustom. Otherwise a set CustomHolidayId picks a
    /// custom label according to its recurrence flag, and only rows without one read as national.
    /// </summary>
    public string Source => AlsoNational ? "Feriado nacional e personalizado" : IsCustom
        ? CustomHolidayRecursAnnually ? "Feriado personalizado · repete todo ano" : "Feriado personalizado · somente nesta data"
        : "Feriado nacional automático";
    public string Status => ConfigurationCount == 0 ? "Sem programação especial" : $"{ConfigurationCount} áudio(s) configurado(s)";
    public string Summary => $"{Date} · {Day} · {Source} · {Status}";
}
public sealed record HolidayTemplateRow(HolidayScheduleTemplate Template, string AudioName)
{
    public Guid Id => Template.Id;
    public string Name => Template.Name;
    /// <summary>
    /// Zero minutes means a single play at StartTime. Other intervals show as hours when divisible
    /// by 60: for example, 120 gives "2h" while 90 stays "90 min".
    /// </summary>
    public string Recurrence => Template.IntervalMinutes == 0
        ? $"às {Template.StartTime:HH:mm}"
        : $"{Template.StartTime:HH:mm}–{Template.EndTime:HH:mm}, a cada {(Template.IntervalMinutes % 60 == 0 ? $"{Template.IntervalMinutes / 60}h" : $"{Template.IntervalMinutes} min")}";
    public string Summary => $"{AudioName} · {Recurrence} · prioridade {Template.Priority} · {(Template.ResumePlayerAfterPlayback ? "player retoma" : "player fica pausado")}";
}

public sealed record HolidayAssignmentRow(HolidayAssignment Assignment, HolidayScheduleTemplate Template, string AudioName)
{
    public Guid Id => Assignment.Id;
    public string TemplateName => Template.Name;
    public string Title => AudioName;
    public string Recurrence => Template.IntervalMinutes == 0
        ? $"Toca uma vez às {Template.StartTime:HH:mm}"
        : $"Das {Template.StartTime:HH:mm} às {Template.EndTime:HH:mm}, a cada {(Template.IntervalMinutes % 60 == 0 ? $"{Template.IntervalMinutes / 60} hora(s)" : $"{Template.IntervalMinutes} minutos")}";
    public string Summary => $"{Recurrence} · prioridade {Template.Priority} · {(Template.ResumePlayerAfterPlayback ? "player retoma" : "player permanece pausado")}";
}
