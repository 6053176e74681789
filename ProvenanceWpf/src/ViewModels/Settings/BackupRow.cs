using Provenance.Common.Game;

namespace Provenance.Wpf.ViewModels.Settings;

// One backup, shown as when it was made and how many characters it holds.
public sealed record BackupRow(BackupInfo Info)
{
    public string When => GameBackupPolicy.When(Info);
    /// <summary>
    /// Singular only for exactly one, so zero reads "0 characters".
    /// </summary>
    public string Characters => Info.Characters == 1 ? "1 character" : $"{Info.Characters} characters";
    public string RestoreName => "Restore the backup made on " + When;
}
