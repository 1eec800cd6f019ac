/*
 * Copies user-chosen WAV and MP3 files into a managed audio folder under generated names and keeps
 * repository records of them. Import and replace both start with PrepareSourceAsync, which checks
 * existence, extension, size and header and computes the SHA-256 and the WAV duration. They then
 * reject a source whose hash or display name matches another record. Files are written to a
 * temporary name and moved into place before the record is saved, and replace and delete park the
 * previous file in the staging folder so it can be moved back if the repository step fails.
 * ValidateAsync later re-checks a stored file against its recorded size and hash.
 */
using System.Security.Cryptography;
using TaltaVio.Core;

namespace TaltaVio.Infrastructure;

public sealed class ManagedAudioLibrary(AppPaths paths, IRadioRepository repository, IClock clock) : IAudioLibrary
{
    /// <summary>
    /// Compared case-insensitively, though PrepareSourceAsync lowercases the extension before the
    /// lookup anyway.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3"
    };

    /// <summary>
    /// Result of checking a source file, shared by import and replace so both apply the same
    /// checks.
    /// </summary>
    private sealed record PreparedSource(string Extension, string DisplayName, long SizeBytes, string Sha256, TimeSpan Duration);

    public string ManagedDirectory => paths.AudioDirectory;

    public async Task<AudioAsset> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // Validation and hashing happen before any folder or file is touched, so a rejected source
        // leaves nothing behind.
        var prepared = await PrepareSourceAsync(sourcePath, cancellationToken);
        paths.EnsureCreated();

        var duplicate = FindDuplicate(await repository.GetAudioAssetsAsync(cancellationToken), prepared);
        if (duplicate is not null) throw new DuplicateAudioException(duplicate);
        var id = Guid.NewGuid();
        // The stored name is the new id in 32-digit "N" form plus the lowercased extension, e.g.
        // "3f2a…c9.mp3"; the user's file name survives only as DisplayName.
        var fileName = $"{id:N}{prepared.Extension}";
        var destination = Path.Combine(paths.AudioDirectory, fileName);
        // Copying to a ".importing" name and then moving means the final name appears only after
        // the copy has completed.
        var temporary = destination + ".importing";
        try
        {
            await CopyAsync(sourcePath, temporary, cancellationToken);
            File.Move(temporary, destination);
            var asset = new AudioAsset(id, prepared.DisplayName, fileName, prepared.Sha256, prepared.SizeBytes, prepared.Duration, clock.UtcNow, true);
            // The record is saved last; if saving fails, the catch removes the already-moved file
            // so no file remains without a record.
            await repository.SaveAudioAssetAsync(asset, cancellationToken);
            return asset;
        }
        catch
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
    }

    /// <summary>
    /// Keeps the asset's Id, so references to it stay valid, while content, name, size, hash and
    /// duration are replaced. The duplicate check excludes the asset itself, so a new version with
    /// the same display name is accepted.
    /// </summary>
    public async Task<AudioAsset> ReplaceAsync(AudioAsset existing, string sourcePath, CancellationToken cancellationToken = default)
    {
        var prepared = await PrepareSourceAsync(sourcePath, cancellationToken);
        paths.EnsureCreated();

        var duplicate = FindDuplicate(await repository.GetAudioAssetsAsync(cancellationToken), prepared, existing.Id);
        if (duplicate is not null) throw new DuplicateAudioException(duplicate);

        // The extension may change: an asset stored as "<id>.wav" replaced by an MP3 becomes
        // "<id>.mp3", which is why the old path is resolved separately from the destination.
        var fileName = $"{existing.Id:N}{prepared.Extension}";
        var destination = Path.Combine(paths.AudioDirectory, fileName);
        var temporary = Path.Combine(paths.StagingDirectory, $"replace-{Guid.NewGuid():N}{prepared.Extension}");
        var oldPath = ResolvePath(existing);
        var quarantine = Path.Combine(paths.StagingDirectory, $"previous-{Guid.NewGuid():N}{Path.GetExtension(oldPath)}");
        // These flags tell the catch block which moves actually happened, so it undoes only those.
        var oldWasMoved = false;
        var newWasMoved = false;
        try
        {
            await CopyAsync(sourcePath, temporary, cancellationToken);
            // The old file is moved aside before the new one is placed, because with an unchanged
            // extension the destination and the old path are the same file.
            if (File.Exists(oldPath))
            {
                File.Move(oldPath, quarantine);
                oldWasMoved = true;
            }
            File.Move(temporary, destination, overwrite: true);
            newWasMoved = true;
            var replacement = new AudioAsset(existing.Id, prepared.DisplayName, fileName, prepared.Sha256, prepared.SizeBytes, prepared.Duration, clock.UtcNow, true);
            await repository.SaveAudioAssetAsync(replacement, cancellationToken);
            // Removing the parked old file is best effort: a failure here is swallowed because the
            // replacement is already saved.
            try { if (oldWasMoved && File.Exists(quarantine)) File.Delete(quarantine); } catch { }
            return replacement;
        }
        catch
        {
            // Rollback order: drop the staged copy, remove a placed new file, then move the old
            // file back to its original path.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (newWasMoved && File.Exists(destination)) File.Delete(destination);
            if (oldWasMoved && File.Exists(quarantine)) File.Move(quarantine, oldPath, overwrite: true);
            throw;
        }
    }

    /// <summary>
    /// Moves the file aside first, then asks the repository to delete the record. The file is put
    /// back if the repository throws or returns false, so the file stays whenever the record stays.
    /// </summary>
    public async Task DeleteAsync(AudioAsset asset, CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        var managedPath = ResolvePath(asset);
        var quarantine = Path.Combine(paths.StagingDirectory, $"delete-{Guid.NewGuid():N}{Path.GetExtension(managedPath)}");
        var moved = false;
        if (File.Exists(managedPath))
        {
            File.Move(managedPath, quarantine);
            moved = true;
        }

        bool deleted;
        try { deleted = await repository.DeleteAudioAssetIfUnusedAsync(asset.Id, cancellationToken); }
        catch
        {
            if (moved && File.Exists(quarantine)) File.Move(quarantine, managedPath, overwrite: true);
            throw;
        }
        // False means the repository kept the record; the thrown message asks the user to delete
        // the linked schedules first.
        if (!deleted)
        {
            if (moved && File.Exists(quarantine)) File.Move(quarantine, managedPath, overwrite: true);
            throw new InvalidOperationException("O áudio está sendo usado por uma configuração. Exclua primeiro as programações vinculadas.");
        }
        try { if (moved && File.Exists(quarantine)) File.Delete(quarantine); } catch { }
    }

    /// <summary>
    /// Only the stored file name is kept in the asset, so the path always follows the current root
    /// folder.
    /// </summary>
    public string ResolvePath(AudioAsset asset) => Path.Combine(paths.AudioDirectory, asset.ManagedFileName);

    public async Task ValidateAsync(AudioAsset asset, CancellationToken cancellationToken = default)
    {
        var path = ResolvePath(asset);
        if (!File.Exists(path)) throw new FileNotFoundException("O áudio gerenciado não está disponível.", path);
        var info = new FileInfo(path);
        // Size is compared before hashing, so a file of the wrong length is rejected without being
        // read through.
        if (info.Length != asset.SizeBytes) throw new InvalidDataException("O tamanho do áudio difere do arquivo importado.");
        var hash = await ComputeSha256Async(path, cancellationToken);
        if (!hash.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A integridade SHA-256 do áudio falhou.");
    }

    /// <summary>
    /// Checks the leading bytes against the claimed extension. WAV needs "RIFF" at offset 0 and
    /// "WAVE" at offset 8. MP3 needs an "ID3" tag or an MPEG frame sync, which is 0xFF followed by
    /// a byte with its top three bits set. A file shorter than these headers fails the check.
    /// </summary>
    private static async Task ValidateHeaderAsync(string path, string extension, CancellationToken cancellationToken)
    {
        var header = new byte[12];
        await using var stream = File.OpenRead(path);
        var read = await stream.ReadAsync(header, cancellationToken);
        var isWave = read >= 12 && header.AsSpan(0, 4).SequenceEqual("RIFF"u8) && header.AsSpan(8, 4).SequenceEqual("WAVE"u8);
        var isMp3 = (read >= 3 && header.AsSpan(0, 3).SequenceEqual("ID3"u8)) || (read >= 2 && header[0] == 0xFF && (header[1] & 0xE0) == 0xE0);
        if ((extension == ".wav" && !isWave) || (extension == ".mp3" && !isMp3)) throw new InvalidDataException("A assinatura do arquivo não corresponde ao formato informado.");
    }

    private async Task<PreparedSource> PrepareSourceAsync(string sourcePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Arquivo de áudio não encontrado.", sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!SupportedExtensions.Contains(extension)) throw new InvalidDataException("O TALTAVIO aceita somente arquivos WAV e MP3.");
        var info = new FileInfo(sourcePath);
        // Empty files and files over 250,000,000 bytes are rejected.
        if (info.Length is <= 0 or > 250_000_000) throw new InvalidDataException("O arquivo está vazio ou excede o limite de 250 MB.");
        await ValidateHeaderAsync(sourcePath, extension, cancellationToken);
        // Duration is read only for WAV; MP3 assets are recorded with TimeSpan.Zero.
        return new PreparedSource(extension, Path.GetFileNameWithoutExtension(sourcePath), info.Length, await ComputeSha256Async(sourcePath, cancellationToken), extension == ".wav" ? TryReadWaveDuration(sourcePath) : TimeSpan.Zero);
    }

    /// <summary>
    /// A match on either the hash or the display name, both compared case-insensitively, counts as
    /// a duplicate. When exceptId is null, Id != null holds for every asset, so nothing is
    /// excluded.
    /// </summary>
    private static AudioAsset? FindDuplicate(IEnumerable<AudioAsset> assets, PreparedSource source, Guid? exceptId = null)
        => assets.FirstOrDefault(asset => asset.Id != exceptId && (asset.Sha256.Equals(source.Sha256, StringComparison.OrdinalIgnoreCase) ||
                                                                 asset.DisplayName.Equals(source.DisplayName, StringComparison.OrdinalIgnoreCase)));

    private static async Task CopyAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // CreateNew makes the copy fail rather than overwrite a file that already exists at the
        // destination.
        await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await source.CopyToAsync(target, cancellationToken);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Produces uppercase hex; hashes are always compared case-insensitively elsewhere in this
        // class.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Reads the canonical 44-byte WAV header, with the byte rate at offset 28 and the data chunk
    /// size at offset 40. For example, 1,764,000 data bytes at 176,400 bytes per second give 10
    /// seconds. Any read error, or a byte rate of zero or less, yields TimeSpan.Zero.
    /// </summary>
    private static TimeSpan TryReadWaveDuration(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            stream.Position = 28;
            var byteRate = reader.ReadInt32();
            stream.Position = 40;
            var dataSize = reader.ReadInt32();
            return byteRate > 0 ? TimeSpan.FromSeconds(dataSize / (double)byteRate) : TimeSpan.Zero;
        }
        catch { return TimeSpan.Zero; }
    }
}
