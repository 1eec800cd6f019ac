/*
 * Exercises the SQLite repository, the audio library, ZIP backup and restore, and the
 * administrative password service, each test on a fresh TestHost. Every test first initialises the
 * schema, then creates tones or rows through the host helpers. It checks both the values returned
 * and the files and database rows left under the host's paths.
 */
using Microsoft.Data.Sqlite;
using TaltaVio.Core;
using TaltaVio.Infrastructure;

namespace TaltaVio.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task RepositorySchemaUpgradesAgainAndKeepsConfigurationsClaimsHistoryAndSettings()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        // A second InitializeAsync on an already created database must succeed without losing
        // anything.
        await host.Repository.InitializeAsync();
        var audio = await host.ImportToneAsync("aviso");
        // Monday and Friday, 08:00 to 09:00 every 60 minutes, give two times per day, so four rows
        // under one configuration id.
        var rows = new ScheduleRecurrenceBuilder().Build(audio.Id, [DayOfWeek.Monday, DayOfWeek.Friday], new TimeOnly(8, 0), new TimeOnly(9, 0), 60, 3, host.Clock.UtcNow, resumeSpotifyAfterPlayback: false);
        await host.Repository.SaveScheduleConfigurationAsync(rows.ToArray());
        var configuration = rows[0].EffectiveConfigurationId;

        // Enabled and Spotify-resume are switched per configuration, so all four rows change
        // together.
        await host.Repository.SetScheduleConfigurationEnabledAsync(configuration, false);
        await host.Repository.SetScheduleConfigurationResumeSpotifyAsync(configuration, true);
        var stored = await host.Repository.GetSchedulesAsync();
        Assert.Equal(4, stored.Count);
        Assert.All(stored, x => Assert.True(!x.IsEnabled && x.ResumeSpotifyAfterPlayback && x.EffectiveConfigurationId == configuration));
        // Schedules still reference the asset, so deleting it is refused with false.
        Assert.False(await host.Repository.DeleteAudioAssetIfUnusedAsync(audio.Id));

        // A claim is held per schedule and day: a second claim at 23:00 on the same day fails even
        // though the hour differs.
        Assert.True(await host.Repository.TryClaimOccurrenceAsync(rows[0].Id, new DateTime(2026, 12, 14, 8, 0, 0)));
        Assert.False(await host.Repository.TryClaimOccurrenceAsync(rows[0].Id, new DateTime(2026, 12, 14, 23, 0, 0)));
        // Deleting the configuration removes its rows and also their claims, so the same schedule
        // and day can be claimed again.
        await host.Repository.DeleteScheduleConfigurationAsync(configuration);
        Assert.Empty(await host.Repository.GetSchedulesAsync());
        Assert.True(await host.Repository.TryClaimOccurrenceAsync(rows[0].Id, new DateTime(2026, 12, 14)));

        // A history entry saved as Running is rewritten to Interrupted by
        // MarkRunningEntriesInterruptedAsync.
        var running = new PlaybackHistoryEntry(Guid.NewGuid(), rows[0].Id, audio.Id, host.Clock.UtcNow, host.Clock.UtcNow, null, PlaybackResult.Running, true, true, "Spotify", null, null);
        await host.Repository.SaveHistoryAsync(running);
        await host.Repository.MarkRunningEntriesInterruptedAsync();
        Assert.Equal(PlaybackResult.Interrupted, Assert.Single(await host.Repository.GetHistoryAsync()).Result);

        // Settings must read back as a record equal to the one saved.
        var settings = new AppSettings(false, false, 12, "device-2", false, "Spotify.exe", true);
        await host.Repository.SaveSettingsAsync(settings);
        Assert.Equal(settings, await host.Repository.GetSettingsAsync());
        // With the schedules gone, the asset is now unused and deletion succeeds.
        Assert.True(await host.Repository.DeleteAudioAssetIfUnusedAsync(audio.Id));
    }

    [Fact]
    public async Task LibraryImportsRefusesDuplicatesReplacesAndDeletes()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        var source = host.WriteTone("chamada", seconds: 2);
        // The imported two-second tone reports its duration, and ValidateAsync accepts the stored
        // copy.
        var asset = await host.Library.ImportAsync(source);
        Assert.Equal(TimeSpan.FromSeconds(2), asset.Duration);
        await host.Library.ValidateAsync(asset);

        // Re-importing the same file throws DuplicateAudioException carrying the asset already
        // stored, and a text file named as MP3 is refused with InvalidDataException.
        var duplicate = await Assert.ThrowsAsync<DuplicateAudioException>(() => host.Library.ImportAsync(source));
        Assert.Equal(asset.Id, duplicate.Existing.Id);
        var fake = Path.Combine(host.Root, "falso.mp3");
        await File.WriteAllTextAsync(fake, "not audio");
        await Assert.ThrowsAsync<InvalidDataException>(() => host.Library.ImportAsync(fake));

        // Replacing keeps the asset id but changes the hash, after which the old record no longer
        // validates against the stored file.
        File.Copy(host.WriteTone("nova", seconds: 1), Path.Combine(host.Root, "nova-chamada.wav"));
        var replaced = await host.Library.ReplaceAsync(asset, Path.Combine(host.Root, "nova-chamada.wav"));
        Assert.Equal(asset.Id, replaced.Id);
        Assert.NotEqual(asset.Sha256, replaced.Sha256);
        await host.Library.ValidateAsync(replaced);
        await Assert.ThrowsAsync<InvalidDataException>(() => host.Library.ValidateAsync(asset));

        // A schedule using the asset blocks DeleteAsync and leaves the file in place; removing
        // that configuration lets the delete remove both the file and the record.
        await host.Repository.SaveScheduleAsync(new WeeklySchedule(Guid.NewGuid(), replaced.Id, DayOfWeek.Monday, new TimeOnly(9, 0), true, 0, host.Clock.UtcNow));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Library.DeleteAsync(replaced));
        Assert.True(File.Exists(host.Library.ResolvePath(replaced)));
        await host.Repository.DeleteScheduleConfigurationAsync((await host.Repository.GetSchedulesAsync())[0].EffectiveConfigurationId);
        await host.Library.DeleteAsync(replaced);
        Assert.False(File.Exists(host.Library.ResolvePath(replaced)));
        Assert.Empty(await host.Repository.GetAudioAssetsAsync());
    }

    [Fact]
    public async Task BackupExportThenRestoreBringsBackDatabaseAndAudio()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        var kept = await host.ImportToneAsync("mantido");
        var zip = Path.Combine(host.Root, "backup.zip");
        var backup = new ZipBackupService(host.Paths);
        // The export holds only the first tone; the second import and the deletion happen after
        // it.
        await backup.ExportAsync(zip);

        var added = await host.ImportToneAsync("depois", amplitude: 0.2);
        await host.Library.DeleteAsync(kept);
        // Restore brings back the exported asset and its file, drops the later one, and first
        // saves the current state as exactly one before-restore ZIP in the backup folder.
        await backup.RestoreAsync(zip);

        Assert.Equal([kept.Id], (await host.Repository.GetAudioAssetsAsync()).Select(x => x.Id));
        await host.Library.ValidateAsync(kept);
        Assert.False(File.Exists(host.Library.ResolvePath(added)));
        Assert.Single(Directory.GetFiles(host.Paths.BackupDirectory, "before-restore-*.zip"));
        // The database copy beside the live one still holds the pre-restore row; pooling is off so
        // no pooled connection keeps that file open after the block.
        await using (var copy = new SqliteConnection($"Data Source={host.Paths.DatabasePath}.before-restore;Pooling=False"))
        {
            await copy.OpenAsync();
            using var command = copy.CreateCommand();
            command.CommandText = "SELECT display_name FROM audio_assets";
            Assert.Equal("depois", await command.ExecuteScalarAsync());
        }

        // A corrupt archive must fail with InvalidDataException or a subtype and leave the
        // restored library as it was.
        await File.WriteAllTextAsync(zip, "corrompido");
        await Assert.ThrowsAnyAsync<InvalidDataException>(() => backup.RestoreAsync(zip));
        Assert.Single(await host.Repository.GetAudioAssetsAsync());
    }

    [Fact]
    public async Task AdminPasswordNeedsEightCharactersAndVerifiesOnlyTheCurrentOne()
    {
        using var host = new TestHost();
        await host.Repository.InitializeAsync();
        var passwords = new SqliteAdminPasswordService(host.Paths);
        // Before any password is set, every verification fails.
        Assert.False(await passwords.HasPasswordAsync());
        Assert.False(await passwords.VerifyAsync("qualquer-coisa"));
        // Seven characters are rejected with a message naming eight, and nothing is stored.
        Assert.Contains("8 caracteres", (await Assert.ThrowsAsync<ArgumentException>(() => passwords.SetPasswordAsync("1234567"))).Message);
        Assert.False(await passwords.HasPasswordAsync());

        await passwords.SetPasswordAsync("senha-forte-1");
        Assert.True(await passwords.VerifyAsync("senha-forte-1"));
        // Verification is case-sensitive, and setting a new password makes the old one fail.
        Assert.False(await passwords.VerifyAsync("Senha-forte-1"));
        await passwords.SetPasswordAsync("outra-senha-2");
        Assert.False(await passwords.VerifyAsync("senha-forte-1"));
        Assert.True(await passwords.VerifyAsync("outra-senha-2"));
    }
}
