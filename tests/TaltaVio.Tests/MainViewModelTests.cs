/*
 * Drives MainViewModel through its commands and bound properties, each test on its own TestHost,
 * which supplies storage, a dialog queue, media sessions and a folder for captured playback. After
 * each step the tests read the status strings, the bound collections and the repository rows left
 * behind. Passwords the view model prompts for are dequeued from host.Dialogs.Passwords in order,
 * so each queued entry answers exactly one prompt.
 */
using Avalonia.Headless.XUnit;
using TaltaVio.Core;
using TaltaVio.Desktop.ViewModels;

namespace TaltaVio.Tests;

/// <summary>
/// The window's jobs through MainViewModel as App.cs builds it, on the headless Avalonia platform.
/// </summary>
public class MainViewModelTests
{
    [AvaloniaFact]
    public async Task LibraryTestPlaysAndDeleteNeedsTheAdministrativePassword()
    {
        using var host = new TestHost();
        var viewModel = await host.CreateViewModelAsync();
        await host.ImportToneAsync("recepcao");
        // Refresh loads the imported tone and selects it, as it is the only asset.
        await viewModel.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("recepcao", viewModel.SelectedAudio?.DisplayName);

        // A successful test playback leaves exactly one file in host.CaptureDirectory.
        await viewModel.TestSelectedAudioCommand.ExecuteAsync(null);
        Assert.Equal("Teste concluído.", viewModel.Status);
        Assert.Single(Directory.GetFiles(host.CaptureDirectory));

        // Without an administrative password, deleting is refused with a prompt to configure one.
        await viewModel.DeleteSelectedAudioCommand.ExecuteAsync(null);
        Assert.StartsWith("Configure uma senha administrativa", viewModel.Status);
        // Each configuration attempt takes a password and its confirmation: the two short entries
        // fail the eight-character rule, and the next pair fails because they differ.
        foreach (var entry in new[] { "curta", "curta", "senha-admin-1", "senha-admin-2" }) host.Dialogs.Passwords.Enqueue(entry);
        await viewModel.ConfigureAdminPasswordCommand.ExecuteAsync(null);
        Assert.Contains("8 caracteres", viewModel.Status);
        await viewModel.ConfigureAdminPasswordCommand.ExecuteAsync(null);
        Assert.Equal("As senhas informadas não coincidem.", viewModel.Status);
        // The matching pair sets the password, and the remaining two entries answer the next two
        // deletes, the wrong one first.
        foreach (var entry in new[] { "senha-admin-1", "senha-admin-1", "errada-123", "senha-admin-1" }) host.Dialogs.Passwords.Enqueue(entry);
        await viewModel.ConfigureAdminPasswordCommand.ExecuteAsync(null);
        Assert.Equal("Senha administrativa configurada", viewModel.AdminPasswordStatus);

        // The wrong password leaves the asset listed; the right one removes both the list entry
        // and the file in the audio folder.
        await viewModel.DeleteSelectedAudioCommand.ExecuteAsync(null);
        Assert.StartsWith("Senha administrativa incorreta", viewModel.Status);
        Assert.Single(viewModel.AudioAssets);
        await viewModel.DeleteSelectedAudioCommand.ExecuteAsync(null);
        Assert.Empty(viewModel.AudioAssets);
        Assert.Empty(Directory.GetFiles(host.Paths.AudioDirectory));
    }

    [AvaloniaFact]
    public async Task WeeklyScheduleIsValidatedAddedToggledAndDeletedOnTheSecondClick()
    {
        using var host = new TestHost();
        var viewModel = await host.CreateViewModelAsync();
        await host.ImportToneAsync("alongamento");
        await viewModel.RefreshCommand.ExecuteAsync(null);

        // With every day cleared, the day check fails first; then "8h" fails because the start
        // time must be HH:mm.
        foreach (var day in viewModel.Days) day.IsSelected = false;
        await viewModel.AddScheduleCommand.ExecuteAsync(null);
        Assert.Equal("Selecione pelo menos um dia da semana.", viewModel.Status);
        viewModel.Days.Single(x => x.Value == DayOfWeek.Monday).IsSelected = true;
        viewModel.ScheduleTime = "8h";
        await viewModel.AddScheduleCommand.ExecuteAsync(null);
        Assert.Equal("Informe o horário inicial no formato HH:mm.", viewModel.Status);
        // 08:00 to 10:00 hourly on Monday gives one configuration row with three items, and
        // keeping the player paused shows in its Spotify rule.
        viewModel.ScheduleTime = "08:00";
        viewModel.ScheduleEndTime = "10:00";
        viewModel.KeepSpotifyPausedAfterPlayback = true;
        await viewModel.AddScheduleCommand.ExecuteAsync(null);
        var row = Assert.Single(viewModel.Schedules);
        Assert.Equal(3, row.Items.Count);
        Assert.Equal("08:00–10:00, a cada 1h", row.TimeRule);
        Assert.Equal("Player fica pausado", row.SpotifyRule);

        // Both toggles act on SelectedSchedule, set by the add: the first makes the row inactive,
        // the second turns Spotify resume on.
        await viewModel.ToggleSelectedScheduleCommand.ExecuteAsync(null);
        await viewModel.ToggleSelectedScheduleSpotifyResumeCommand.ExecuteAsync(null);
        Assert.Equal("Inativo", viewModel.SelectedSchedule?.State);
        Assert.True(viewModel.SelectedSchedule?.Schedule.ResumeSpotifyAfterPlayback);

        // The schedule still uses the audio, so deleting it is refused.
        await viewModel.DeleteSelectedAudioCommand.ExecuteAsync(null);
        Assert.StartsWith("Este áudio está sendo usado", viewModel.Status);
        // The first click only turns the button into a confirmation and keeps all three rows
        // stored; the second click deletes them and restores the button text.
        await viewModel.DeleteSelectedScheduleCommand.ExecuteAsync(null);
        Assert.Equal("Confirmar exclusão", viewModel.DeleteScheduleButtonText);
        Assert.Equal(3, (await host.Repository.GetSchedulesAsync()).Count);
        await viewModel.DeleteSelectedScheduleCommand.ExecuteAsync(null);
        Assert.Empty(viewModel.Schedules);
        Assert.Empty(await host.Repository.GetSchedulesAsync());
        Assert.Equal("Excluir configuração", viewModel.DeleteScheduleButtonText);
    }

    [AvaloniaFact]
    public async Task CustomHolidayDayItemAndPresetSaveApplyAndDelete()
    {
        using var host = new TestHost();
        var viewModel = await host.CreateViewModelAsync();
        await host.ImportToneAsync("feriado");
        await viewModel.RefreshCommand.ExecuteAsync(null);

        // A non-recurring custom holiday is added and selected; a second one on the same date
        // under a new name is refused.
        viewModel.NewCustomHolidayName = "Aniversário da cidade";
        viewModel.NewCustomHolidayDate = new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero);
        viewModel.NewCustomHolidayRecursAnnually = false;
        await viewModel.AddCustomHolidayCommand.ExecuteAsync(null);
        Assert.True(viewModel.SelectedHolidayIsCustom);
        Assert.Equal("Aniversário da cidade · 20/12/2026", viewModel.SelectedHolidayTitle);
        viewModel.NewCustomHolidayName = "Outro";
        await viewModel.AddCustomHolidayCommand.ExecuteAsync(null);
        Assert.StartsWith("Já existe um feriado personalizado", viewModel.HolidayStatus);

        // The first recurrence option plays once, as the item's text shows.
        viewModel.SelectedNationalHoliday = viewModel.NationalHolidays.First(x => x.CustomHolidayId is not null);
        viewModel.HolidayStartTime = "07:30";
        viewModel.SelectedHolidayRecurrence = viewModel.RecurrenceOptions[0];
        await viewModel.AddHolidayAudioToDayCommand.ExecuteAsync(null);
        var item = Assert.Single(viewModel.SelectedHolidayDayItems);
        Assert.Equal("Toca uma vez às 07:30", item.Recurrence);
        Assert.Equal(1, viewModel.SelectedNationalHoliday?.ConfigurationCount);

        viewModel.HolidayPresetName = "Feriado curto";
        // The custom day's items are saved as a preset, then applied to Natal, whose copy carries
        // Natal's own date.
        await viewModel.SaveHolidayDayAsPresetCommand.ExecuteAsync(null);
        Assert.Equal("Feriado curto", Assert.Single(viewModel.HolidayProgramPresets).Name);
        viewModel.SelectedNationalHoliday = viewModel.NationalHolidays.First(x => x.Holiday.Name == "Natal");
        Assert.False(viewModel.SelectedHolidayHasItems);
        await viewModel.ApplyHolidayProgramPresetCommand.ExecuteAsync(null);
        Assert.Equal(new DateOnly(2026, 12, 25), Assert.Single(viewModel.SelectedHolidayDayItems).Assignment.LocalDate);

        // Deleting the preset keeps the items already applied from it.
        await viewModel.DeleteHolidayProgramPresetCommand.ExecuteAsync(null);
        Assert.Empty(viewModel.HolidayProgramPresets);
        Assert.Single(viewModel.SelectedHolidayDayItems);
        viewModel.SelectedHolidayDayItem = viewModel.SelectedHolidayDayItems[0];
        await viewModel.DeleteSelectedHolidayDayItemCommand.ExecuteAsync(null);
        Assert.Empty(viewModel.SelectedHolidayDayItems);

        // Deleting the custom holiday removes it from the list together with its assignment,
        // leaving no stored assignments.
        viewModel.SelectedNationalHoliday = viewModel.NationalHolidays.First(x => x.CustomHolidayId is not null);
        await viewModel.DeleteSelectedCustomHolidayCommand.ExecuteAsync(null);
        Assert.DoesNotContain(viewModel.NationalHolidays, x => x.IsCustom);
        Assert.Empty(await host.Repository.GetHolidayAssignmentsAsync());
    }

    [AvaloniaFact]
    public async Task SettingsSaveTheDetectedPlayerAndClampTheGrace()
    {
        using var host = new TestHost();
        // One playing Spotify session is written for detection to find, and its title and artist
        // appear in the detection status.
        host.WriteSessions("""[{"id":"Spotify.exe","title":"Treino","artist":"DJ","status":"Playing","canPause":true}]""");
        var viewModel = await host.CreateViewModelAsync();
        await viewModel.DetectMediaSessionsCommand.ExecuteAsync(null);
        Assert.Equal("Detectado agora: Spotify — Treino — DJ", viewModel.MediaDetectionStatus);

        // Choosing the non-automatic entry stores that session's id instead of leaving the choice
        // automatic.
        viewModel.SelectedMediaSession = viewModel.MediaSessions.Single(x => !x.IsAutomatic);
        viewModel.AnnouncementsEnabled = false;
        // 90 grace minutes are saved as 60, the clamp ceiling.
        viewModel.MissedEventGraceMinutes = 90;
        await viewModel.SaveSettingsCommand.ExecuteAsync(null);
        Assert.Equal("Configurações salvas localmente.", viewModel.Status);
        var saved = await host.Repository.GetSettingsAsync();
        Assert.Equal(("Spotify.exe", false, 60), (saved.SpotifySessionId, saved.AnnouncementsEnabled, saved.MissedEventGraceMinutes));

        // Turning on start-with-Windows makes the save fail on this host, which shows as a
        // save-error status.
        viewModel.StartWithWindows = true;
        await viewModel.SaveSettingsCommand.ExecuteAsync(null);
        Assert.StartsWith("Falha ao salvar:", viewModel.Status);
    }

    [AvaloniaFact]
    public async Task VolumeBatchWritesLouderCopiesToDownloadsAndRefusesAPercentageOutOfRange()
    {
        using var host = new TestHost();
        // HOME points at the host root only while the view model is built and is restored even if
        // that fails; the Downloads target captured then stays under the root.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", host.Root);
        MainViewModel viewModel;
        try { viewModel = await host.CreateViewModelAsync(); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        // A loud WAV tone and the MP3 shipped in the test output's Data folder.
        viewModel.AudioVolumeFiles.Add(new BatchAudioItem(host.WriteTone("alto", amplitude: 0.9)));
        viewModel.AudioVolumeFiles.Add(new BatchAudioItem(Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3")));

        // 5% is outside 10–400 and is refused before any file is processed.
        viewModel.AudioVolumePercent = 5;
        await viewModel.ProcessAudioVolumeFilesCommand.ExecuteAsync(null);
        Assert.Equal("Escolha um volume entre 10% e 400%.", viewModel.AudioVolumeStatus);
        viewModel.AudioVolumePercent = 200;
        // The batch is started without awaiting it; removing the second file while it runs has no
        // effect, since both files are still listed and processed afterwards.
        var processing = viewModel.ProcessAudioVolumeFilesCommand.ExecuteAsync(null);
        viewModel.SelectedAudioVolumeFile = viewModel.AudioVolumeFiles[1];
        viewModel.RemoveSelectedAudioVolumeFileCommand.Execute(null);
        await processing;

        // At 200%, both outputs land in Downloads with their peaks limited, and each file is
        // larger than 8000 bytes.
        Assert.StartsWith("Tratamento concluído: 2 arquivo(s) em Downloads, 0 falha(s). 2 arquivo(s)", viewModel.AudioVolumeStatus);
        Assert.All(viewModel.AudioVolumeFiles, x => Assert.StartsWith("Concluído — picos foram limitados", x.Status));
        Assert.Equal(Path.Combine(host.Root, "Downloads"), Path.GetDirectoryName(viewModel.AudioVolumeFiles[0].DestinationPath));
        Assert.All(viewModel.AudioVolumeFiles, x => Assert.True(new FileInfo(x.DestinationPath!).Length > 8000));
    }
}
