namespace Provenance.Common.Patcher;

/// <summary>Where an update run is, in the order it goes through them.</summary>
public enum PatchPhase
{
    /// <summary>Asking which version the server has, or waiting to be let at the files.</summary>
    Check,
    /// <summary>Fetching the server's list of files.</summary>
    Manifest,
    /// <summary>Checking the files on disk against the list.</summary>
    Scan,
    /// <summary>Downloading what the files owe.</summary>
    Download,
    /// <summary>Moving the downloaded files into place.</summary>
    Apply,
}
