namespace Provenance.Common.Game.ThirdParty;

/// <summary>What an <see cref="AddonDocs"/> target is.</summary>
public enum AddonDocsKind
{
    /// <summary>A text or Markdown file, shown in a window of the app's own.</summary>
    Text,
    /// <summary>An HTML file, opened in the browser.</summary>
    Page,
    /// <summary>A web address.</summary>
    Link,
    /// <summary>A folder, opened in Explorer.</summary>
    Folder,
}
