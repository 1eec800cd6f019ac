/*
 * Command handlers for the main view model, exposed to the view as toolkit-generated relay
 * commands. They cover batch volume export into Downloads, media-player session detection, library
 * import and deletion, the admin password, schedule toggles and deletion, settings, backup export
 * and restore, and custom holidays. Most handlers report outcomes by writing a status text
 * property instead of throwing. After changing stored data they await RefreshAsync so the bound
 * collections reload. Shared state links the commands: IsAudioVolumeBusy locks the volume list,
 * the deleteConfirmation fields hold a pending schedule deletion, and Owner must be set before any
 * picker or dialog can open.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void RemoveSelectedAudioVolumeFile()
    {
        // Refused while processing runs, like a clear, because the export loop enumerates this
        // same collection across awaits.
        if (SelectedAudioVolumeFile is null || IsAudioVolumeBusy)
        {
            return;
        }

        AudioVolumeFiles.Remove(SelectedAudioVolumeFile);
        // The selection is set to null explicitly so the removed row does not remain the bound
        // selection.
        SelectedAudioVolumeFile = null;
        AudioVolumeStatus = $"{AudioVolumeFiles.Count} arquivo(s) restante(s) na lista.";
    }

    [RelayCommand]
    private void ClearAudioVolumeFiles()
    {
        // Uses the same busy guard as removal, because the export loop is still enumerating this
        // collection.
        if (IsAudioVolumeBusy)
        {
            return;
        }

        AudioVolumeFiles.Clear();
        SelectedAudioVolumeFile = null;
        AudioVolumeStatus = "Lista limpa. Nenhum arquivo original foi alterado.";
    }

    [RelayCommand]
    private async Task ProcessAudioVolumeFilesAsync()
    {
        // Guards against re-entry: a second invocation while a batch is running returns without
        // doing anything.
        if (IsAudioVolumeBusy)
        {
            return;
        }

        if (AudioVolumeFiles.Count == 0)
        {
            AudioVolumeStatus = "Adicione pelo menos um arquivo WAV ou MP3.";
            return;
        }

        try
        {
            // The converted value is discarded; the call only validates the percent. An
            // out-of-range value puts its message in the status before the busy flag is set or any
            // file is touched.
            AudioVolume.ToLinear(AudioVolumePercent);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            AudioVolumeStatus = exception.Message;
            return;
        }

        // The busy flag is raised before the first await, and the finally block lowers it even
        // when CreateDirectory or an export throws, so the list can be edited again afterwards.
        IsAudioVolumeBusy = true;
        var completed = 0;
        var failures = 0;
        var limited = 0;
        try
        {
            Directory.CreateDirectory(DownloadsDirectory);
            // Files are exported one at a time, and each export is awaited before the next starts.
            // While this loop runs, the busy flag blocks remove and clear from changing the
            // collection.
            foreach (var item in AudioVolumeFiles)
            {
                item.Status = $"Processando em {AudioVolumePercent:0.#}%…";
                var result = await audioVolumeProcessor.ExportAsync(item.SourcePath, DownloadsDirectory, AudioVolumePercent);
                // The destination path is recorded for failed results as well as successful ones.
                item.DestinationPath = result.DestinationPath;
                if (result.Success)
                {
                    completed++;
                    // Peak limiting is counted only among successes, so limited can never exceed
                    // completed.
                    if (result.ClippingLimited)
                    {
                        limited++;
                    }

                    item.Status = result.ClippingLimited ? "Concluído — picos foram limitados; confira possível distorção" : "Concluído";
                }
                else
                {
                    failures++;
                    item.Status = "Falha: " + result.Error;
                }
            }

            // For example, three files with two successes (one of them limited) and one failure
            // give "2 arquivo(s) em Downloads, 1 falha(s)." followed by the limited-files
            // sentence. That sentence is appended only when limited is above zero.
            AudioVolumeStatus = $"Tratamento concluído: {completed} arquivo(s) em Downloads, {failures} falha(s)." + (limited > 0 ? $" {limited} arquivo(s) atingiram o limite máximo; ouça-os antes de importar." : string.Empty) + " Nenhum arquivo foi importado automaticamente.";
        }
        finally
        {
            IsAudioVolumeBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        // The folder is created first so that opening it never targets a missing path.
        // UseShellExecute hands the directory path to the operating system shell to open.
        Directory.CreateDirectory(DownloadsDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = DownloadsDirectory, UseShellExecute = true });
    }

    [RelayCommand]
    private async Task DetectMediaSessionsAsync()
    {
        try
        {
            // The saved session id is read so that a previously chosen player stays selected after
            // re-detection. Any exception from settings or detection becomes status text instead
            // of escaping the command.
            var settings = await repository.GetSettingsAsync();
            await LoadMediaSessionsAsync(settings.SpotifySessionId);
        }
        catch (Exception exception)
        {
            MediaDetectionStatus = "Não foi possível detectar os players: " + exception.Message;
        }
    }

    private async Task LoadMediaSessionsAsync(string? savedSessionId)
    {
        var sessions = await mediaSessions.GetAvailableSessionsAsync();
        // The list always begins with the Automatic entry, ahead of every detected session.
        Replace(MediaSessions, new[] { MediaSessionInfo.Automatic }.Concat(sessions));
        // The saved id is matched case-insensitively. If that session is no longer present,
        // FirstOrDefault yields null and the next line falls back to Automatic.
        SelectedMediaSession = !string.IsNullOrWhiteSpace(savedSessionId)
            ? MediaSessions.FirstOrDefault(x => string.Equals(x.Id, savedSessionId, StringComparison.OrdinalIgnoreCase))
            : MediaSessionInfo.Automatic;
        SelectedMediaSession ??= MediaSessionInfo.Automatic;
        // Only detected sessions are counted, so the Automatic entry never counts as playing. For
        // example, two playing sessions select the third message: "2 players estão tocando."
        var playing = sessions.Where(x => x.IsPlaying).ToArray();
        MediaDetectionStatus = playing.Length switch
        {
            0 => "Nenhum player tocando agora. Inicie Spotify, YouTube ou outro player e detecte novamente.",
            1 => $"Detectado agora: {playing[0].AppName} — {playing[0].NowPlaying}",
            _ => $"{playing.Length} players estão tocando. Selecione o que deve ser priorizado."
        };
    }

    [RelayCommand]
    private async Task ImportAudioAsync()
    {
        if (Owner is null)
        {
            return;
        }
        // A cancelled picker returns an empty list. The loop then does nothing, and the status
        // reports cancellation.
        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar áudio para o TALTAVIO",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Áudio WAV ou MP3") { Patterns = new[] { "*.wav", "*.mp3" } } }
        });

        var imported = 0;
        var replaced = 0;
        var skipped = 0;
        var failures = new List<string>();
        // Each file is handled independently, so one failure is recorded and the remaining files
        // are still processed.
        foreach (var file in files)
        {
            try
            {
                await audioLibrary.ImportAsync(file.Path.LocalPath);
                imported++;
            }
            catch (DuplicateAudioException duplicate)
            {
                // A duplicate is replaced only after the user confirms. Declining counts the file
                // as skipped and moves to the next one.
                var confirmed = await dialogs.ConfirmAsync(
                    Owner,
                    "Áudio já importado",
                    $"“{Path.GetFileName(file.Path.LocalPath)}” corresponde ao áudio “{duplicate.Existing.DisplayName}” já cadastrado. Deseja substituí-lo? As programações vinculadas serão preservadas.",
                    "Substituir áudio");
                if (!confirmed)
                {
                    skipped++;
                    continue;
                }

                // This needs its own try because an exception thrown inside a catch clause is not
                // caught by the sibling catch below it.
                try
                {
                    await audioLibrary.ReplaceAsync(duplicate.Existing, file.Path.LocalPath);
                    replaced++;
                }
                catch (Exception exception)
                {
                    failures.Add(file.Name + ": " + exception.Message);
                }
            }
            catch (Exception exception)
            {
                failures.Add(file.Name + ": " + exception.Message);
            }
        }

        // The library reloads even when nothing was imported. The status is written only after the
        // reload. For example, three files with one new, one replaced and one failure produce the
        // counts 1, 1, 0, 1, followed by the failure message.
        await RefreshAsync();
        Status = files.Count == 0
            ? "Importação cancelada."
            : $"Importação concluída: {imported} novo(s), {replaced} substituído(s), {skipped} ignorado(s), {failures.Count} falha(s)."
                + (failures.Count > 0 ? " " + string.Join(" | ", failures) : string.Empty);
    }

    [RelayCommand]
    private async Task DeleteSelectedAudioAsync()
    {
        // Owner is required because deletion prompts for a password through a dialog.
        if (Owner is null || SelectedAudio is null)
        {
            Status = "Selecione um áudio para excluir.";
            return;
        }

        var audio = SelectedAudio;
        // References are checked in the loaded weekly schedule items, holiday templates and
        // holiday preset items. Any match blocks deletion before the password is ever requested.
        var weeklyUsage = Schedules.SelectMany(x => x.Items).Any(x => x.AudioAssetId == audio.Id);
        var holidayUsage = HolidayTemplates.Any(x => x.Template.AudioAssetId == audio.Id);
        var holidayPresetUsage = HolidayProgramPresets
            .SelectMany(x => x.Items)
            .Any(x => x.AudioAssetId == audio.Id);
        if (weeklyUsage || holidayUsage || holidayPresetUsage)
        {
            Status = "Este áudio está sendo usado por uma programação semanal ou modelo de feriado. Exclua primeiro as configurações vinculadas.";
            return;
        }

        // Without a configured admin password, deletion is refused rather than allowed
        // unprotected.
        if (!await adminPasswords.HasPasswordAsync())
        {
            Status = "Configure uma senha administrativa na aba Configurações antes de excluir áudios.";
            return;
        }

        var password = await dialogs.PromptPasswordAsync(
            Owner,
            "Excluir áudio",
            $"Informe a senha administrativa para excluir permanentemente “{audio.DisplayName}”.",
            "Excluir áudio");
        // Null means the dialog was cancelled, which is reported differently from a wrong
        // password.
        if (password is null)
        {
            Status = "Exclusão cancelada.";
            return;
        }
        if (!await adminPasswords.VerifyAsync(password))
        {
            Status = "Senha administrativa incorreta. O áudio não foi excluído.";
            return;
        }

        // The selection is cleared before the refresh so it does not point at the deleted asset.
        await audioLibrary.DeleteAsync(audio);
        SelectedAudio = null;
        await RefreshAsync();
        Status = "Áudio excluído da biblioteca gerenciada. O histórico foi preservado.";
    }

    [RelayCommand]
    private async Task ConfigureAdminPasswordAsync()
    {
        if (Owner is null)
        {
            return;
        }

        // The current password is requested and verified only when one already exists. A
        // first-time setup goes straight to choosing the new password.
        if (await adminPasswords.HasPasswordAsync())
        {
            var current = await dialogs.PromptPasswordAsync(Owner, "Alterar senha administrativa", "Informe a senha administrativa atual.", "Continuar");
            if (current is null)
            {
                Status = "Alteração de senha cancelada.";
                return;
            }
            if (!await adminPasswords.VerifyAsync(current))
            {
                Status = "Senha administrativa atual incorreta.";
                return;
            }
        }

        var password = await dialogs.PromptPasswordAsync(Owner, "Nova senha administrativa", "Crie uma senha administrativa com pelo menos 8 caracteres.", "Continuar");
        if (password is null)
        {
            Status = "Configuração de senha cancelada.";
            return;
        }
        var confirmation = await dialogs.PromptPasswordAsync(Owner, "Confirmar senha administrativa", "Digite novamente a nova senha administrativa.", "Salvar senha");
        if (confirmation is null)
        {
            Status = "Configuração de senha cancelada.";
            return;
        }
        // Ordinal comparison requires an exact, case-sensitive character match between the two
        // entries.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            Status = "As senhas informadas não coincidem.";
            return;
        }

        try
        {
            // The eight-character rule named in the prompt is not checked in this method. An
            // ArgumentException from SetPasswordAsync has its message shown as the status, while
            // other exception types propagate.
            await adminPasswords.SetPasswordAsync(password);
            AdminPasswordStatus = "Senha administrativa configurada";
            Status = "Senha administrativa salva com proteção PBKDF2-SHA256.";
        }
        catch (ArgumentException exception)
        {
            Status = exception.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleSelectedScheduleAsync()
    {
        if (SelectedSchedule is null)
        {
            return;
        }
        // The new enabled flag is the inverse of the displayed state text: any state other than
        // "Ativo" enables. The change applies to the whole configuration by ConfigurationId, not
        // to a single item.
        await repository.SetScheduleConfigurationEnabledAsync(SelectedSchedule.ConfigurationId, SelectedSchedule.State != "Ativo");
        await RefreshAsync();
        Status = "Estado de toda a configuração atualizado.";
    }

    [RelayCommand]
    private async Task ToggleSelectedScheduleSpotifyResumeAsync()
    {
        if (SelectedSchedule is null)
        {
            Status = "Selecione uma configuração.";
            return;
        }

        // Stores the opposite of the selected schedule's current resume flag, and the status text
        // follows the new value.
        var resume = !SelectedSchedule.Schedule.ResumeSpotifyAfterPlayback;
        await repository.SetScheduleConfigurationResumeSpotifyAsync(SelectedSchedule.ConfigurationId, resume);
        await RefreshAsync();
        Status = resume
            ? "Esta configuração voltará a retomar o player após o áudio."
            : "Esta configuração manterá o player pausado quando o áudio terminar corretamente.";
    }

    [RelayCommand]
    private async Task DeleteSelectedScheduleAsync()
    {
        if (SelectedSchedule is null)
        {
            Status = "Selecione uma configuração para excluir.";
            return;
        }

        var id = SelectedSchedule.ConfigurationId;
        // Deletion takes two clicks. A click arms the deletion when no confirmation is pending for
        // this id or the 10-second window has passed. For example, arming at t gives a deadline of
        // t+10s: a second click at t+8s deletes, while one at t+11s re-arms.
        if (deleteConfirmationId != id || clock.UtcNow > deleteConfirmationUntilUtc)
        {
            deleteConfirmationId = id;
            deleteConfirmationUntilUtc = clock.UtcNow.AddSeconds(10);
            DeleteScheduleButtonText = "Confirmar exclusão";
            Status = "Clique novamente em “Confirmar exclusão” nos próximos 10 segundos para apagar toda a configuração.";
            return;
        }

        await repository.DeleteScheduleConfigurationAsync(id);
        // Clears the armed state so a later deletion must be armed again.
        ResetDeleteConfirmation();
        await RefreshAsync();
        Status = "Configuração excluída. O histórico de reproduções foi preservado.";
    }

    [RelayCommand]
    private async Task TestSelectedAudioAsync()
    {
        if (SelectedAudio is null)
        {
            Status = "Selecione um áudio para testar.";
            return;
        }
        try
        {
            Status = "Reproduzindo teste…";
            // The asset is validated before playback. When FollowDefaultAudioDevice is on, null is
            // passed instead of a device id. "Teste concluído" is set only after the awaited
            // playback returns.
            await audioLibrary.ValidateAsync(SelectedAudio);
            await audioPlayer.PlayAsync(audioLibrary.ResolvePath(SelectedAudio), FollowDefaultAudioDevice ? null : SelectedAudioDevice?.Id);
            Status = "Teste concluído.";
        }
        catch (Exception exception)
        {
            Status = "Falha no teste: " + exception.Message;
        }
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        try
        {
            // Startup registration is changed before the settings are saved, so if it throws,
            // nothing is persisted. Grace minutes are clamped to 0–60 (90 is stored as 60, −5 as
            // 0), and the Automatic session is stored as a null id.
            startupManager.SetEnabled(StartWithWindows);
            await repository.SaveSettingsAsync(new AppSettings(AnnouncementsEnabled, StartWithWindows, Math.Clamp(MissedEventGraceMinutes, 0, 60), SelectedAudioDevice?.Id, FollowDefaultAudioDevice, SelectedMediaSession is { IsAutomatic: false } ? SelectedMediaSession.Id : null, false));
            Status = "Configurações salvas localmente.";
        }
        catch (Exception exception)
        {
            Status = "Falha ao salvar: " + exception.Message;
        }
    }

    [RelayCommand]
    private async Task ExportBackupAsync()
    {
        if (Owner is null)
        {
            return;
        }

        // The suggested name embeds the local date and the 24-hour time down to minutes. A null
        // result means the user cancelled the save dialog.
        var file = await Owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportar backup do TALTAVIO",
            SuggestedFileName = $"taltavio-{DateTime.Now:yyyyMMdd-HHmm}.zip",
            DefaultExtension = "zip"
        });
        if (file is null)
        {
            return;
        }

        try
        {
            await backupService.ExportAsync(file.Path.LocalPath);
            Status = "Backup exportado e validado. Nenhum dado original foi alterado.";
        }
        catch (Exception exception)
        {
            // GetBaseException surfaces the innermost error message. The same text goes to both
            // the status and a modal dialog.
            Status = "Falha ao exportar o backup: " + exception.GetBaseException().Message + ". Os dados originais foram preservados.";
            await dialogs.ShowMessageAsync(Owner, "Não foi possível criar o backup", Status);
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        if (Owner is null)
        {
            return;
        }

        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Restaurar backup do TALTAVIO",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Backup TALTAVIO") { Patterns = new[] { "*.zip" } } }
        });
        if (files.Count == 0)
        {
            return;
        }

        try
        {
            await backupService.RestoreAsync(files[0].Path.LocalPath);
            // After a restore, the repository is initialized again and the collections are
            // reloaded so the UI reflects the restored data.
            await repository.InitializeAsync();
            await RefreshAsync();
            Status = "Backup restaurado. Reinicie o aplicativo antes da próxima programação.";
        }
        catch (Exception exception)
        {
            Status = "Falha ao restaurar: " + exception.GetBaseException().Message + ". O backup atual dos dados foi preservado.";
            await dialogs.ShowMessageAsync(Owner, "Não foi possível restaurar o backup", Status);
        }
    }

    private void UpdateSelectedHolidayDay()
    {
        // Null when no holiday is selected, which yields an empty item list.
        var selectedDate = SelectedNationalHoliday?.Holiday.Date;
        // The selected date's assignments are ordered by start time, with higher priority first on
        // ties.
        Replace(SelectedHolidayDayItems,
            selectedDate is null
                ? Array.Empty<HolidayAssignmentRow>()
                : HolidayAssignments
                    .Where(x => x.Assignment.LocalDate == selectedDate.Value)
                    .OrderBy(x => x.Template.StartTime).ThenByDescending(x => x.Template.Priority));
        // The previous item selection is kept only if that row is still in the rebuilt list.
        SelectedHolidayDayItem = SelectedHolidayDayItem is not null && SelectedHolidayDayItems.Contains(SelectedHolidayDayItem)
            ? SelectedHolidayDayItem
            : null;
        SelectedHolidayHasItems = SelectedHolidayDayItems.Count > 0;
        SelectedHolidayTitle = SelectedNationalHoliday is null
            ? "Escolha um feriado"
            : $"{SelectedNationalHoliday.Holiday.Name} · {SelectedNationalHoliday.Holiday.Date:dd/MM/yyyy}";
        SelectedHolidayCountText = SelectedHolidayDayItems.Count switch
        {
            0 => "Nenhum áudio configurado para este dia",
            1 => "1 áudio configurado para este dia",
            var count => $"{count} áudios configurados para este dia"
        };
        SelectedHolidayIsCustom = SelectedNationalHoliday?.IsCustom is true;
        SelectedHolidaySourceText = SelectedNationalHoliday?.Source ?? "Os feriados nacionais já estão incluídos automaticamente.";
        // True when the day has no items or when any item suppresses the weekly schedule. For
        // example, three items with one suppressing gives true, and so does an empty day.
        SuppressWeeklyScheduleOnHoliday = SelectedHolidayDayItems.Count == 0
            || SelectedHolidayDayItems.Any(x => x.Assignment.SuppressWeeklySchedule);
    }

    [RelayCommand]
    private async Task AddCustomHolidayAsync()
    {
        if (string.IsNullOrWhiteSpace(NewCustomHolidayName))
        {
            HolidayStatus = "Digite o nome do feriado municipal ou da data especial.";
            return;
        }
        if (NewCustomHolidayDate is null)
        {
            HolidayStatus = "Escolha a data do novo feriado.";
            return;
        }

        // "Today" is computed in the clock's configured time zone, not the machine's local zone.
        var date = DateOnly.FromDateTime(NewCustomHolidayDate.Value.Date);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.UtcNow, clock.LocalTimeZone).Date);
        // A past date is accepted only for a holiday that recurs every year.
        if (!NewCustomHolidayRecursAnnually && date < today)
        {
            HolidayStatus = "Para uma data que não se repete, escolha hoje ou uma data futura.";
            return;
        }

        // A new holiday clashes with an existing one on the same month and day if either of them
        // recurs annually, or if both are one-off in the same year. For example, an existing
        // one-off and a new annual holiday on the same day clash, but two one-offs in consecutive
        // years do not.
        var duplicate = CustomHolidays.Any(existing =>
            existing.Month == date.Month &&
            existing.Day == date.Day &&
            (existing.RecursAnnually || NewCustomHolidayRecursAnnually || existing.Year == date.Year));
        if (duplicate)
        {
            HolidayStatus = "Já existe um feriado personalizado nessa data. Selecione-o na lista para configurar os áudios.";
            return;
        }

        var id = Guid.NewGuid();
        // One-off holidays store their year, and annual ones store a null year.
        await repository.SaveCustomHolidayAsync(
            new CustomHolidayDefinition(
                id,
                NewCustomHolidayName.Trim(),
                date.Month,
                date.Day,
                NewCustomHolidayRecursAnnually ? null : date.Year,
                NewCustomHolidayRecursAnnually,
                clock.UtcNow));
        // The trimmed name is captured before the input field is cleared so it can appear in the
        // status message.
        var name = NewCustomHolidayName.Trim();
        NewCustomHolidayName = string.Empty;
        await RefreshAsync();
        // Chooses the new holiday's row, preferring dates that are not in the past and then the
        // earliest one. For an annual holiday whose date has already passed this year, a later
        // occurrence in the list is chosen if one exists.
        SelectedNationalHoliday = NationalHolidays
            .Where(x => x.CustomHolidayId == id)
            .OrderBy(x => x.Holiday.Date < today ? 1 : 0).ThenBy(x => x.Holiday.Date)
            .FirstOrDefault();
        // The recurrence flag is not reset by this method, so it still describes the holiday that
        // was just created.
        HolidayStatus = NewCustomHolidayRecursAnnually
            ? $"“{name}” foi criado e reaparecerá todos os anos. Agora adicione os áudios para a data selecionada."
            : $"“{name}” foi criado para {date:dd/MM/yyyy}. Agora adicione os áudios desejados.";
    }

    [RelayCommand]
    private async Task DeleteSelectedCustomHolidayAsync()
    {
        // Only custom rows carry a CustomHolidayId, so national rows fall into this message.
        if (Owner is null || SelectedNationalHoliday?.CustomHolidayId is not { } id)
        {
            HolidayStatus = "Somente feriados personalizados podem ser excluídos; os nacionais são mantidos automaticamente.";
            return;
        }

        var row = SelectedNationalHoliday;
        // The count comes from the loaded assignments and is used only in the confirmation text.
        var affectedItems = HolidayAssignments.Count(x => x.Assignment.CustomHolidayId == id);
        var consequence = affectedItems == 0
            ? "Nenhuma programação de áudio será afetada."
            : $"Também serão removidas {affectedItems} programação(ões) de áudio vinculada(s) a esse feriado. Os arquivos da biblioteca não serão apagados.";
        if (!await dialogs.ConfirmAsync(Owner, "Excluir feriado personalizado", $"Deseja excluir “{row.Holiday.Name}”? {consequence}", "Excluir feriado"))
        {
            return;
        }

        await repository.DeleteCustomHolidayAsync(id);
        await RefreshAsync();
        // The row was captured before the refresh, so its name is still available for this
        // message.
        HolidayStatus = $"“{row.Holiday.Name}” foi excluído. Os feriados nacionais permanecem disponíveis.";
    }

    [RelayCommand]
    private void ResetHolidayAudioForm()
    {
        // Restores the form defaults. The audio is null when the library is empty, and First
        // throws if no 60-minute recurrence option exists.
        SelectedHolidayAudio = AudioAssets.FirstOrDefault();
        HolidayStartTime = "09:00";
        HolidayEndTime = "18:00";
        SelectedHolidayRecurrence = RecurrenceOptions.First(x => x.Minutes == 60);
        HolidayPriority = 0;
        KeepPlayerPausedAfterHolidayPlayback = false;
        HolidayStatus = "Formulário limpo. Escolha o próximo áudio que deseja adicionar.";
    }
}
