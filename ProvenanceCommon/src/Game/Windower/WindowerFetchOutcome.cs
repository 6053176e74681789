namespace Provenance.Common.Game.Windower;

/// <summary>How one download from Windower's servers went. Fetched and Ok are other names for Downloaded.</summary>
public enum WindowerFetchOutcome
{
    Downloaded,
    Fetched = Downloaded,
    Ok = Downloaded,
    /// <summary>The server said the copy on disk is current.</summary>
    NotModified,
    /// <summary>The server answered with an error status.</summary>
    HttpError,
    /// <summary>The download stopped part way, or didn't match.</summary>
    Broken,
    /// <summary>The host couldn't be reached.</summary>
    Unreachable,
    /// <summary>The host was already known to be offline, so nothing was asked.</summary>
    HostOffline,
}
