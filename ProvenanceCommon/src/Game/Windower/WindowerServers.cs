/*
 * Groups the base URIs for file, resource, GitHub API and archive requests.
 */
namespace Provenance.Common.Game.Windower;

public sealed record WindowerServers(Uri Files, Uri Res, Uri GitHubApi, Uri GitHubArchive)
{
    /// <summary>
    /// Shared default instance, and every base ends with a slash.
    /// </summary>
    public static WindowerServers Default { get; } = new(
        new Uri("https://files.windower.net/4/"),
        new Uri("https://files.windower.net/res/"),
        new Uri("https://api.github.com/repos/Windower/Lua/"),
        new Uri("https://github.com/Windower/Lua/archive/"));
}
