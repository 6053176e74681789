namespace Provenance.Common.Patcher;

/// <summary>The block a file is listed in on a patch list; a name is written back to <c>patch2.cfg</c> as it is spelled here.</summary>
public enum BlockAttribute
{
    /// <summary>Listed outside any block.</summary>
    None,
    Reset,
    /// <summary>Handed to the viewer to replace when it next starts, instead of being moved now.</summary>
    Reset2,
    /// <summary>Only kept current where it is already installed.</summary>
    Option,
    Select,
}
