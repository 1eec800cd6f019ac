using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TaltaVio.Core;

namespace TaltaVio.Infrastructure;

public sealed class ZipBackupService(AppPaths paths) : IBackupService
{
    public async Task ExportAsync(string destinationZip, CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        CleanupAbandonedBackupFiles();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationZip))!);
        var temporary = destinationZip + ".creating";
        // CreateNew below fails if the file exists, so a temporary left by an earlier failed
        // export is removed here.
        if (File.Exists(temporary)) File.Delete(temporary);

        // A GUID keeps each export's staging snapshot on its own path, so
        // exports started close together do not collide.
        var stagingDb = Path.Combine(paths.StagingDirectory, $"backup-{Guid.NewGuid():N}.db");
        await SnapshotDatabaseAsync(stagingDb, cancellationToken);
        try
        {
            var files = new List<(string Source, string Entry)> { (stagingDb, "data/taltavio.db") };
            files.AddRange(Directory.EnumerateFiles(paths.AudioDirectory).Select(x => (x, "audio/" + Path.GetFileName(x))));
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Hashes are taken from the source files before zipping. They are written uppercase,
            // and restore compares them ignoring case.
            foreach (var f in files) hashes[f.Entry] = await HashAsync(f.Source, cancellationToken);

            await using var output = new FileStream(
                temporary,
                FileMode.CreateNew,   // exclusive creation of the temporary archive
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous);
            // leaveOpen lets the zip write its central directory on dispose while the stream stays
            // open for the flush below.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var f in files) archive.CreateEntryFromFile(f.Source, f.Entry);
                // BackupManifest is serialized explicitly instead of using anonymous JSON.
                // This prevents the manifest key from drifting during refactoring.
                var manifestEntry = archive.CreateEntry("manifest.json");
                await using var manifestStream = manifestEntry.Open();
                await JsonSerializer.SerializeAsync(manifestStream, new BackupManifest(1, DateTimeOffset.UtcNow, hashes), cancellationToken: cancellationToken);
            }
            await output.FlushAsync(cancellationToken);
            // The destination only ever receives a fully written archive. A failed export leaves
            // any earlier file at that path untouched.
            File.Move(temporary, destinationZip, overwrite: true);
        }
        finally
        {
            if (File.Exists(stagingDb)) File.Delete(stagingDb);
            // After a successful move nothing remains here. After a failure this removes the
            // partial archive.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async Task RestoreAsync(string sourceZip, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourceZip)) throw new FileNotFoundException("Backup não encontrado.", sourceZip);
        paths.EnsureCreated();
        var staging = Path.Combine(paths.StagingDirectory, $"restore-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = ZipFile.OpenRead(sourceZip);
            foreach (var entry in archive.Entries)
            {
                // ZipArchiveEntry.ExtractToFile accepts relative traversal such as
                // ../db.sqlite. Re-check every normalized path before extraction to
                // prevent writes outside the disposable restore staging directory.
                var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // Appending the separator keeps a sibling such as "restore-x-evil" from passing as
                // a child of "restore-x". A path that resolves to the staging root itself is
                // rejected too.
                if (!destination.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidDataException("Backup contém um caminho inseguro.");
                // An entry with an empty Name is a directory entry whose FullName ends in a slash,
                // so there is nothing to extract.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, overwrite: true);
                }
            }
            var manifestPath = Path.Combine(staging, "manifest.json");
            var manifest = JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken))
                ?? throw new InvalidDataException("Manifesto de backup inválido.");
            // Only format version 1 is accepted. Any other value aborts the restore before live
            // files change.
            if (manifest.FormatVersion != 1) throw new InvalidDataException("Versão de backup não suportada.");
            foreach (var item in manifest.Sha256)
            {
                // The manifest is powerful enough to change which extracted files
                // participate in restore. Resolve each entry against the staging
                // root before reading it so a crafted key cannot use ".." or an
                // absolute path to influence a file outside that disposable tree.
                var full = Path.GetFullPath(Path.Combine(staging, item.Key));
                if (!full.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
                    throw new InvalidDataException("Arquivo ausente no backup: " + item.Key);
                if (!string.Equals(await HashAsync(full, cancellationToken), item.Value, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Hash inválido no backup: " + item.Key);
            }
            var restoredDb = Path.Combine(staging, "data", "taltavio.db");
            // Checked before any live file is touched, as the hashes are.
            if (!File.Exists(restoredDb)) throw new InvalidDataException("Arquivo ausente no backup: data/taltavio.db");
            // Pooled connections still hold the old database and its WAL; closing them now folds
            // the WAL into the old file, so the raw copy below holds it and none of it is written
            // over the restored one later.
            SqliteConnection.ClearAllPools();
            if (File.Exists(paths.DatabasePath))
            {
                var safety = Path.Combine(paths.BackupDirectory, $"before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                // The safety export runs only after every hash has matched and before anything
                // live is touched. If it throws, the current database and audio stay as they were.
                await ExportAsync(safety, cancellationToken);
                File.Copy(paths.DatabasePath, paths.DatabasePath + ".before-restore", overwrite: true);
            }
            // Leftover -wal or -shm files belong to the old database and must not be paired with
            // the copied-in file.
            if (File.Exists(paths.DatabasePath + "-wal")) File.Delete(paths.DatabasePath + "-wal");
            if (File.Exists(paths.DatabasePath + "-shm")) File.Delete(paths.DatabasePath + "-shm");
            File.Copy(restoredDb, paths.DatabasePath, overwrite: true);
            var audio = Path.Combine(staging, "audio");
            // The live audio folder is emptied first so that files absent from the backup do not
            // survive the restore.
            foreach (var file in Directory.EnumerateFiles(paths.AudioDirectory)) File.Delete(file);
            if (Directory.Exists(audio))
                foreach (var file in Directory.EnumerateFiles(audio)) File.Copy(file, Path.Combine(paths.AudioDirectory, Path.GetFileName(file)), overwrite: true);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
    }

    /// <summary>
    /// Pooling is off so that disposing the connections closes the files, which lets the caller
    /// delete the snapshot afterwards.
    /// </summary>
    private async Task SnapshotDatabaseAsync(string destination, CancellationToken cancellationToken)
    {
        var sourceConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();
        var destinationConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = destination,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();

        await using var source = new SqliteConnection(sourceConnectionString);
        await using var target = new SqliteConnection(destinationConnectionString);
        await source.OpenAsync(cancellationToken);
        await target.OpenAsync(cancellationToken);

        // BackupDatabase uses SQLite's transactionally consistent online backup API,
        // avoiding partial database copies while WAL/connection activity is possible.
        source.BackupDatabase(target);
    }

    private void CleanupAbandonedBackupFiles()
    {
        // Each export has a GUID-named database snapshot in StagingDirectory.
        // The cleanup only targets snapshots older than ten minutes.
        var threshold = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(10));
        foreach (var file in Directory.EnumerateFiles(paths.StagingDirectory, "backup-*.db"))
        {
            try
            {
                // Cleanup is best effort. A snapshot that is locked or denied is skipped and
                // retried on a later export.
                if (File.GetLastWriteTimeUtc(file) < threshold) File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private sealed record BackupManifest(
        int FormatVersion,
        DateTimeOffset CreatedAtUtc,
        Dictionary<string, string> Sha256);
}
