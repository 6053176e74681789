namespace Provenance.Common.Install;

using Common.PolFormat;

/// <summary>Whether an install folder may receive a product.</summary>
public static class InstallFolderCheck
{
    /// <summary>The <c>other versions own this folder</c> message for <paramref name="installFolder"/>, if
    /// another version's own registration points at a product folder under it and that product's key file
    /// is there: the launcher reads one registration per version, so taking another version's registered
    /// folder would displace it.
    /// <paramref name="registered"/> reads a version's registered folder for a product, Null when missing.
    /// <paramref name="fileExists"/> lets the test stand on its own — <c>File.Exists</c> when it is Null.
    /// </summary>
    public static string? OtherVersionIn(string installFolder, PolRegion region,
        Func<PolRegion, GameProduct, string?> registered, Func<string, bool>? fileExists = null)
    {
        // A Null fileExists falls back to File.Exists, so only tests need to pass one.
        fileExists ??= File.Exists;
        var squareEnix = Path.Combine(installFolder, "SquareEnix");
        // The region being installed is left out, so a version's own registration never blocks
        // reinstalling it into its own folder.
        foreach (var other in new[] { PolRegion.UnitedStates, PolRegion.Europe, PolRegion.Japan }
                     .Where(r => r != region))
            foreach (var product in GameProduct.All)
            {
                var folder = registered(other, product);
                // A registration counts only when it names this folder's SquareEnix subfolder for
                // the product and the key file is still there, so a leftover registration whose
                // files are gone does not block the folder.
                if (folder is null || !Security.PathInside.Same(folder, Path.Combine(squareEnix, product.FolderName))
                    || !fileExists(Path.Combine(folder, product.KeyFile))) continue;
                return $"The {PolPaths.VersionName(other)} version of {product.ShortName} is already installed in {folder}. "
                    + $"Choose another folder for the {PolPaths.VersionName(region)} version.";
            }
        // Null: no other version claims any product folder under installFolder.
        return null;
    }
}
