/*
 * Stores and checks the admin password through one fixed row, id 1, of admin_credentials. Setting
 * the password derives a hash from a fresh random salt and upserts the row. Verifying reads the
 * row back and recomputes the hash with the stored salt, iteration count and hash length. Every
 * call opens its own connection, so nothing is cached between calls.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TaltaVio.Core;

namespace TaltaVio.Infrastructure;

/// <summary>
/// Keeps the administrative password as a PBKDF2-SHA256 hash in the single admin_credentials row
/// that SqliteRadioRepository's schema creates; the salt and iteration count are stored with it.
/// </summary>
public sealed class SqliteAdminPasswordService(AppPaths paths) : IAdminPasswordService
{
    private const int MinimumLength = 8;
    private const int Iterations = 600_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    /// <summary>
    /// ReadWriteCreate creates the database file if it is missing, but not the table.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();

    public async Task<bool> HasPasswordAsync(CancellationToken cancellationToken = default)
        => await ReadAsync(cancellationToken) is not null;

    public async Task SetPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        if (password is null || password.Length < MinimumLength)
            throw new ArgumentException($"A senha administrativa precisa ter pelo menos {MinimumLength} caracteres.");
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The upsert on the fixed id 1 keeps a single row: the first call inserts it, and later
        // calls overwrite the salt, hash, iteration count and time together.
        command.CommandText = """
            INSERT INTO admin_credentials(id, salt, password_hash, iterations, updated_at_utc)
            VALUES(1, $salt, $hash, $iterations, $updated)
            ON CONFLICT(id) DO UPDATE SET salt=$salt, password_hash=$hash, iterations=$iterations, updated_at_utc=$updated
            """;
        command.Parameters.AddWithValue("$salt", salt);
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$iterations", Iterations);
        // The round-trip "O" format writes the UTC time with its +00:00 offset.
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<bool> VerifyAsync(string password, CancellationToken cancellationToken = default)
    {
        // A missing row or a null password gives false, the same answer as a wrong password,
        // rather than throwing.
        if (await ReadAsync(cancellationToken) is not { } stored || password is null) return false;
        // The stored iteration count and hash length are used instead of the constants, so a row
        // written with other values still verifies.
        var candidate = Rfc2898DeriveBytes.Pbkdf2(password, stored.Salt, stored.Iterations, HashAlgorithmName.SHA256, stored.Hash.Length);
        // FixedTimeEquals takes the same time wherever the bytes differ, so the check's duration
        // does not show how much of the hash matched.
        return CryptographicOperations.FixedTimeEquals(candidate, stored.Hash);
    }

    private async Task<(byte[] Salt, byte[] Hash, int Iterations)?> ReadAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT salt, password_hash, iterations FROM admin_credentials WHERE id=1";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Indexes follow the SELECT: 0 is the salt, 1 the hash and 2 the iteration count.
        return ((byte[])reader[0], (byte[])reader[1], reader.GetInt32(2));
    }
}
