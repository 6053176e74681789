namespace Provenance.Common.Game;

/// <summary>
/// The folders a game settings backup is taken from
/// </summary>
/// <param name="User">The game's user settings folder</param>
/// <param name="VirtualStoreUser">
/// That same folder as Windows redirects it under <c>%LocalAppData%\VirtualStore</c>, or null
/// when there isn't one.
/// </param>
/// <param name="FfxiUser">
/// A further user settings folder, or null when there isn't one
/// </param>
public sealed record BackupSources(string User, string? VirtualStoreUser, string? FfxiUser);
