/*
 * Builds the application's folder paths from the system's special folders, reading them again on
 * every access. The application's own data lives in a Provenance folder under the machine-wide
 * application data, with logs beneath it. Only the per-user folder is checked and reported as null
 * when the system gives no path. The other properties pass the special folders through.
 */
namespace Provenance.Common;

/// <summary>The folders the application reads from and writes to.</summary>
public static class AppPaths
{
    public const string LogsFolder = "logs";

    /// <summary>The per-user data folder, or null when the profile has no application data folder.</summary>
    public static string? UserData =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) is { Length: > 0 } appData
            ? Path.Combine(appData, "Provenance")
            : null;

    /// <summary>
    /// For example, with the common application data at C:\ProgramData this gives
    /// C:\ProgramData\Provenance\logs.
    /// </summary>
    public static string Logs => Path.Combine(ProgramData, LogsFolder);

    /// <summary>
    /// The common folder is not checked here, so an empty one makes Path.Combine return just
    /// "Provenance", a relative path.
    /// </summary>
    public static string ProgramData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Provenance");

    public static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public static string SystemX86 => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

    public static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public static string ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    public static string CommonAppData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string ExplorerExe => Path.Combine(Windows, "explorer.exe");

    /// <summary>
    /// Returns an empty string when the folder is not defined on this system.
    /// </summary>
    public static string Special(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
}
