/*
 * Reloads the main window's lists from the repository and then restores the user's selections, so
 * a refresh keeps what was picked. LoadAsync first stores the ids of the current selections. It
 * then fills the audio, schedule, history, holiday template, assignment, preset and custom-holiday
 * collections, naming each row through one audio-name dictionary. Holiday rows merge the national
 * calendar with custom occurrences from today on. Settings and the Windows audio and media
 * integrations are read last, and an integration failure only sets Status.
 */
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel
{
    private async Task LoadAsync()
    {
        // Captura ids antes do recarregamento para preservar a seleção.
        var selectedAudioId = SelectedAudio?.Id;
        // Schedules are matched by configuration id rather than by row object, because every row
        // is rebuilt below.
        var selectedConfigurationId = SelectedSchedule?.ConfigurationId;
        var selectedHolidayAudioId = SelectedHolidayAudio?.Id;
        var selectedHolidayDayItemId = SelectedHolidayDayItem?.Id;
        var selectedHolidayPresetId = SelectedHolidayProgramPreset?.Id;
        // A holiday row is remembered by its date, and a custom one also by its definition id, so
        // either kind can be found again after the rebuild.
        var selectedNationalHolidayDate = SelectedNationalHoliday?.Holiday.Date;
        var selectedCustomHolidayId = SelectedNationalHoliday?.CustomHolidayId;
        var audio = await repository.GetAudioAssetsAsync();
        Replace(AudioAssets, audio);
        // ToDictionary throws ArgumentException if two assets share an id.
        var names = audio.ToDictionary(x => x.Id, x => x.DisplayName);
        // Produces one row per effective configuration, labelled with the audio of the first
        // schedule in that group, or "Áudio ausente" when that audio is gone.
        Replace(
            Schedules,
            (await repository.GetSchedulesAsync())
                .GroupBy(x => x.EffectiveConfigurationId)
                .Select(group => new ScheduleRow(group.ToArray(), names.GetValueOrDefault(group.First().AudioAssetId, "Áudio ausente")))
                .OrderBy(x => x.Schedule.CreatedAtUtc)
        );
        // Passes a limit of 100 to the history query.
        Replace(
            History,
            (await repository.GetHistoryAsync(100)).Select(x => new HistoryRow(x, names.GetValueOrDefault(x.AudioAssetId, "Áudio existente")))
        );
        var holidayTemplates = await repository.GetHolidayTemplatesAsync();
        Replace(HolidayTemplates, holidayTemplates.Select(x => new HolidayTemplateRow(x, names.GetValueOrDefault(x.AudioAssetId, "Áudio ausente"))));

        var holidayAssignments = await repository.GetHolidayAssignmentsAsync();
        // The lookup uses the template rows just built. An assignment whose TemplateId has no row
        // becomes null, and OfType then drops it.
        var templateRows = HolidayTemplates.ToDictionary(x => x.Id);
        Replace(
            HolidayAssignments,
            holidayAssignments.Select(assignment =>
                templateRows.TryGetValue(assignment.TemplateId, out var row)
                    ? new HolidayAssignmentRow(assignment, row.Template, row.AudioName)
                    : null
            ).OfType<HolidayAssignmentRow>()
        );
        var holidayPresetItems = await repository.GetHolidayProgramPresetItemsAsync();
        Replace(
            HolidayProgramPresets,
            (await repository.GetHolidayProgramPresetsAsync())
                .Select(preset =>
                {
                    // Items follow SortOrder, and the summary joins distinct audio names. For
                    // example, items A, B, A give "A, B". Presets without items are filtered out
                    // below.
                    var items = holidayPresetItems.Where(x => x.PresetId == preset.Id).OrderBy(x => x.SortOrder).ToArray();
                    return new HolidayPresetRow(preset, items, string.Join(", ", items.Select(x => names.GetValueOrDefault(x.AudioAssetId, "Áudio ausente")).Distinct()));
                })
                .Where(x => x.Items.Count > 0));
        // "Today" is taken in the clock's configured time zone, not the machine's.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.UtcNow, clock.LocalTimeZone).Date);
        var customHolidays = await repository.GetCustomHolidaysAsync();
        Replace(CustomHolidays, customHolidays);
        // Only enabled assignments are counted per date. A date with none reads as 0 through
        // GetValueOrDefault.
        var assignmentCounts = holidayAssignments
            .Where(assignment => assignment.IsEnabled)
            .GroupBy(assignment => assignment.LocalDate)
            .ToDictionary(group => group.Key, group => group.Count());

        // Covers the current year and the next one. The same count is passed to the custom
        // calendar below.
        var years = Enumerable.Range(today.Year, 2);
        var holidays = years
            .SelectMany(holidayCalendar.GetForYear)
            .Where(x => x.Date >= today)
            .OrderBy(x => x.Date)
            .ToArray();
        var customOccurrences = customHolidayCalendar.GetOccurrences(customHolidays, today, years.Count());
        var customByDate = customOccurrences
            .GroupBy(x => x.Date)
            .ToDictionary(x => x.Key, x => x.First());
        var combinedDates = new HashSet<DateOnly>();
        // A custom occurrence on a national date replaces that row's name and date. Custom
        // occurrences on other dates are appended as rows of their own. The result is sorted by
        // date, then by name.
        var holidayRows = holidays
            .Select(holiday =>
            {
                bool usesCustom = customByDate.TryGetValue(holiday.Date, out var custom);
                var effective = usesCustom ? new NationalHoliday(custom!.Date, custom.Name) : holiday;
                // HashSet.Add returns false on a repeat, so only the first row for a given date is
                // flagged as combined.
                bool combined = usesCustom && combinedDates.Add(holiday.Date);
                return new NationalHolidayRow(
                    effective,
                    assignmentCounts.GetValueOrDefault(holiday.Date),
                    custom?.DefinitionId,
                    custom?.RecursAnnually ?? false,
                    combined);
            })
            .Concat(customOccurrences
                .Where(occurrence => !holidays.Any(n => n.Date == occurrence.Date))
                .Select(occurrence => new NationalHolidayRow(
                    new NationalHoliday(occurrence.Date, occurrence.Name),
                    assignmentCounts.GetValueOrDefault(occurrence.Date),
                    occurrence.DefinitionId,
                    occurrence.RecursAnnually))
            )
            .OrderBy(x => x.Holiday.Date)
            .ThenBy(x => x.Holiday.Name)
            .ToArray();
        Replace(
            NationalHolidays,
            holidayRows
        );
        var settings = await repository.GetSettingsAsync();
        AnnouncementsEnabled = settings.AnnouncementsEnabled;
        // Startup state comes from startupManager, not from the stored settings.
        StartWithWindows = startupManager.IsEnabled;
        FollowDefaultAudioDevice = settings.FollowDefaultAudioDevice;
        MissedEventGraceMinutes = settings.MissedEventGraceMinutes;
        AdminPasswordStatus = await adminPasswords.HasPasswordAsync()
            ? "Senha administrativa configurada"
            : "Senha administrativa ainda não configurada";
        // The stored settings above are already applied, so a failure while listing devices or
        // media sessions leaves them in place.
        try
        {
            var devices = await audioPlayer.GetOutputDevicesAsync();
            Replace(AudioDevices, devices);
            // Falls back to the default device when the saved one is missing, and to null when
            // neither is found.
            SelectedAudioDevice = AudioDevices.FirstOrDefault(x => x.Id == settings.AudioDeviceId)
                ?? AudioDevices.FirstOrDefault(x => x.IsDefault);
            await LoadMediaSessionsAsync(settings.SpotifySessionId);
        }
        catch (Exception ex)
        {
            Status = $"Integrações do Windows indisponíveis: {ex.Message}";
        }

        // Preserva seleção após reload: sem esta etapa o reprodutor voltaria para o primeiro áudio disponível.
        SelectedAudio = selectedAudioId is null
            ? AudioAssets.FirstOrDefault()
            : AudioAssets.FirstOrDefault(x => x.Id == selectedAudioId) ?? AudioAssets.FirstOrDefault();
        // Clears the selection when nothing was selected before or when that configuration no
        // longer exists.
        SelectedSchedule = selectedConfigurationId is null
            ? null
            : Schedules.FirstOrDefault(x => x.ConfigurationId == selectedConfigurationId);
        // ??= keeps an existing choice and defaults to the 60-minute option. First throws if no
        // 60-minute option exists.
        SelectedRecurrence ??= RecurrenceOptions.First(x => x.Minutes == 60);
        SelectedHolidayAudio = selectedHolidayAudioId is null
            ? AudioAssets.FirstOrDefault()
            : AudioAssets.FirstOrDefault(x => x.Id == selectedHolidayAudioId) ?? AudioAssets.FirstOrDefault();
        // A custom selection falls back to the first row that has assignments. A national one
        // falls back to the first row from today onward.
        SelectedNationalHoliday = selectedCustomHolidayId is not null
            ? NationalHolidays.FirstOrDefault(x => x.CustomHolidayId == selectedCustomHolidayId) ?? NationalHolidays.FirstOrDefault(x => x.ConfigurationCount > 0)
            : selectedNationalHolidayDate is null
                ? NationalHolidays.FirstOrDefault()
                : NationalHolidays.FirstOrDefault(x => x.Holiday.Date == selectedNationalHolidayDate) ?? NationalHolidays.FirstOrDefault(x => x.Holiday.Date >= today);
        // Called before the day-item lookup, which searches SelectedHolidayDayItems.
        UpdateSelectedHolidayDay();
        SelectedHolidayDayItem = selectedHolidayDayItemId is null
            ? null
            : SelectedHolidayDayItems.FirstOrDefault(x => x.Id == selectedHolidayDayItemId);
        // Falls back to the first preset only when none was selected. A selected preset that has
        // disappeared gives null.
        SelectedHolidayProgramPreset = selectedHolidayPresetId is null
            ? HolidayProgramPresets.FirstOrDefault()
            : HolidayProgramPresets.FirstOrDefault(x => x.Id == selectedHolidayPresetId);
        SelectedHolidayRecurrence ??= RecurrenceOptions.First(x => x.Minutes == 60);
    }
}
