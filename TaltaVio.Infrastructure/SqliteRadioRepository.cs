/*
 * Stores the radio scheduler's data in one SQLite database: imported audio assets, weekly
 * schedules grouped by configuration id, per-day occurrence claims, playback history, a single
 * JSON settings row, holiday templates with their date assignments, custom holidays, program
 * presets, and monthly notification markers. InitializeAsync must run before anything else; it
 * creates missing tables, adds columns that older files lack, and records migration versions. Each
 * public method opens its own short-lived connection through OpenAsync (SaveScheduleAsync by
 * delegating), runs one statement or one transaction, and disposes it. Values are stored as text
 * or integers: Guids through ToString(), times as HH:mm:ss, dates as yyyy-MM-dd, timestamps in
 * round-trip "O" form, and booleans as 1 or 0, so every reader must parse the same formats.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TaltaVio.Core;

namespace TaltaVio.Infrastructure;

/// <summary>
/// Implements IRadioRepository. An instance holds only the paths and the prebuilt connection
/// string, and no connection is kept open between calls.
/// </summary>
public sealed class SqliteRadioRepository : IRadioRepository
{
    /// <summary>
    /// Supplies DatabasePath for the connection string and EnsureCreated, which InitializeAsync
    /// calls before its first open.
    /// </summary>
    private readonly AppPaths paths;
    /// <summary>
    /// Built once in the constructor and reused by every OpenAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The builder escapes DatabasePath into valid connection-string syntax. ReadWriteCreate lets
    /// the first open create the database file when it is missing, and Cache=Shared puts
    /// connections of this process on SQLite's shared page cache.
    /// </summary>
    public SqliteRadioRepository(AppPaths paths) { this.paths=paths; _connectionString=new SqliteConnectionStringBuilder { DataSource=this.paths.DatabasePath, Mode=SqliteOpenMode.ReadWriteCreate, Cache=SqliteCacheMode.Shared }.ToString(); }
    public async Task InitializeAsync(CancellationToken cancellationToken=default)
    {
        paths.EnsureCreated();
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        // On a file that already has these tables, the CREATE statements change nothing, so
        // columns added later appear here only for new databases and reach older ones through the
        // ALTERs below. CHECK(id = 1) limits settings and admin_credentials to a single row. The
        // composite key of occurrence_claims allows one claim per schedule per local date, which
        // TryClaimOccurrenceAsync relies on, and UNIQUE(local_date, template_id) is the conflict
        // target of the assignment upserts.
        command.CommandText="""
            CREATE TABLE IF NOT EXISTS schema_migrations(version INTEGER PRIMARY KEY, applied_at_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS audio_assets(
                id TEXT PRIMARY KEY, display_name TEXT NOT NULL, managed_file_name TEXT NOT NULL UNIQUE,
                sha256 TEXT NOT NULL, size_bytes INTEGER NOT NULL, duration_ms INTEGER NOT NULL,
                imported_at_utc TEXT NOT NULL, is_valid INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS weekly_schedules(
                id TEXT PRIMARY KEY, audio_asset_id TEXT NOT NULL REFERENCES audio_assets(id),
                day_of_week INTEGER NOT NULL, local_time TEXT NOT NULL, is_enabled INTEGER NOT NULL,
                priority INTEGER NOT NULL, created_at_utc TEXT NOT NULL, configuration_id TEXT NULL,
                resume_spotify_after_playback INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS occurrence_claims(
                schedule_id TEXT NOT NULL, local_date TEXT NOT NULL, claimed_at_utc TEXT NOT NULL,
                PRIMARY KEY(schedule_id, local_date));
            CREATE TABLE IF NOT EXISTS playback_history(
                id TEXT PRIMARY KEY, schedule_id TEXT NULL, audio_asset_id TEXT NOT NULL,
                scheduled_for_utc TEXT NOT NULL, started_at_utc TEXT NOT NULL, finished_at_utc TEXT NULL,
                result INTEGER NOT NULL, spotify_was_playing INTEGER NOT NULL,
                spotify_paused_by_app INTEGER NOT NULL, spotify_session_id TEXT NULL,
                audio_device_id TEXT NULL, detail TEXT NULL);
            CREATE TABLE IF NOT EXISTS settings(id INTEGER PRIMARY KEY CHECK(id = 1), json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS admin_credentials(
                id INTEGER PRIMARY KEY CHECK(id = 1), salt BLOB NOT NULL,
                password_hash BLOB NOT NULL, iterations INTEGER NOT NULL,
                updated_at_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS holiday_templates(
                id TEXT PRIMARY KEY, name TEXT NOT NULL, audio_asset_id TEXT NOT NULL REFERENCES audio_assets(id),
                start_time TEXT NOT NULL, end_time TEXT NOT NULL, interval_minutes INTEGER NOT NULL,
                priority INTEGER NOT NULL, resume_player_after_playback INTEGER NOT NULL,
                is_enabled INTEGER NOT NULL, created_at_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS custom_holidays(
                id TEXT PRIMARY KEY, name TEXT NOT NULL, month INTEGER NOT NULL,
                day INTEGER NOT NULL, year INTEGER NULL, recurs_annually INTEGER NOT NULL,
                created_at_utc TEXT NOT NULL,
                CHECK(month BETWEEN 1 AND 12), CHECK(day BETWEEN 1 AND 31));
            CREATE TABLE IF NOT EXISTS holiday_assignments(
                id TEXT PRIMARY KEY, local_date TEXT NOT NULL, holiday_name TEXT NOT NULL,
                template_id TEXT NOT NULL REFERENCES holiday_templates(id), suppress_weekly_schedule INTEGER NOT NULL,
                is_enabled INTEGER NOT NULL, created_at_utc TEXT NOT NULL, custom_holiday_id TEXT NULL,
                UNIQUE(local_date, template_id));
            CREATE TABLE IF NOT EXISTS monthly_holiday_notifications(
                month_key TEXT PRIMARY KEY, sent_at_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS holiday_program_presets(
                id TEXT PRIMARY KEY, name TEXT NOT NULL, created_at_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS holiday_program_preset_items(
                id TEXT PRIMARY KEY, preset_id TEXT NOT NULL REFERENCES holiday_program_presets(id) ON DELETE CASCADE,
                audio_asset_id TEXT NOT NULL REFERENCES audio_assets(id), start_time TEXT NOT NULL,
                end_time TEXT NOT NULL, interval_minutes INTEGER NOT NULL, priority INTEGER NOT NULL,
                resume_player_after_playback INTEGER NOT NULL, sort_order INTEGER NOT NULL);
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(1, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            """;
        // The whole multi-statement text runs in one call; the statements execute in sequence and
        // stop at the first failure.
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var pragma=connection.CreateCommand();
        // table_info returns one row per column of the table, with the column name at ordinal 1.
        pragma.CommandText="PRAGMA table_info(weekly_schedules)";
        // Both flags start false and stay false only when no row of table_info names the column.
        bool hasConfigurationId=false;
        bool hasResumeSpotify=false;
        await using(var reader=await pragma.ExecuteReaderAsync(cancellationToken))
            while(await reader.ReadAsync(cancellationToken))
            {
                // Read once per row because the same name is tested against both columns.
                var name=reader.GetString(1);
                // Compared case-insensitively because SQLite identifiers are case-insensitive, so
                // a column created with different casing still counts as present.
                hasConfigurationId|=string.Equals(name,"configuration_id",StringComparison.OrdinalIgnoreCase);
                hasResumeSpotify|=string.Equals(name,"resume_spotify_after_playback",StringComparison.OrdinalIgnoreCase);
            }
        // SQLite has no ADD COLUMN IF NOT EXISTS, and adding a column that already exists raises
        // an error, so each ALTER is guarded by its flag.
        if(!hasConfigurationId)
        {
            await using var alter=connection.CreateCommand();
            // Added as nullable with no default. The migration batch below fills it for existing
            // rows, and that batch must run after this ALTER because it refers to the column.
            alter.CommandText="ALTER TABLE weekly_schedules ADD COLUMN configuration_id TEXT NULL";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
        if(!hasResumeSpotify)
        {
            await using var alter=connection.CreateCommand();
            // SQLite accepts a NOT NULL column in ADD COLUMN only with a non-null default. DEFAULT
            // 1 gives every existing schedule the value 1, so older rows read back as resuming
            // after playback.
            alter.CommandText="ALTER TABLE weekly_schedules ADD COLUMN resume_spotify_after_playback INTEGER NOT NULL DEFAULT 1";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
        await using var holidayPragma=connection.CreateCommand();
        // Same presence check for holiday_assignments, which gained custom_holiday_id later than
        // the other columns.
        holidayPragma.CommandText="PRAGMA table_info(holiday_assignments)";
        bool hasCustomHolidayId=false;
        await using(var reader=await holidayPragma.ExecuteReaderAsync(cancellationToken))
            while(await reader.ReadAsync(cancellationToken))
                hasCustomHolidayId|=string.Equals(reader.GetString(1),"custom_holiday_id",StringComparison.OrdinalIgnoreCase);
        // The index on custom_holiday_id in the batch below needs this column, so it has to be
        // added first.
        if(!hasCustomHolidayId)
        {
            await using var alter=connection.CreateCommand();
            alter.CommandText="ALTER TABLE holiday_assignments ADD COLUMN custom_holiday_id TEXT NULL";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
        await using var migration=connection.CreateCommand();
        // configuration_id is backfilled with the row's own id, so each older schedule becomes a
        // one-row configuration; only NULL rows change, so reruns do nothing. Versions 2 to 5 are
        // only recorded here. Version 6 copies each holiday template into a preset with the same
        // id and a single item whose id and preset_id both equal the template id, with sort_order
        // 0. The copies check that version 6 is absent, so the row for 6 must be inserted after
        // them; placed earlier, it would stop the copy from ever running.
        migration.CommandText="""
            UPDATE weekly_schedules SET configuration_id=id WHERE configuration_id IS NULL;
            CREATE INDEX IF NOT EXISTS ix_weekly_schedules_configuration ON weekly_schedules(configuration_id);
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(2, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(3, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(4, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(5, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            INSERT OR IGNORE INTO holiday_program_presets(id,name,created_at_utc)
                SELECT id,name,created_at_utc FROM holiday_templates
                WHERE NOT EXISTS(SELECT 1 FROM schema_migrations WHERE version=6);
            INSERT OR IGNORE INTO holiday_program_preset_items(
                id,preset_id,audio_asset_id,start_time,end_time,interval_minutes,priority,resume_player_after_playback,sort_order)
                SELECT id,id,audio_asset_id,start_time,end_time,interval_minutes,priority,resume_player_after_playback,0
                FROM holiday_templates WHERE NOT EXISTS(SELECT 1 FROM schema_migrations WHERE version=6);
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(6, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            CREATE INDEX IF NOT EXISTS ix_holiday_assignments_custom_holiday ON holiday_assignments(custom_holiday_id);
            INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES(7, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            """;
        await migration.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Sorted by month, day and name, so holidays come back in calendar order whatever their year.
    /// A NULL year becomes null, recurs_annually 1 becomes true, and created_at_utc is parsed back
    /// from its stored "O" text.
    /// </summary>
    public async Task<IReadOnlyList<CustomHolidayDefinition>> GetCustomHolidaysAsync(CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var cmd=connection.CreateCommand(); cmd.CommandText="SELECT id,name,month,day,year,recurs_annually,created_at_utc FROM custom_holidays ORDER BY month,day,name"; await using var r=await cmd.ExecuteReaderAsync(cancellationToken); var items=new List<CustomHolidayDefinition>(); while(await r.ReadAsync(cancellationToken)) items.Add(new(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetInt32(2),r.GetInt32(3), r.IsDBNull(4) ? null : r.GetInt32(4), r.GetInt32(5)==1, DateTimeOffset.Parse(r.GetString(6)))); return items; }

    /// <summary>
    /// Validates first, then upserts on id. created_at_utc is written only on insert, so editing a
    /// holiday keeps its first creation time.
    /// </summary>
    public async Task SaveCustomHolidayAsync(CustomHolidayDefinition holiday, CancellationToken cancellationToken=default)
    {
        // Building a DateOnly throws ArgumentOutOfRangeException for an impossible date before any
        // database work. A missing year is checked against 2000, a leap year, so a recurring 29
        // February passes, while month 4 with day 31 or month 2 with day 30 throws. Out-of-range
        // months and days fail here, before the table's CHECK constraints are reached.
        _=new DateOnly(holiday.Year ?? 2000,holiday.Month,holiday.Day);
        // A null, empty or whitespace-only name is rejected. Valid names are trimmed before being
        // stored.
        if(string.IsNullOrWhiteSpace(holiday.Name)) throw new ArgumentException("Informe o nome do feriado.", nameof(holiday));
        // A holiday that does not repeat every year needs a year to name its one date. Recurring
        // holidays may have either a year or none.
        if(!holiday.RecursAnnually && holiday.Year is null) throw new ArgumentException("Um feriado sem repetição anual precisa ter um ano definido.", nameof(holiday));
        await using var connection=await OpenAsync(cancellationToken); await using var cmd=connection.CreateCommand(); cmd.CommandText="INSERT INTO custom_holidays(id,name,month,day,year,recurs_annually,created_at_utc)\nVALUES($id,$name,$month,$day,$year,$recurs,$created)\nON CONFLICT(id) DO UPDATE SET name=$name,month=$month,day=$day,year=$year,recurs_annually=$recurs";
        // A null Year passes through Add and is stored as SQL NULL, which GetCustomHolidaysAsync
        // maps back to null.
        Add(cmd,"$id",holiday.Id.ToString()); Add(cmd,"$name",holiday.Name.Trim()); Add(cmd,"$month",holiday.Month); Add(cmd,"$day",holiday.Day); Add(cmd,"$year",holiday.Year); Add(cmd,"$recurs",holiday.RecursAnnually ? 1:0); Add(cmd,"$created",holiday.CreatedAtUtc.ToString("O")); await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs in one transaction. It reads the template ids linked to the holiday, deletes those
    /// assignments, deletes each of those templates that no assignment still references, and then
    /// deletes the holiday. The ids must be read before the assignments go, or the link would be
    /// lost. Templates are deleted only afterwards, because foreign_keys rejects deleting a
    /// template while an assignment still references it. A template also assigned to an unrelated
    /// date survives. A repeated id in the list only leads to a second delete that matches nothing.
    /// </summary>
    public async Task DeleteCustomHolidayAsync(Guid id, CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var transaction=await connection.BeginTransactionAsync(cancellationToken); var templateIds=new List<string>(); await using(var cmd=connection.CreateCommand()){cmd.Transaction=(SqliteTransaction)transaction;cmd.CommandText="SELECT template_id FROM holiday_assignments WHERE custom_holiday_id=$id";Add(cmd,"$id",id.ToString());await using var r=await cmd.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))templateIds.Add(r.GetString(0));} await using(var cmd=connection.CreateCommand()){cmd.Transaction=(SqliteTransaction)transaction;cmd.CommandText="DELETE FROM holiday_assignments WHERE custom_holiday_id=$id";Add(cmd,"$id",id.ToString());await cmd.ExecuteNonQueryAsync(cancellationToken);} foreach(var templateId in templateIds){await using var cmd=connection.CreateCommand();cmd.Transaction=(SqliteTransaction)transaction;cmd.CommandText="DELETE FROM holiday_templates WHERE id=$id AND NOT EXISTS(SELECT 1 FROM holiday_assignments WHERE template_id=$id)";Add(cmd,"$id",templateId);await cmd.ExecuteNonQueryAsync(cancellationToken);} await using(var cmd=connection.CreateCommand()){cmd.Transaction=(SqliteTransaction)transaction;cmd.CommandText="DELETE FROM custom_holidays WHERE id=$id";Add(cmd,"$id",id.ToString());await cmd.ExecuteNonQueryAsync(cancellationToken);} await transaction.CommitAsync(cancellationToken); }

    /// <summary>
    /// Returns every asset sorted by display name. The result is empty when the table has no rows.
    /// </summary>
    public async Task<IReadOnlyList<AudioAsset>> GetAudioAssetsAsync(CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        // The column order must match the fixed ordinals 0 to 7 in ReadAudio.
        command.CommandText="SELECT id, display_name, managed_file_name, sha256, size_bytes, duration_ms, imported_at_utc, is_valid FROM audio_assets ORDER BY display_name";
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        var items=new List<AudioAsset>();
        while(await reader.ReadAsync(cancellationToken)) items.Add(ReadAudio(reader));
        return items;
    }
    /// <summary>
    /// Returns null when no row matches. The lookup compares the text of id.ToString() exactly,
    /// which matches because every write stores ids through the same ToString() call.
    /// </summary>
    public async Task<AudioAsset?> GetAudioAssetAsync(Guid id, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT id, display_name, managed_file_name, sha256, size_bytes, duration_ms, imported_at_utc, is_valid FROM audio_assets WHERE id = $id";
        // Passed directly rather than through Add, because the id string is never null.
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadAudio(reader) : null;
    }
    /// <summary>
    /// Upserts on id and overwrites every other column, including imported_at_utc.
    /// managed_file_name is UNIQUE, so saving a different id with a file name already in use fails
    /// with a constraint error.
    /// </summary>
    public async Task SaveAudioAssetAsync(AudioAsset asset, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="""
            INSERT INTO audio_assets(id, display_name, managed_file_name, sha256, size_bytes, duration_ms, imported_at_utc, is_valid)
            VALUES($id,$name,$file,$hash,$size,$duration,$imported,$valid)
            ON CONFLICT(id) DO UPDATE SET display_name=$name, managed_file_name=$file, sha256=$hash,
            size_bytes=$size, duration_ms=$duration, imported_at_utc=$imported, is_valid=$valid
            """;
        Add(command,"$id",asset.Id.ToString()); Add(command,"$name",asset.DisplayName); Add(command,"$file",asset.ManagedFileName);
        // The cast truncates to whole milliseconds. For example, a duration of 1234.9 ms is stored
        // as 1234 and read back as 1234 ms.
        Add(command,"$hash",asset.Sha256); Add(command,"$size",asset.SizeBytes); Add(command,"$duration",(long)asset.Duration.TotalMilliseconds);
        Add(command,"$imported",asset.ImportedAtUtc.ToString("O")); Add(command,"$valid",asset.IsValid?1:0);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A single statement deletes the asset only when no weekly schedule, holiday template or
    /// preset item points at it. It returns true only when exactly one row went away, so a missing
    /// id and an asset still in use both return false. Only the database row is touched.
    /// playback_history has no REFERENCES on audio_asset_id, so history rows naming the asset
    /// remain.
    /// </summary>
    public async Task<bool> DeleteAudioAssetIfUnusedAsync(Guid id, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="""
            DELETE FROM audio_assets
            WHERE id=$id AND NOT EXISTS(
                SELECT 1 FROM weekly_schedules WHERE audio_asset_id=$id
            ) AND NOT EXISTS(
                SELECT 1 FROM holiday_templates WHERE audio_asset_id=$id
            ) AND NOT EXISTS(
                SELECT 1 FROM holiday_program_preset_items WHERE audio_asset_id=$id
            )
            """;
        Add(command,"$id",id.ToString());
        var deleted=await command.ExecuteNonQueryAsync(cancellationToken);
        return deleted==1;
    }

    /// <summary>
    /// Sorted by day number, then by local_time, which as fixed-width HH:mm:ss text sorts in clock
    /// order, then by priority with the highest first among equal times. day_of_week holds the .NET
    /// DayOfWeek value, where 0 is Sunday.
    /// </summary>
    public async Task<IReadOnlyList<WeeklySchedule>> GetSchedulesAsync(CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT id, audio_asset_id, day_of_week, local_time, is_enabled, priority, created_at_utc, configuration_id, resume_spotify_after_playback FROM weekly_schedules ORDER BY day_of_week, local_time, priority DESC";
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        var items=new List<WeeklySchedule>();
        while(await reader.ReadAsync(cancellationToken)) items.Add(new WeeklySchedule(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),(DayOfWeek)reader.GetInt32(2),TimeOnly.ParseExact(reader.GetString(3),"HH:mm:ss"),reader.GetInt32(4)==1,reader.GetInt32(5),DateTimeOffset.Parse(reader.GetString(6)),reader.IsDBNull(7)?null:Guid.Parse(reader.GetString(7)),reader.GetInt32(8)==1));
        return items;
    }
    /// <summary>
    /// A single schedule goes through the batch path, so it is upserted inside a transaction like
    /// any configuration.
    /// </summary>
    public Task SaveScheduleAsync(WeeklySchedule schedule, CancellationToken cancellationToken=default)
        => SaveScheduleConfigurationAsync(new[]{schedule},cancellationToken);
    /// <summary>
    /// An empty collection is rejected before a connection opens. All rows are upserted in one
    /// transaction, so a failure on any row leaves none of them written. Existing rows of the
    /// configuration that are absent from the collection stay in place; deleting them goes through
    /// DeleteScheduleConfigurationAsync.
    /// </summary>
    public async Task SaveScheduleConfigurationAsync(IReadOnlyCollection<WeeklySchedule> schedules,CancellationToken cancellationToken=default)
    {
        if(schedules.Count==0) throw new ArgumentException("A configuração deve possuir pelo menos um horário.",nameof(schedules));
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
        foreach(var schedule in schedules)
        {
            await using var command=connection.CreateCommand();
            // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
            // transaction unless the command is given that transaction. The cast is needed because
            // BeginTransactionAsync returns a DbTransaction.
            command.Transaction=(SqliteTransaction)transaction;
            // created_at_utc is left out of the update list, so re-saving a schedule keeps its
            // original creation time.
            command.CommandText="""
                INSERT INTO weekly_schedules(id,audio_asset_id,day_of_week,local_time,is_enabled,priority,created_at_utc,configuration_id,resume_spotify_after_playback)
                VALUES($id,$audio,$day,$time,$enabled,$priority,$created,$configuration,$resume)
                ON CONFLICT(id) DO UPDATE SET audio_asset_id=$audio, day_of_week=$day, local_time=$time,
                is_enabled=$enabled, priority=$priority, configuration_id=$configuration,
                resume_spotify_after_playback=$resume
                """;
            // HH:mm:ss drops fractions of a second, so a time of 08:30:15.7 is stored and read
            // back as 08:30:15.
            Add(command,"$id",schedule.Id.ToString()); Add(command,"$audio",schedule.AudioAssetId.ToString()); Add(command,"$day",(int)schedule.DayOfWeek); Add(command,"$time",schedule.LocalTime.ToString("HH:mm:ss")); Add(command,"$enabled",schedule.IsEnabled?1:0); Add(command,"$priority",schedule.Priority); Add(command,"$created",schedule.CreatedAtUtc.ToString("O")); Add(command,"$configuration",schedule.EffectiveConfigurationId.ToString()); Add(command,"$resume",schedule.ResumeSpotifyAfterPlayback?1:0);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// An unknown id updates zero rows and does not raise an error.
    /// </summary>
    public async Task SetScheduleEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var command=connection.CreateCommand(); command.CommandText="UPDATE weekly_schedules SET is_enabled=$enabled WHERE id=$id"; Add(command,"$enabled",enabled?1:0); Add(command,"$id",id.ToString()); await command.ExecuteNonQueryAsync(cancellationToken); }
    /// <summary>
    /// Changes every schedule that shares the configuration id, turning the whole configuration on
    /// or off at once.
    /// </summary>
    public async Task SetScheduleConfigurationEnabledAsync(Guid configurationId, bool enabled, CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var command=connection.CreateCommand(); command.CommandText="UPDATE weekly_schedules SET is_enabled=$enabled WHERE configuration_id=$configuration"; Add(command,"$enabled",enabled?1:0); Add(command,"$configuration",configurationId.ToString()); await command.ExecuteNonQueryAsync(cancellationToken); }
    /// <summary>
    /// Sets the resume flag on every schedule of the configuration. A configuration id with no rows
    /// changes nothing.
    /// </summary>
    public async Task SetScheduleConfigurationResumeSpotifyAsync(Guid configurationId, bool resumeSpotify, CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var command=connection.CreateCommand(); command.CommandText="UPDATE weekly_schedules SET resume_spotify_after_playback=$resume WHERE configuration_id=$configuration"; Add(command,"$resume",resumeSpotify?1:0); Add(command,"$configuration",configurationId.ToString()); await command.ExecuteNonQueryAsync(cancellationToken); }
    /// <summary>
    /// Runs in one transaction. Claims are deleted first because their subquery finds schedule ids
    /// through weekly_schedules; after the schedules were gone it would match nothing and the
    /// claims would remain. Playback history is left as it is.
    /// </summary>
    public async Task DeleteScheduleConfigurationAsync(Guid configurationId, CancellationToken cancellationToken=default)
    { await using var connection=await OpenAsync(cancellationToken); await using var transaction=await connection.BeginTransactionAsync(cancellationToken); await using var claims=connection.CreateCommand(); claims.Transaction=(SqliteTransaction)transaction; claims.CommandText="DELETE FROM occurrence_claims WHERE schedule_id IN (SELECT id FROM weekly_schedules WHERE configuration_id=$configuration)"; Add(claims,"$configuration",configurationId.ToString()); await claims.ExecuteNonQueryAsync(cancellationToken); await using var command=connection.CreateCommand(); command.Transaction=(SqliteTransaction)transaction; command.CommandText="DELETE FROM weekly_schedules WHERE configuration_id=$configuration"; Add(command,"$configuration",configurationId.ToString()); await command.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken); }
    /// <summary>
    /// Claims a schedule's occurrence for one local day. INSERT OR IGNORE against the (schedule_id,
    /// local_date) key inserts one row for the first caller, who gets true, and zero rows for every
    /// later caller that day, who gets false. SQLite serialises writers, so two connections cannot
    /// both win. Only the date part of localDate is stored, so claims at 08:00 and 17:00 on the
    /// same day collide.
    /// </summary>
    public async Task<bool> TryClaimOccurrenceAsync(Guid scheduleId, DateTime localDate, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="INSERT OR IGNORE INTO occurrence_claims(schedule_id,local_date,claimed_at_utc) VALUES($schedule,$date,$now)";
        Add(command,"$schedule",scheduleId.ToString()); Add(command,"$date",localDate.ToString("yyyy-MM-dd")); Add(command,"$now",DateTimeOffset.UtcNow.ToString("O"));
        var inserted=await command.ExecuteNonQueryAsync(cancellationToken);
        return inserted==1;
    }
    /// <summary>
    /// Written at least twice under the same id, once when playback starts and again when it ends.
    /// The update list leaves out schedule_id, audio_asset_id, scheduled_for_utc and
    /// started_at_utc, so those keep the values from the first write, while the result and
    /// Spotify-related fields take the latest ones. Null optional values become SQL NULL through
    /// Add.
    /// </summary>
    public async Task SaveHistoryAsync(PlaybackHistoryEntry entry, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="""
            INSERT INTO playback_history(id,schedule_id,audio_asset_id,scheduled_for_utc,started_at_utc,finished_at_utc,
            result,spotify_was_playing,spotify_paused_by_app,spotify_session_id,audio_device_id,detail)
            VALUES($id,$schedule,$audio,$scheduled,$started,$finished,$result,$was,$paused,$session,$device,$detail)
            ON CONFLICT(id) DO UPDATE SET finished_at_utc=$finished,result=$result,spotify_was_playing=$was,
            spotify_paused_by_app=$paused,spotify_session_id=$session,audio_device_id=$device,detail=$detail
            """;
        Add(command,"$id",entry.Id.ToString()); Add(command,"$schedule",entry.ScheduleId?.ToString()); Add(command,"$audio",entry.AudioAssetId.ToString());
        Add(command,"$scheduled",entry.ScheduledForUtc.ToString("O")); Add(command,"$started",entry.StartedAtUtc.ToString("O")); Add(command,"$finished",entry.FinishedAtUtc?.ToString("O"));
        Add(command,"$result",(int)entry.Result); Add(command,"$was",entry.SpotifyWasPlaying?1:0); Add(command,"$paused",entry.SpotifyPausedByApp?1:0);
        Add(command,"$session",entry.SpotifySessionId); Add(command,"$device",entry.AudioDeviceId); Add(command,"$detail",entry.Detail);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Newest first by the stored started_at_utc text, capped at limit rows. In SQLite a limit of 0
    /// returns no rows and a negative limit returns all rows.
    /// </summary>
    public async Task<IReadOnlyList<PlaybackHistoryEntry>> GetHistoryAsync(int limit=100, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="""
            SELECT id,schedule_id,audio_asset_id,scheduled_for_utc,started_at_utc,finished_at_utc,result,
            spotify_was_playing,spotify_paused_by_app,spotify_session_id,audio_device_id,detail
            FROM playback_history ORDER BY started_at_utc DESC LIMIT $limit
            """;
        Add(command,"$limit",limit);
        await using var reader=await command.ExecuteReaderAsync(cancellationToken);
        var items=new List<PlaybackHistoryEntry>();
        // Each nullable column is checked with IsDBNull before it is parsed. result is cast to
        // PlaybackResult directly, so any stored integer is accepted.
        while(await reader.ReadAsync(cancellationToken))
            items.Add(new PlaybackHistoryEntry(Guid.Parse(reader.GetString(0)),reader.IsDBNull(1)?null:Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),
                DateTimeOffset.Parse(reader.GetString(3)),DateTimeOffset.Parse(reader.GetString(4)),reader.IsDBNull(5)?null:DateTimeOffset.Parse(reader.GetString(5)),
                (PlaybackResult)reader.GetInt32(6),reader.GetInt32(7)==1,reader.GetInt32(8)==1,reader.IsDBNull(9)?null:reader.GetString(9),reader.IsDBNull(10)?null:reader.GetString(10),reader.IsDBNull(11)?null:reader.GetString(11)));
        return items;
    }
    /// <summary>
    /// Returns the stored settings, or the built-in defaults when there is no row or when the JSON
    /// deserialises to null, for example the literal null. Malformed JSON throws a JsonException
    /// rather than falling back. The same seven default arguments appear in both branches and must
    /// stay identical.
    /// </summary>
    public async Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT json FROM settings WHERE id=1";
        // ExecuteScalarAsync yields null when the query returns no row, and as string keeps that
        // null.
        string? json=await command.ExecuteScalarAsync(cancellationToken) as string;
        return json is null ? new AppSettings(true,false,5,null,true,null,false) : JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings(true,false,5,null,true,null,false);
    }
    /// <summary>
    /// Always writes row id 1 and replaces the whole JSON document. It uses JsonSerializer's
    /// default options, the same ones GetSettingsAsync reads with.
    /// </summary>
    public async Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="INSERT INTO settings(id,json) VALUES(1,$json) ON CONFLICT(id) DO UPDATE SET json=$json";
        Add(command,"$json",JsonSerializer.Serialize(settings));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Marks every history entry still in the Running state as Interrupted, sets its finish time to
    /// now and appends a fixed note to its detail. With a NULL detail, detail || ' ' is NULL, so
    /// COALESCE gives '' and the note stands alone. With detail "X", the result is "X " followed by
    /// the note. Entries in any other state are not touched.
    /// </summary>
    public async Task MarkRunningEntriesInterruptedAsync(CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var command=connection.CreateCommand();
        command.CommandText="UPDATE playback_history SET result=$interrupted, finished_at_utc=$now, detail=COALESCE(detail || ' ', '') || 'Execução interrompida na inicialização seguinte.' WHERE result=$running";
        Add(command,"$interrupted",(int)PlaybackResult.Interrupted); Add(command,"$running",(int)PlaybackResult.Running); Add(command,"$now",DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Sorted by creation time and then by name, so templates come back in the order they were
    /// added.
    /// </summary>
    public async Task<IReadOnlyList<HolidayScheduleTemplate>> GetHolidayTemplatesAsync(CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,name,audio_asset_id,start_time,end_time,interval_minutes,priority,\n       resume_player_after_playback,is_enabled,created_at_utc\nFROM holiday_templates ORDER BY created_at_utc, name"; await using var r=await cmd.ExecuteReaderAsync(cancellationToken); var items=new List<HolidayScheduleTemplate>(); while(await r.ReadAsync(cancellationToken)) items.Add(new(Guid.Parse(r.GetString(0)),r.GetString(1),Guid.Parse(r.GetString(2)),TimeOnly.ParseExact(r.GetString(3),"HH:mm:ss"),TimeOnly.ParseExact(r.GetString(4),"HH:mm:ss"),r.GetInt32(5),r.GetInt32(6),r.GetInt32(7)==1,r.GetInt32(8)==1,DateTimeOffset.Parse(r.GetString(9)))); return items; }

    /// <summary>
    /// Standalone upsert on id, using the same SQL as InsertHolidayTemplateAsync, so a change to
    /// one must be copied to the other. created_at_utc is written only on insert.
    /// </summary>
    public async Task SaveHolidayTemplateAsync(HolidayScheduleTemplate template,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="INSERT INTO holiday_templates(id,name,audio_asset_id,start_time,end_time,interval_minutes,priority,\n    resume_player_after_playback,is_enabled,created_at_utc)\nVALUES($id,$name,$audio,$start,$end,$interval,$priority,$resume,$enabled,$created)\nON CONFLICT(id) DO UPDATE SET name=$name,audio_asset_id=$audio,start_time=$start,end_time=$end,\n    interval_minutes=$interval,priority=$priority,resume_player_after_playback=$resume,is_enabled=$enabled"; Add(cmd,"$id",template.Id.ToString()); Add(cmd,"$name",template.Name); Add(cmd,"$audio",template.AudioAssetId.ToString()); Add(cmd,"$start",template.StartTime.ToString("HH:mm:ss")); Add(cmd,"$end",template.EndTime.ToString("HH:mm:ss")); Add(cmd,"$interval",template.IntervalMinutes); Add(cmd,"$priority",template.Priority); Add(cmd,"$resume",template.ResumePlayerAfterPlayback?1:0); Add(cmd,"$enabled",template.IsEnabled?1:0); Add(cmd,"$created",template.CreatedAtUtc.ToString("O")); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// Deletes only when no holiday assignment uses the template, and returns true when one row was
    /// removed. Preset items have no reference to holiday templates, so they do not block the
    /// delete.
    /// </summary>
    public async Task<bool> DeleteHolidayTemplateIfUnusedAsync(Guid id,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="DELETE FROM holiday_templates WHERE id=$id\nAND NOT EXISTS(SELECT 1 FROM holiday_assignments WHERE template_id=$id)"; Add(cmd,"$id",id.ToString()); return await cmd.ExecuteNonQueryAsync(cancellationToken)==1; }

    /// <summary>
    /// yyyy-MM-dd text sorts in calendar order, so assignments come back by date and then by
    /// creation time.
    /// </summary>
    public async Task<IReadOnlyList<HolidayAssignment>> GetHolidayAssignmentsAsync(CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,local_date,holiday_name,template_id,suppress_weekly_schedule,is_enabled,created_at_utc,custom_holiday_id\nFROM holiday_assignments ORDER BY local_date, created_at_utc"; await using var r=await cmd.ExecuteReaderAsync(cancellationToken); var items=new List<HolidayAssignment>(); while(await r.ReadAsync(cancellationToken)) items.Add(new(Guid.Parse(r.GetString(0)),DateOnly.ParseExact(r.GetString(1),"yyyy-MM-dd"),r.GetString(2),Guid.Parse(r.GetString(3)),r.GetInt32(4)==1,r.GetInt32(5)==1,DateTimeOffset.Parse(r.GetString(6)), r.IsDBNull(7)?null:Guid.Parse(r.GetString(7)))); return items; }

    /// <summary>
    /// The conflict target is (local_date, template_id), not id. Saving a date and template pair
    /// that already exists updates that row and keeps its stored id, so assignment.Id is written
    /// only when a new row is inserted. The date and template themselves are never changed by the
    /// update.
    /// </summary>
    public async Task SaveHolidayAssignmentAsync(HolidayAssignment assignment,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="INSERT INTO holiday_assignments(id,local_date,holiday_name,template_id,suppress_weekly_schedule,is_enabled,created_at_utc,custom_holiday_id)\nVALUES($id,$date,$name,$template,$suppress,$enabled,$created,$custom)\nON CONFLICT(local_date,template_id) DO UPDATE SET holiday_name=$name,\n    suppress_weekly_schedule=$suppress,is_enabled=$enabled,custom_holiday_id=$custom"; Add(cmd,"$id",assignment.Id.ToString()); Add(cmd,"$date",assignment.LocalDate.ToString("yyyy-MM-dd")); Add(cmd,"$name",assignment.HolidayName); Add(cmd,"$template",assignment.TemplateId.ToString()); Add(cmd,"$suppress",assignment.SuppressWeeklySchedule?1:0); Add(cmd,"$enabled",assignment.IsEnabled?1:0); Add(cmd,"$created",assignment.CreatedAtUtc.ToString("O")); Add(cmd,"$custom",assignment.CustomHolidayId?.ToString()); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// Removes only the assignment row. Its template stays even if nothing references it any more,
    /// unlike in DeleteHolidayDateItemAsync.
    /// </summary>
    public async Task DeleteHolidayAssignmentAsync(Guid id,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="DELETE FROM holiday_assignments WHERE id=$id"; Add(cmd,"$id",id.ToString()); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// Writes the template and then its assignment in one transaction. The template comes first
    /// because foreign_keys requires the referenced template row to exist when the assignment is
    /// inserted. The suppress flag is then copied to every assignment on the same date, so all
    /// items of one date share a single setting.
    /// </summary>
    public async Task SaveHolidayDateItemAsync(HolidayScheduleTemplate template,HolidayAssignment assignment,CancellationToken cancellationToken=default)
    {
        // Checked before any connection opens, since the assignment must reference the template
        // saved alongside it.
        if(assignment.TemplateId!=template.Id) throw new ArgumentException("A programação e o aviso precisam estar vinculados ao mesmo item.",nameof(assignment));
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
        await InsertHolidayTemplateAsync(connection,(SqliteTransaction)transaction,template,cancellationToken);
        await InsertHolidayAssignmentAsync(connection,(SqliteTransaction)transaction,assignment,cancellationToken);
        await using var cmd=connection.CreateCommand();
        cmd.Transaction=(SqliteTransaction)transaction;
        cmd.CommandText="UPDATE holiday_assignments SET suppress_weekly_schedule=$suppress WHERE local_date=$date";
        Add(cmd,"$suppress",assignment.SuppressWeeklySchedule?1:0); Add(cmd,"$date",assignment.LocalDate.ToString("yyyy-MM-dd"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes one assignment and, in the same transaction, its template once no other assignment
    /// uses it. The template id has to be read before the assignment row is deleted. An unknown id
    /// reads null, deletes nothing and still commits.
    /// </summary>
    public async Task DeleteHolidayDateItemAsync(Guid assignmentId,CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
        await using var select=connection.CreateCommand();
        select.Transaction=(SqliteTransaction)transaction;
        select.CommandText="SELECT template_id FROM holiday_assignments WHERE id=$id";
        Add(select,"$id",assignmentId.ToString());
        // A missing row makes ExecuteScalarAsync return null, which skips the template cleanup
        // below.
        string? templateId=await select.ExecuteScalarAsync(cancellationToken) as string;
        await using(var delete=connection.CreateCommand())
        { delete.Transaction=(SqliteTransaction)transaction; delete.CommandText="DELETE FROM holiday_assignments WHERE id=$id"; Add(delete,"$id",assignmentId.ToString()); await delete.ExecuteNonQueryAsync(cancellationToken); }
        if(templateId is not null)
        {
            await using var cleanup=connection.CreateCommand();
            cleanup.Transaction=(SqliteTransaction)transaction;
            cleanup.CommandText="DELETE FROM holiday_templates WHERE id=$id\nAND NOT EXISTS(SELECT 1 FROM holiday_assignments WHERE template_id=$id)";
            Add(cleanup,"$id",templateId); await cleanup.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Applies the suppress flag to every assignment on the date, keeping the single setting per
    /// date that SaveHolidayDateItemAsync maintains.
    /// </summary>
    public async Task SetHolidayDateSuppressWeeklyAsync(DateOnly localDate,bool suppressWeekly,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="UPDATE holiday_assignments SET suppress_weekly_schedule=$suppress WHERE local_date=$date"; Add(cmd,"$suppress",suppressWeekly?1:0); Add(cmd,"$date",localDate.ToString("yyyy-MM-dd")); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// Sorted by name, with creation time breaking ties between equal names.
    /// </summary>
    public async Task<IReadOnlyList<HolidayProgramPreset>> GetHolidayProgramPresetsAsync(CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,name,created_at_utc FROM holiday_program_presets ORDER BY name,created_at_utc"; await using var r=await cmd.ExecuteReaderAsync(cancellationToken); var items=new List<HolidayProgramPreset>(); while(await r.ReadAsync(cancellationToken)) items.Add(new(Guid.Parse(r.GetString(0)),r.GetString(1),DateTimeOffset.Parse(r.GetString(2)))); return items; }
    /// <summary>
    /// Returns the items of all presets together, sorted by preset, then sort_order, then id, so
    /// each preset's items are adjacent and in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<HolidayProgramPresetItem>> GetHolidayProgramPresetItemsAsync(CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT id,preset_id,audio_asset_id,start_time,end_time,interval_minutes,priority,\n       resume_player_after_playback,sort_order\nFROM holiday_program_preset_items ORDER BY preset_id,sort_order,id"; await using var r=await cmd.ExecuteReaderAsync(cancellationToken); var items=new List<HolidayProgramPresetItem>(); while(await r.ReadAsync(cancellationToken)) items.Add(new(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),TimeOnly.ParseExact(r.GetString(3),"HH:mm:ss"),TimeOnly.ParseExact(r.GetString(4),"HH:mm:ss"),r.GetInt32(5),r.GetInt32(6),r.GetInt32(7)==1,r.GetInt32(8))); return items; }

    /// <summary>
    /// Replaces the preset as a whole in one transaction. It upserts the preset, changing only the
    /// name when the preset exists, deletes all of its stored items and inserts the given ones, so
    /// a failure keeps the previous items. An empty collection or an item with a different PresetId
    /// is rejected before any connection opens. Items use plain INSERT, so two items with the same
    /// id violate the primary key and roll back the whole save.
    /// </summary>
    public async Task SaveHolidayProgramPresetAsync(HolidayProgramPreset preset,IReadOnlyCollection<HolidayProgramPresetItem> items,CancellationToken cancellationToken=default)
    {
        if(items.Count==0) throw new ArgumentException("O modelo precisa ter pelo menos um áudio.",nameof(items));
        if(items.Any(x=>x.PresetId!=preset.Id)) throw new ArgumentException("Há um item vinculado a outro modelo.",nameof(items));
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
        await using(var command=connection.CreateCommand()){command.Transaction=(SqliteTransaction)transaction;command.CommandText="INSERT INTO holiday_program_presets(id,name,created_at_utc) VALUES($id,$name,$created)\nON CONFLICT(id) DO UPDATE SET name=$name";Add(command,"$id",preset.Id.ToString());Add(command,"$name",preset.Name);Add(command,"$created",preset.CreatedAtUtc.ToString("O"));await command.ExecuteNonQueryAsync(cancellationToken);}
        await using(var command=connection.CreateCommand()){command.Transaction=(SqliteTransaction)transaction;command.CommandText="DELETE FROM holiday_program_preset_items WHERE preset_id=$preset";Add(command,"$preset",preset.Id.ToString());await command.ExecuteNonQueryAsync(cancellationToken);}
        foreach(var item in items)
        { await using var command=connection.CreateCommand(); command.Transaction=(SqliteTransaction)transaction; command.CommandText="INSERT INTO holiday_program_preset_items(id,preset_id,audio_asset_id,start_time,end_time,\n    interval_minutes,priority,resume_player_after_playback,sort_order)\nVALUES($id,$preset,$audio,$start,$end,$interval,$priority,$resume,$sort)"; Add(command,"$id",item.Id.ToString()); Add(command,"$preset",item.PresetId.ToString()); Add(command,"$audio",item.AudioAssetId.ToString()); Add(command,"$start",item.StartTime.ToString("HH:mm:ss")); Add(command,"$end",item.EndTime.ToString("HH:mm:ss")); Add(command,"$interval",item.IntervalMinutes); Add(command,"$priority",item.Priority); Add(command,"$resume",item.ResumePlayerAfterPlayback?1:0); Add(command,"$sort",item.SortOrder); await command.ExecuteNonQueryAsync(cancellationToken); }
        await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// The preset's items go with it through ON DELETE CASCADE, which works only because OpenAsync
    /// enables foreign_keys on every connection.
    /// </summary>
    public async Task DeleteHolidayProgramPresetAsync(Guid id,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="DELETE FROM holiday_program_presets WHERE id=$id"; Add(cmd,"$id",id.ToString()); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// Replaces everything scheduled for one date in a single transaction. It collects the date's
    /// template ids, deletes all assignments on the date, deletes those templates that no other
    /// date still uses, then saves each given template together with a new, enabled assignment. For
    /// example, if a date had templates A and B, B is also used on another date, and the new list
    /// holds only C, then A is deleted, B is kept and C is assigned. An empty list is rejected
    /// before any connection opens.
    /// </summary>
    public async Task ReplaceHolidayDateProgramAsync(DateOnly localDate,string holidayName,bool suppressWeekly,IReadOnlyCollection<HolidayScheduleTemplate> templates,Guid? customHolidayId=null,CancellationToken cancellationToken=default)
    {
        if(templates.Count==0) throw new ArgumentException("O modelo selecionado não possui áudios.",nameof(templates));
        await using var connection=await OpenAsync(cancellationToken);
        await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
        var oldIds=new List<string>();
        await using(var command=connection.CreateCommand()){command.Transaction=(SqliteTransaction)transaction;command.CommandText="SELECT template_id FROM holiday_assignments WHERE local_date=$date";Add(command,"$date",localDate.ToString("yyyy-MM-dd"));await using var reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))oldIds.Add(reader.GetString(0));}
        await using(var command=connection.CreateCommand()){command.Transaction=(SqliteTransaction)transaction;command.CommandText="DELETE FROM holiday_assignments WHERE local_date=$date";Add(command,"$date",localDate.ToString("yyyy-MM-dd"));await command.ExecuteNonQueryAsync(cancellationToken);}
        foreach(var oldId in oldIds)
        { await using var command=connection.CreateCommand(); command.Transaction=(SqliteTransaction)transaction; command.CommandText="DELETE FROM holiday_templates WHERE id=$id AND NOT EXISTS(SELECT 1 FROM holiday_assignments WHERE template_id=$id)"; Add(command,"$id",oldId); await command.ExecuteNonQueryAsync(cancellationToken); }
        foreach(var template in templates)
        { await InsertHolidayTemplateAsync(connection,(SqliteTransaction)transaction,template,cancellationToken); await InsertHolidayAssignmentAsync(connection,(SqliteTransaction)transaction,new HolidayAssignment(Guid.NewGuid(),localDate,holidayName,template.Id,suppressWeekly,true,template.CreatedAtUtc,customHolidayId),cancellationToken); }
        await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// SELECT EXISTS always returns one integer, 1 or 0, which Convert.ToInt32 turns into an int
    /// before the comparison.
    /// </summary>
    public async Task<bool> WasMonthlyHolidayNotificationSentAsync(string monthKey,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT EXISTS(SELECT 1 FROM monthly_holiday_notifications WHERE month_key=$month)"; Add(cmd,"$month",monthKey); return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken))==1; }
    /// <summary>
    /// INSERT OR IGNORE keeps the first sent time when the same key is marked again. The format of
    /// monthKey is up to the caller; here it is only matched as exact text.
    /// </summary>
    public async Task MarkMonthlyHolidayNotificationSentAsync(string monthKey,CancellationToken cancellationToken=default)
    { await using var c=await OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="INSERT OR IGNORE INTO monthly_holiday_notifications(month_key,sent_at_utc) VALUES($month,$sent)"; Add(cmd,"$month",monthKey); Add(cmd,"$sent",DateTimeOffset.UtcNow.ToString("O")); await cmd.ExecuteNonQueryAsync(cancellationToken); }
    /// <summary>
    /// Upserts a template on the caller's connection and transaction, so it commits or rolls back
    /// with the caller's other writes. The SQL repeats SaveHolidayTemplateAsync's.
    /// </summary>
    private static async Task InsertHolidayTemplateAsync(SqliteConnection connection,SqliteTransaction transaction,HolidayScheduleTemplate template,CancellationToken cancellationToken)
    { await using var cmd=connection.CreateCommand(); cmd.Transaction=transaction; cmd.CommandText="INSERT INTO holiday_templates(id,name,audio_asset_id,start_time,end_time,interval_minutes,priority,\n    resume_player_after_playback,is_enabled,created_at_utc)\nVALUES($id,$name,$audio,$start,$end,$interval,$priority,$resume,$enabled,$created)\nON CONFLICT(id) DO UPDATE SET name=$name,audio_asset_id=$audio,start_time=$start,end_time=$end,\n    interval_minutes=$interval,priority=$priority,resume_player_after_playback=$resume,is_enabled=$enabled"; Add(cmd,"$id",template.Id.ToString()); Add(cmd,"$name",template.Name); Add(cmd,"$audio",template.AudioAssetId.ToString()); Add(cmd,"$start",template.StartTime.ToString("HH:mm:ss")); Add(cmd,"$end",template.EndTime.ToString("HH:mm:ss")); Add(cmd,"$interval",template.IntervalMinutes); Add(cmd,"$priority",template.Priority); Add(cmd,"$resume",template.ResumePlayerAfterPlayback?1:0); Add(cmd,"$enabled",template.IsEnabled?1:0); Add(cmd,"$created",template.CreatedAtUtc.ToString("O")); await cmd.ExecuteNonQueryAsync(cancellationToken); }
    /// <summary>
    /// Upserts an assignment on the caller's connection and transaction, with the same (local_date,
    /// template_id) conflict target and update list as SaveHolidayAssignmentAsync.
    /// </summary>
    private static async Task InsertHolidayAssignmentAsync(SqliteConnection connection,SqliteTransaction transaction,HolidayAssignment assignment,CancellationToken cancellationToken)
    { await using var cmd=connection.CreateCommand(); cmd.Transaction=transaction; cmd.CommandText="INSERT INTO holiday_assignments(id,local_date,holiday_name,template_id,suppress_weekly_schedule,is_enabled,created_at_utc,custom_holiday_id)\nVALUES($id,$date,$name,$template,$suppress,$enabled,$created,$custom)\nON CONFLICT(local_date,template_id) DO UPDATE SET holiday_name=$name,\n    suppress_weekly_schedule=$suppress,is_enabled=$enabled,custom_holiday_id=$custom"; Add(cmd,"$id",assignment.Id.ToString()); Add(cmd,"$date",assignment.LocalDate.ToString("yyyy-MM-dd")); Add(cmd,"$name",assignment.HolidayName); Add(cmd,"$template",assignment.TemplateId.ToString()); Add(cmd,"$suppress",assignment.SuppressWeeklySchedule?1:0); Add(cmd,"$enabled",assignment.IsEnabled?1:0); Add(cmd,"$created",assignment.CreatedAtUtc.ToString("O")); Add(cmd,"$custom",assignment.CustomHolidayId?.ToString()); await cmd.ExecuteNonQueryAsync(cancellationToken); }

    /// <summary>
    /// foreign_keys is a per-connection setting that SQLite leaves off by default, so it is set on
    /// every open. The REFERENCES clauses and the ON DELETE CASCADE on preset items depend on it.
    /// busy_timeout makes a locked database wait up to 5000 ms before reporting busy. The caller
    /// owns the returned connection and must dispose it; when the open or a pragma fails, it is
    /// disposed here.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    { var connection=new SqliteConnection(_connectionString); try { await connection.OpenAsync(cancellationToken); await using var cmd=connection.CreateCommand(); cmd.CommandText="PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;"; await cmd.ExecuteNonQueryAsync(cancellationToken); return connection; } catch { await connection.DisposeAsync(); throw; } }
    /// <summary>
    /// A C# null becomes DBNull.Value, so optional fields such as Year, ScheduleId or Detail are
    /// written as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    /// <summary>
    /// Reads the fixed ordinals 0 to 7 written by both audio queries, turning stored milliseconds
    /// back into a TimeSpan and is_valid 1 into true.
    /// </summary>
    private static AudioAsset ReadAudio(SqliteDataReader reader) => new(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetInt64(4),TimeSpan.FromMilliseconds(reader.GetInt64(5)),DateTimeOffset.Parse(reader.GetString(6)),reader.GetInt32(7)==1);
}
