/*
 * Derives every storage location of the app from one root folder and creates those folders on
 * demand; paths are computed on each access, so two instances with the same root agree on every
 * location.
 */
namespace TaltaVio.Infrastructure;

public sealed record AppPaths(string RootDirectory)
{
    public string DataDirectory => Path.Combine(RootDirectory, "data");
    public string DatabasePath => Path.Combine(DataDirectory, "taltavio.db");
    public string AudioDirectory => Path.Combine(RootDirectory, "audio");
    public string BackupDirectory => Path.Combine(RootDirectory, "backups");
    public string StagingDirectory => Path.Combine(RootDirectory, "staging");
    public string LogDirectory => Path.Combine(RootDirectory, "logs");

    public static AppPaths ForCurrentUser()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new AppPaths(Path.Combine(local, "TALTAVIO"));
    }

    /// <summary>
    /// This can be called repeatedly, because Directory.CreateDirectory does nothing for folders
    /// that already exist. The database file itself is not created here.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(AudioDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(StagingDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
