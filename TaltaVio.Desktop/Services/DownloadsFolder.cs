/*
 * Finds the current user's downloads directory, asking the Windows shell for the known folder
 * first and otherwise building "<profile>/Downloads" from the user-profile folder.
 */
using System.Runtime.InteropServices;

namespace TaltaVio.Desktop.Services;

public static class DownloadsFolder
{
    public static string GetPath()
    {
        if (OperatingSystem.IsWindows())
        {
            Guid knownFolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
            // A zero HRESULT means success; any failure skips straight to the profile-based
            // fallback.
            if (SHGetKnownFolderPath(ref knownFolderDownloads, 0, IntPtr.Zero, out IntPtr pathPointer) == 0)
            {
                try
                {
                    string? path = Marshal.PtrToStringUni(pathPointer);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        return path;
                    }
                }
                finally
                {
                    // The shell allocates this buffer, so it is released here even when a blank
                    // path leads to the fallback.
                    Marshal.FreeCoTaskMem(pathPointer);
                }
            }
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        ref Guid rfid,
        uint flags,
        IntPtr token,
        out IntPtr path);
}
