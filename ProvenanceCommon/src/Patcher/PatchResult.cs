namespace Provenance.Common.Patcher;

/// <summary>How an update run left a product's files.</summary>
public enum PatchResult
{
    /// <summary>Nothing was owed: the files already were at the server's version.</summary>
    UpToDate,
    /// <summary>Files were replaced and the new version recorded.</summary>
    Updated,
    /// <summary>As Updated, with some files handed to the viewer to put in place when it next starts.</summary>
    UpdatedQueued,
}
