/*
 * Reloads the main view's state from storage and rebuilds every bound collection in one pass:
 * audios, devices, settings, schedule, history, holiday assignments, presets and a merged list of
 * upcoming national and custom holidays. Storage reads all finish before any property is assigned,
 * so the collections are replaced together rather than piecemeal. Custom holiday definitions are
 * expanded twice over the same window, once to pick one display entry per date and once to count
 * definitions per date. Previous selections are captured after the collections are rebuilt and
 * then re-resolved against the new data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TaltaVio.Core;
using TaltaVio.Desktop.Services;
using TaltaVio.Infrastructure.Audio;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private async Task LoadAsync()
    {
        await EnsureAudioDevicesAsync();
        var audios = await storage.ListAudiosAsync();
        var schedule = await storage.ListScheduleAsync();
        var history = await storage.ListHistoryRowsAsync();
        var assignments = await storage.ListHolidayProgramAssignmentsAsync();
        var presets = await storage.ListHolidayProgramPresetsAsync();
        var presetItems = await storage.ListHolidayProgramPresetItemsAsync();
        var templates = await storage.ListHolidayScheduleTemplatesAsync();
        var customHolidays = await storage.ListCustomHolidayDefinitionsAsync();
        var settings = await storage.LoadSettingsAsync();
        // Checks whether the audio device saved in settings is currently available.
        var deviceAvailable = await service.DeviceAvailableAsync(settings.AudioDeviceId);
        var today = ClockService.GetLocalDate();
        // Maps audio id to display name for all the label lookups below; ToDictionary throws if
        // storage returns two audios with the same Id.
        var names = audios.ToDictionary(x => x.Id, x => x.DisplayName);

        Audios = new ObservableCollection<AudioAsset>(audios);
        Devices = new ObservableCollection<AudioOutputDevice>(await service.ListDevicesAsync());
        // Raised explicitly because the selected device is resolved against the Devices collection
        // that was just replaced.
        OnPropertyChanged(nameof(SelectedDevice));
        Settings = settings;
        IsDeviceAvailable = deviceAvailable;
        IsSettingsOpen = !IsSeleted;
        Schedule = new ObservableCollection<ScheduleRow>(schedule.Select(x => new ScheduleRow(x)));
        History = new ObservableCollection<HistoryRow>(history.Select(x => new HistoryRow(x)));
        HolidayAssignments = new ObservableCollection<HolidayAssignmentRow>(assignments.Select(x => new HolidayAssignmentRow(x, names.GetValueOrDefault(x.AudioAssetId, "Áudio ausente"))));
        HolidayPresets = new ObservableCollection<HolidayPresetRow>(presets
            .OrderBy(x => x.CreatedAtUtc)
            .Select(preset =>
            {
                // Collects this preset's items sorted by week offset, so the summary lists audios
                // in schedule order.
                var items = presetItems
                    .Where(x => x.PresetId == preset.Id)
                    .OrderBy(x => x.HolidayWeekOffset)
                    .ToArray();
                // Lists at most three distinct audio names, with the same placeholder used for
                // audios no longer in the library.
                var audioSummary = string.Join(", ", items
                    .Select(x => names.GetValueOrDefault(x.AudioAssetId, "Áudio ausente"))
                    .Distinct()
                    .Take(3));
                // Counts distinct ids rather than names, so two missing audios still trigger the
                // ellipsis: ids A,B,A,C,D give "A, B, C…".
                if (items.Select(x => x.AudioAssetId).Distinct().Count() > 3) audioSummary += "…";
                return new HolidayPresetRow(preset, items, audioSummary);
            }));

        // Builds the standard holidays for the current year; rows before today are filtered out
        // later.
        var dbholidays = FutureHolidays(ClockService.Calculate(_currentYear));
        // Expands each custom definition with its own templates from today to two years ahead and
        // keeps recurrent entries only. For each (definition, date) pair it keeps the entry with
        // the earliest LocalTime, then DayOfWeek. When several definitions share a date, only the
        // first one becomes that date's display entry.
        var customByDate = customHolidays
            .SelectMany(definition => CustomHolidayTemplateEngine.ExpandHoliday(
                definition,
                templates.Where(item => item.DefinitionId == definition.Id).ToArray(),
                today,
                today.AddYears(2))
                .Select(item =>
                {
                    // Entries without an audio get a no-action label rather than the missing-audio
                    // placeholder.
                    var audioName = item.AudioAssetId is { } audioId
                        ? names.GetValueOrDefault(audioId, "Áudio ausente")
                        : "Sem ação";
                    return new CustomHolidayOccurrence(
                        item.DefinitionId,
                        item.Date,
                        item.Name,
                        item.AudioAssetId,
                        audioName,
                        definition.RecursAnnually,
                        item.DayOfWeek,
                        item.LocalTime,
                        item.IsRecurrent);
                }))
            .Where(x => x.IsRecurrent)
            .GroupBy(x => (x.DefinitionId, x.Date))
            .Select(g => g.OrderBy(x => x.LocalTime).ThenBy(x => x.DayOfWeek).First())
            .GroupBy(x => x.Date)
            .ToDictionary(g => g.Key, g => g.First());
        // Repeats the expansion without labels, counting how many distinct recurrent definitions
        // fall on each date; this counter can exceed one while customByDate shows a single entry.
        var holidayCounts = customHolidays
            .SelectMany(definition => CustomHolidayTemplateEngine.ExpandHoliday(
                definition,
                templates.Where(item => item.DefinitionId == definition.Id).ToArray(),
                today,
                today.AddYears(2)))
            .Where(x => x.IsRecurrent)
            .GroupBy(x => (x.DefinitionId, x.Date))
            .Select(x => x.First())
            .GroupBy(x => x.Date)
            .ToDictionary(g => g.Key, g => g.Count());
        // Filled while the national rows are enumerated and read when the custom rows are
        // filtered. This works only because Concat fully enumerates the national part before
        // starting on customByDate.Values.
        var combinedDates = new HashSet<DateOnly>();

        FutureNationalHolidays = new ObservableCollection<NationalHolidayRow>(
            dbholidays
                .Where(x => x.Date >= today)
                .Select(national =>
                {
                    // A national date with no custom entry keeps its own name and has no custom
                    // id.
                    if (!customByDate.TryGetValue(national.Date, out var custom))
                    {
                        return new NationalHolidayRow(national, holidayCounts.GetValueOrDefault(national.Date), null, false, false);
                    }

                    // Records the date so the same custom entry is not added again as a standalone
                    // row.
                    combinedDates.Add(national.Date);
                    // A shared date becomes one row whose name joins the national and custom names
                    // with a slash.
                    return new NationalHolidayRow(
                        new NationalHoliday(national.Date, $"{national.Name} / {custom.Name}"),
                        holidayCounts.GetValueOrDefault(national.Date),
                        custom.DefinitionId,
                        custom.RecursAnnually,
                        true);
                })
                .Concat(customByDate.Values
                    .Where(custom => !combinedDates.Contains(custom.Date))
                    .Select(custom => new NationalHolidayRow(
                        new NationalHoliday(custom.Date, custom.Name),
                        holidayCounts.GetValueOrDefault(custom.Date),
                        custom.DefinitionId,
                        custom.RecursAnnually,
                        false)))
                .OrderBy(x => x.Holiday.Date)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase));

        // Copies the previous selections before the assignments below overwrite them, so they can
        // be matched against the reloaded data.
        var selectedAudioId = SelectedAudioId;
        var selectedConfigurationId = SelectedConfigurationId;
        var selectedHolidayAudioId = SelectedHolidayAudioId;
        var selectedCustomHolidayId = SelectedCustomHolidayId;
        var selectedNationalHolidayDate = SelectedNationalHolidayDate;
        var selectedHolidayDayItemId = SelectedHolidayDayItemId;
        var selectedHolidayPresetId = SelectedHolidayPresetId;

        // Keeps the previous audio if it still exists, otherwise falls back to the first audio, or
        // null when the list is empty.
        SelectedAudioId = (selectedAudioId.HasValue ? Audios.FirstOrDefault(x => x.Id == selectedAudioId.Value)?.Id : null) ?? Audios.FirstOrDefault()?.Id;
        SelectedConfigurationId = (selectedConfigurationId.HasValue ? Schedule.FirstOrDefault(x => x.ConfigurationId == selectedConfigurationId.Value)?.ConfigurationId : null) ?? Schedule.FirstOrDefault()?.ConfigurationId;
        SelectedHolidayAudioId = (selectedHolidayAudioId.HasValue ? Audios.FirstOrDefault(x => x.Id == selectedHolidayAudioId.Value)?.Id : null) ?? Audios.FirstOrDefault()?.Id;
        // Prefers the row with the same custom id on the previously selected date, then any row
        // with that id, otherwise null.
        SelectedCustomHolidayId = selectedCustomHolidayId.HasValue
            ? FutureNationalHolidays.FirstOrDefault(x => x.CustomHolidayId == selectedCustomHolidayId.Value
                && (selectedNationalHolidayDate is null || x.Holiday.Date == selectedNationalHolidayDate.Value))?.CustomHolidayId
                ?? FutureNationalHolidays.FirstOrDefault(x => x.CustomHolidayId == selectedCustomHolidayId.Value)?.CustomHolidayId
            : null;
        // Prefers a plain national row on the previous date over a custom or merged one on the
        // same date.
        SelectedNationalHolidayDate = selectedNationalHolidayDate.HasValue
            ? FutureNationalHolidays.FirstOrDefault(x => !x.IsCustom && x.Holiday.Date == selectedNationalHolidayDate.Value)?.Holiday.Date
                ?? FutureNationalHolidays.FirstOrDefault(x => x.Holiday.Date == selectedNationalHolidayDate.Value)?.Holiday.Date
            : null;
        // Assignment and preset selections are cleared, not defaulted, when their item is gone.
        SelectedHolidayDayItemId = selectedHolidayDayItemId.HasValue ? HolidayAssignments.FirstOrDefault(x => x.Id == selectedHolidayDayItemId.Value)?.Id : null;
        SelectedHolidayPresetId = selectedHolidayPresetId.HasValue ? HolidayPresets.FirstOrDefault(x => x.Id == selectedHolidayPresetId.Value)?.Id : null;
        StartEditableConfigurationsTimer();
        // Notifies dependent display properties whose values derive from the selections and
        // collections set above.
        OnPropertyChanged(nameof(SelectedAudioName)); OnPropertyChanged(nameof(SelectedScheduleConfigurationAudioName)); OnPropertyChanged(nameof(WindowsStartup));
        OnPropertyChanged(nameof(SelectedHolidayAudioName)); OnPropertyChanged(nameof(CustomHolidayButtonText)); OnPropertyChanged(nameof(HolidayCalendarActionText)); OnPropertyChanged(nameof(SelectedNationalHolidayActionText)); OnPropertyChanged(nameof(SelectedHolidayAssignmentAudioName)); OnPropertyChanged(nameof(SelectedHolidayPresetAudioName));
    }
}
