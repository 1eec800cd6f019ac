/*
 * Commands that manage the audio programs for each holiday, reusable holiday presets, a monthly
 * notice of upcoming holidays and the creation of weekly schedules. Each command checks the
 * current selections and text inputs and reports any problem through HolidayStatus or Status. It
 * then writes through the repository, calls RefreshAsync, which reloads through LoadAsync, and
 * reselects the affected holiday, preset or schedule by date or id so the selection points into
 * the reloaded collections. Times are typed as "HH:mm" text, and an interval of zero means a
 * single play whose end time is ignored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task AddHolidayAudioToDayAsync()
    {
        // Each check returns early with its own message, so only the first missing input is
        // reported.
        if (SelectedNationalHoliday is null) { HolidayStatus = "Primeiro escolha o feriado no campo acima."; return; }
        if (SelectedHolidayAudio is null) { HolidayStatus = "Escolha o áudio que deve tocar."; return; }
        if (!TimeOnly.TryParseExact(HolidayStartTime, "HH:mm", out var start)) { HolidayStatus = "Informe o horário inicial no formato HH:mm."; return; }
        // With no recurrence selected the interval is 0, end stays equal to start and
        // HolidayEndTime is never parsed.
        var interval = SelectedHolidayRecurrence?.Minutes ?? 0; var end = start; if (interval > 0 && !TimeOnly.TryParseExact(HolidayEndTime, "HH:mm", out end)) { HolidayStatus = "Informe o horário final no formato HH:mm."; return; }
        IReadOnlyList<TimeOnly> newTimes;
        // Build may reject the range with an ArgumentException, and its message is shown to the
        // user as it is.
        try { newTimes = RecurrenceTimeBuilder.Build(start, end, interval); }
        catch (ArgumentException ex) { HolidayStatus = ex.Message; return; }

        var templateId = Guid.NewGuid(); var holiday = SelectedNationalHoliday.Holiday; var audio = SelectedHolidayAudio;
        // Priority is clamped to -10..10, so an entry of 15 is saved as 10; the resume flag is the
        // inverse of KeepPlayerPausedAfterHolidayPlayback.
        var template = new HolidayScheduleTemplate(templateId, $"{holiday.Name} · {audio.DisplayName} · {start:HH:mm}", audio.Id, start, end, interval, Math.Clamp(HolidayPriority, -10, 10), !KeepPlayerPausedAfterHolidayPlayback, true, clock.UtcNow);
        // Each existing item's play times are expanded again and intersected with the new ones, so
        // an existing 08:00–10:00 every 60 minutes (08:00, 09:00, 10:00) conflicts with a single
        // 09:00. This runs before the save because the refreshed list would also contain the new
        // item. A conflict only changes the message; it does not stop the save.
        var hasConflict = SelectedHolidayDayItems.Any(existing => RecurrenceTimeBuilder.Build(existing.Template.StartTime, existing.Template.EndTime, existing.Template.IntervalMinutes).Intersect(newTimes).Any());
        // The assignment links the new template to the holiday date and carries the current
        // suppress-weekly choice, so the first item saved for a day also records that option.
        await repository.SaveHolidayDateItemAsync(template, new HolidayAssignment(Guid.NewGuid(), holiday.Date, holiday.Name, templateId, SuppressWeeklyScheduleOnHoliday, true, clock.UtcNow, SelectedNationalHoliday.CustomHolidayId));
        await RefreshAsync();
        // Reselecting fires OnSelectedNationalHolidayChanged, which rebuilds
        // SelectedHolidayDayItems, so the count in the message comes from the reloaded data.
        SelectedNationalHoliday = NationalHolidays.FirstOrDefault(x => x.Holiday.Date == holiday.Date);
        HolidayStatus = hasConflict
            ? $"“{audio.DisplayName}” foi adicionado. Existe outro áudio no mesmo horário; a prioridade decidirá qual tocará."
            : $"“{audio.DisplayName}” foi adicionado. A lista deste feriado agora mostra {SelectedHolidayDayItems.Count} áudio(s).";
    }

    [RelayCommand]
    private async Task DeleteSelectedHolidayDayItemAsync()
    {
        if (Owner is null || SelectedHolidayDayItem is null) { HolidayStatus = "Selecione um áudio na lista deste feriado para removê-lo."; return; }
        // The date is captured now because the selected item belongs to the list that RefreshAsync
        // replaces.
        var item = SelectedHolidayDayItem; var date = item.Assignment.LocalDate;
        // If the user cancels, the method returns without changing the status.
        if (!await dialogs.ConfirmAsync(Owner, "Remover áudio do feriado", $"Deseja remover “{item.AudioName}” da programação de {item.Assignment.HolidayName}? O arquivo de áudio não será apagado.", "Remover áudio")) return;
        await repository.DeleteHolidayDateItemAsync(item.Id); await RefreshAsync(); SelectedNationalHoliday = NationalHolidays.FirstOrDefault(x => x.Holiday.Date == date); HolidayStatus = $"“{item.AudioName}” foi removido somente deste feriado.";
    }

    [RelayCommand]
    private async Task TestSelectedHolidayDayAudioAsync()
    {
        if (SelectedHolidayDayItem is null) { HolidayStatus = "Selecione um áudio da lista para testar."; return; }
        // The audio is looked up by id among the loaded assets, because it may have been removed
        // since the template was created.
        var audio = AudioAssets.FirstOrDefault(x => x.Id == SelectedHolidayDayItem.Template.AudioAssetId);
        if (audio is null) { HolidayStatus = "O áudio selecionado não está mais disponível."; return; }
        // The audio is validated before playback. Passing null as the device when
        // FollowDefaultAudioDevice is set lets the player use the default output. Any failure is
        // shown instead of propagating.
        try { HolidayStatus = $"Testando “{audio.DisplayName}”…"; await audioLibrary.ValidateAsync(audio); await audioPlayer.PlayAsync(audioLibrary.ResolvePath(audio), FollowDefaultAudioDevice ? null : SelectedAudioDevice?.Id); HolidayStatus = "Teste concluído. O player de música não foi controlado durante o teste."; }
        catch (Exception ex) { HolidayStatus = $"Falha no teste: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task SaveHolidayDayBehaviorAsync()
    {
        if (SelectedNationalHoliday is null) { HolidayStatus = "Escolha um feriado."; return; }
        // Without items the day has no assignment to update, so the choice is only kept in the
        // view model until the first audio is added.
        if (!SelectedHolidayHasItems) { HolidayStatus = "A opção será aplicada automaticamente quando você adicionar o primeiro áudio deste feriado."; return; }
        var date = SelectedNationalHoliday.Holiday.Date;
        await repository.SetHolidayDateSuppressWeeklyAsync(date, SuppressWeeklyScheduleOnHoliday);
        await RefreshAsync();
        SelectedNationalHoliday = NationalHolidays.FirstOrDefault(x => x.Holiday.Date == date);
        HolidayStatus = SuppressWeeklyScheduleOnHoliday
            ? "Salvo: neste feriado tocarão somente os áudios especiais mostrados na lista."
            : "Salvo: neste feriado os áudios especiais e a agenda semanal poderão tocar.";
    }

    [RelayCommand]
    private async Task SaveHolidayDayAsPresetAsync()
    {
        if (!SelectedHolidayHasItems) { HolidayStatus = "Adicione pelo menos um áudio antes de salvar um modelo."; return; }
        if (string.IsNullOrWhiteSpace(HolidayPresetName)) { HolidayStatus = "Digite um nome para a programação reutilizável, por exemplo “Feriado até 18h”."; return; }
        // Names are matched trimmed and case-insensitively, so saving under an existing name
        // updates that preset and keeps its id and creation time.
        var existing = HolidayProgramPresets.FirstOrDefault(x => string.Equals(x.Name, HolidayPresetName.Trim(), StringComparison.OrdinalIgnoreCase));
        var presetId = existing?.Id ?? Guid.NewGuid();
        // The row's position becomes SortOrder, and every save creates items with fresh ids.
        var items = SelectedHolidayDayItems.Select((row, index) => new HolidayProgramPresetItem(
            Guid.NewGuid(), presetId, row.Template.AudioAssetId,
            row.Template.StartTime, row.Template.EndTime, row.Template.IntervalMinutes,
            row.Template.Priority, row.Template.ResumePlayerAfterPlayback, index)).ToArray();
        var preset = new HolidayProgramPreset(presetId, HolidayPresetName.Trim(), existing?.Preset.CreatedAtUtc ?? clock.UtcNow);
        await repository.SaveHolidayProgramPresetAsync(preset, items); await RefreshAsync();
        SelectedHolidayProgramPreset = HolidayProgramPresets.FirstOrDefault(x => x.Id == presetId);
        HolidayStatus = existing is null ? $"Modelo “{HolidayPresetName.Trim()}” salvo com a programação completa deste feriado." : $"Modelo “{HolidayPresetName.Trim()}” atualizado com a programação completa deste feriado.";
    }

    [RelayCommand]
    private async Task ApplyHolidayProgramPresetAsync()
    {
        if (Owner is null || SelectedNationalHoliday is null) { HolidayStatus = "Escolha o feriado que receberá o modelo."; return; }
        if (SelectedHolidayProgramPreset is null) { HolidayStatus = "Escolha uma programação reutilizável."; return; }
        var holiday = SelectedNationalHoliday.Holiday; var preset = SelectedHolidayProgramPreset;
        // Confirmation is asked only when the holiday already has items; otherwise the preset is
        // applied at once.
        if (SelectedHolidayHasItems && !await dialogs.ConfirmAsync(Owner, "Substituir programação do feriado", $"{holiday.Name} já possui {SelectedHolidayDayItems.Count} áudio(s). Deseja substituí-los pelos {preset.Items.Count} áudio(s) do modelo “{preset.Name}”?", "Substituir programação")) return;

        // Items are applied in SortOrder, each as a new template; if an audio can no longer be
        // found, the name falls back to "Áudio".
        var templates = preset.Items.OrderBy(x => x.SortOrder).Select(item =>
        {
            var audioName = AudioAssets.FirstOrDefault(x => x.Id == item.AudioAssetId)?.DisplayName ?? "Áudio";
            return new HolidayScheduleTemplate(Guid.NewGuid(), $"{preset.Name} · {audioName}", item.AudioAssetId, item.StartTime, item.EndTime, item.IntervalMinutes, item.Priority, item.ResumePlayerAfterPlayback, true, clock.UtcNow);
        }).ToArray();
        // The whole program for that date is replaced, using the suppress option currently shown
        // rather than one stored in the preset.
        await repository.ReplaceHolidayDateProgramAsync(holiday.Date, holiday.Name, SuppressWeeklyScheduleOnHoliday, templates, SelectedNationalHoliday.CustomHolidayId); await RefreshAsync();
        SelectedNationalHoliday = NationalHolidays.FirstOrDefault(x => x.Holiday.Date == holiday.Date);
        HolidayStatus = $"Modelo “{preset.Name}” aplicado. Confira abaixo os {SelectedHolidayDayItems.Count} áudio(s) deste feriado.";
    }

    [RelayCommand]
    private async Task DeleteHolidayProgramPresetAsync()
    {
        if (Owner is null || SelectedHolidayProgramPreset is null) { HolidayStatus = "Escolha o modelo que deseja excluir."; return; }
        var preset = SelectedHolidayProgramPreset;
        if (!await dialogs.ConfirmAsync(Owner, "Excluir modelo reutilizável", $"Deseja excluir “{preset.Name}”? As programações já aplicadas aos feriados continuarão intactas.", "Excluir modelo")) return;
        // Only the preset is deleted; templates that were already applied were copied, so the
        // holidays keep them.
        await repository.DeleteHolidayProgramPresetAsync(preset.Id); await RefreshAsync(); HolidayStatus = "Modelo excluído. Nenhum feriado já configurado foi alterado.";
    }

    /// <summary>
    /// The semaphore serializes overlapping checks so the notice is not shown twice in a month, and
    /// the finally block always releases it.
    /// </summary>
    private async Task CheckMonthlyHolidayNotificationAsync()
    {
        await holidayNotificationLock.WaitAsync();
        try
        {
            var localNow = TimeZoneInfo.ConvertTime(clock.UtcNow, clock.LocalTimeZone);
            // The key is the local year and month in yyyy-MM form, so at most one notice is marked
            // per calendar month.
            var monthKey = localNow.ToString("yyyy-MM");
            if (await repository.WasMonthlyHolidayNotificationSentAsync(monthKey)) return;
            var today = DateOnly.FromDateTime(localNow.Date);
            // At most five holidays from the upcoming three months are listed, matching the
            // wording of the empty-case message.
            var upcoming = holidayCalendar.GetUpcoming(today, 3).Take(5).ToArray();
            var body = upcoming.Length == 0
                ? "Não há feriados nacionais nos próximos três meses. Abra a aba Feriados para revisar as exceções."
                : "Próximos feriados: " + string.Join("; ", upcoming.Select(x => $"{x.Date:dd/MM} — {x.Name}")) + ". Abra a aba Feriados para conferir ou configurar os áudios de cada dia.";
            await notifications.ShowAsync("TALTAVIO — calendário de feriados", body);
            // The month is marked only after the notice is shown, so a failed show is retried on
            // the next check.
            await repository.MarkMonthlyHolidayNotificationSentAsync(monthKey);
        }
        catch (Exception ex)
        {
            // The status update is posted to the UI thread because this may run elsewhere;
            // GetBaseException reports the innermost error.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => HolidayStatus = "A notificação mensal não pôde ser exibida: " + ex.GetBaseException().Message);
        }
        finally { holidayNotificationLock.Release(); }
    }
    /// <summary>
    /// Clearing and then adding keeps the same collection instance, so bound views update in place
    /// instead of needing a new reference.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    /// <summary>
    /// Clears the pending two-step delete confirmation and restores the button's normal label.
    /// </summary>
    private void ResetDeleteConfirmation()
    {
        deleteConfirmationId = null;
        deleteConfirmationUntilUtc = DateTimeOffset.MinValue;
        DeleteScheduleButtonText = "Excluir configuração";
    }
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    partial void OnSelectedNationalHolidayChanged(NationalHolidayRow? value) => UpdateSelectedHolidayDay();

    /// <summary>
    /// Changing the selected schedule cancels any delete confirmation in progress for the previous
    /// one.
    /// </summary>
    partial void OnSelectedScheduleChanged(ScheduleRow? value) => ResetDeleteConfirmation();

    [RelayCommand]
    private async Task AddScheduleAsync()
    {
        if (SelectedAudio is null) { Status = "Escolha na biblioteca o áudio que deve tocar."; return; }
        if (!TimeOnly.TryParseExact(ScheduleTime, "HH:mm", out var start)) { Status = "Informe o horário inicial no formato HH:mm."; return; }
        // As for holidays, a single play needs no end time.
        var interval = SelectedRecurrence?.Minutes ?? 0; var end = start; if (interval > 0 && !TimeOnly.TryParseExact(ScheduleEndTime, "HH:mm", out end)) { Status = "Informe o horário final no formato HH:mm."; return; }
        // At least one weekday must be ticked; the selected values are passed on to the builder.
        var days = Days.Where(x => x.IsSelected).Select(x => x.Value).ToArray();
        if (days.Length == 0) { Status = "Selecione pelo menos um dia da semana."; return; }
        var audio = SelectedAudio;
        IReadOnlyList<WeeklySchedule> schedules;
        // The resume flag is the inverse of KeepSpotifyPausedAfterPlayback, and priority is
        // clamped to -10..10 as for holidays.
        try { schedules = new ScheduleRecurrenceBuilder().Build(audio.Id, days, start, end, interval, Math.Clamp(SchedulePriority, -10, 10), clock.UtcNow, resumeSpotifyAfterPlayback: !KeepSpotifyPausedAfterPlayback); }
        catch (ArgumentException ex) { Status = ex.Message; return; }
        await repository.SaveScheduleConfigurationAsync(schedules.ToArray());
        await RefreshAsync();
        // After the reload, the new configuration is selected through the EffectiveConfigurationId
        // of its first schedule.
        SelectedSchedule = Schedules.FirstOrDefault(x => x.ConfigurationId == schedules[0].EffectiveConfigurationId);
        Status = $"Configuração criada para “{audio.DisplayName}”: {schedules.Count} horário(s) por semana.";
    }
}
