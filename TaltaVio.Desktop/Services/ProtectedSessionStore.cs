/*
 * Persists one GestaSession per data directory. On Windows the session is serialized to JSON,
 * encrypted with the Windows Data Protection API for the current user and written to
 * gesta-session.dat; elsewhere it lives only in memory and is gone when the process ends. Load
 * decrypts and deserializes the file, and any failure there deletes it so a damaged file reads as
 * no session.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using TaltaVio.Infrastructure;

namespace TaltaVio.Desktop.Services;

internal sealed class ProtectedSessionStore
{
    private const int CryptProtectUiForbidden = 0x1;
    private readonly string _filePath;
    /// <summary>
    /// Used only off Windows; on Windows it stays null.
    /// </summary>
    private GestaSession? _developmentSession;

    public ProtectedSessionStore(AppPaths paths)
    {
        paths.EnsureCreated();
        _filePath = Path.Combine(paths.DataDirectory, "gesta-session.dat");
    }

    public void Save(GestaSession session)
    {
        if (!OperatingSystem.IsWindows())
        {
            _developmentSession = session;
            return;
        }

        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] protectedBytes = Protect(clear);
        // Writing to a side file and then moving it over the target means a write that fails
        // partway leaves the previous session file intact.
        string temporary = _filePath + ".saving";
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, _filePath, true);
        // Wipes the plaintext JSON, which contains the bearer token.
        CryptographicOperations.ZeroMemory(clear);
    }

    public GestaSession? Load()
    {
        if (!OperatingSystem.IsWindows())
        {
            return _developmentSession;
        }

        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            // Decryption fails for data protected under another user account or altered on disk,
            // and that failure lands in the catch below.
            byte[] clear = Unprotect(File.ReadAllBytes(_filePath));
            try
            {
                return JsonSerializer.Deserialize<GestaSession>(clear);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        catch
        {
            Clear();
            return null;
        }
    }

    /// <summary>
    /// Removes the session file and any leftover ".saving" file; an IOException from either
    /// deletion is ignored so it does not block the other.
    /// </summary>
    public void Clear()
    {
        _developmentSession = null;
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch (IOException)
        {
        }

        try
        {
            if (File.Exists(_filePath + ".saving"))
            {
                File.Delete(_filePath + ".saving");
            }
        }
        catch (IOException)
        {
        }
    }

    private static byte[] Protect(byte[] clear)
    {
        return Transform(clear, protect: true);
    }

    private static byte[] Unprotect(byte[] cipher)
    {
        return Transform(cipher, protect: false);
    }

    /// <summary>
    /// Copies the input into unmanaged memory to build the DATA_BLOB the native calls expect;
    /// Windows allocates the output blob, which must be released with LocalFree, and the finally
    /// block frees both buffers.
    /// </summary>
    private static byte[] Transform(byte[] input, bool protect)
    {
        IntPtr pointer = Marshal.AllocHGlobal(input.Length);
        Marshal.Copy(input, 0, pointer, input.Length);
        var dataIn = new DataBlob { Size = input.Length, Data = pointer };
        DataBlob dataOut = default;

        try
        {
            // "TALTAVIO" is stored as the data description; decryption passes a null description
            // pointer so it is not read back.
            bool ok = protect
                ? CryptProtectData(
                    ref dataIn,
                    "TALTAVIO",
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptProtectUiForbidden,
                    out dataOut)
                : CryptUnprotectData(
                    ref dataIn,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    CryptProtectUiForbidden,
                    out dataOut);

            if (!ok)
            {
                // SetLastError on the imports makes the native error code available here.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var output = new byte[dataOut.Size];
            Marshal.Copy(dataOut.Data, output, 0, dataOut.Size);
            return output;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
            if (dataOut.Data != IntPtr.Zero)
            {
                LocalFree(dataOut.Data);
            }
        }
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string description,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        IntPtr description,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr prompt,
        int flags,
        out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a 32-bit byte count followed by a pointer to the bytes.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }
}
