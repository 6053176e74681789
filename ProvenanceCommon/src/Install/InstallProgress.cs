namespace Provenance.Common.Install;

/// <summary>One part to fetch, and how to check what comes back.</summary>
public sealed record GamePart(string FileName, Uri Url, long Size, string Md5);

/// <summary>Where an install is up to, which the user is watching a progress bar for.</summary>
public sealed record InstallProgress(string Stage, string Detail, double Fraction, long DoneBytes, long TotalBytes, bool Download = false, GameProduct? Product = null);
