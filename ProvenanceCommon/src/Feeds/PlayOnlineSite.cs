using Provenance.Common.PolFormat;
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using Provenance.Common.Credentials;

namespace Provenance.Common.Feeds;

/// <summary>
/// The PlayOnline site for the profile's region. Every banner, service page and
/// account link resolves against this origin. <br />
/// <br />
/// <see cref="UpgradeBannerUrl"/> moves a cleartext banner URL to HTTPS and rejects
/// anything that is not an absolute URL on the PlayOnline site.
/// </summary>
public static class PlayOnlineSite
{
    /// <summary>
    /// Square Enix's account login page, which continues to the account dashboard.
    /// A fixed URL rather than a derived one: the dashboard and the regional
    /// PlayOnline sites are different hosts.
    /// </summary>
    public const string SquareEnixAccountPage =
        "https://secure.square-enix.com/account/app/svc/login?cont=account";

    /// <summary>
    /// The region's site token in the PlayOnline sites: <c>ff11</c> on Japan's,
    /// <c>ff11eu</c> on Europe's and <c>ff11us</c> on North America's.
    /// </summary>
    private static string RegionToken(PolRegion r) => r switch
    {
        PolRegion.Japan => "ff11",
        PolRegion.Europe => "ff11eu",
        _ => "ff11us",
    };

    /// <summary>
    /// The service page on the profile's region's PlayOnline site, <c>.../service/</c>.
    /// </summary>
    public static string ServicePage(PolRegion region)
        => $"https://www.playonline.com/{RegionToken(region)}/service/";

    /// <summary>
    /// Whether <paramref name="u"/> is HTTPS on the PlayOnline site: the apex or
    /// any subdomain (the regional PlayOnline sites are subdomains of it).
    /// </summary>
    public static bool IsPlayOnlineUrl(Uri u)
        => u.Scheme == Uri.UriSchemeHttps
           && (u.Host.Equals("playonline.com", StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith(".playonline.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Upgrades <paramref name="u"/> to HTTPS: an HTTP URL gets the HTTPS scheme, and
    /// anything that is not an absolute HTTP(S) URL on the PlayOnline site gives
    /// <see langword="null"/>.
    /// </summary>
    public static Uri? UpgradeBannerUrl(Uri u)
    {
        // IsAbsoluteUri must be checked first: reading Scheme on a relative Uri throws. The ||
        // short-circuits before that read.
        if (!u.IsAbsoluteUri || u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
            return null;
        var https = u.Scheme == Uri.UriSchemeHttps
            ? u
            : new UriBuilder(u)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = u.IsDefaultPort ? -1 : u.Port,
            }.Uri;

        // The host check runs after the upgrade because IsPlayOnlineUrl accepts only HTTPS. The
        // leading dot in the suffix keeps a host such as notplayonline.com from matching.
        return IsPlayOnlineUrl(https)
            ? https
            : null;
    }
}
