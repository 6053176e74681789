using System.IO.Compression;
using System.Reflection;
using Provenance.Common.IO;
using Provenance.Common.Security;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Comparisons and checks of files Windower is made of. Shared by the installer and
/// the launcher, which read the same files the same way or disagree about them.
/// </summary>
internal static class WindowerFiles
{
	/// <summary>
	/// The file version of the file at this path, or an empty version when the file is
	/// not there: a file that is not there is older than any file that is.
	/// </summary>
	public static Version FileVersion(string file, WindowerScanCache? cache = null) =>
		File.Exists(file) ? (cache is null
			? PeFile.ReadFileVersion(file)
			: cache.Pe(file, null)?.Version) ?? new Version(0, 0, 0, 0)
		: new Version();

	/// <summary>
	/// The assembly version carried in the file's metadata, or its file version
	/// when it carries none or cannot be read. Windower's launcher is a .NET assembly
	/// whose file version may not be the real one, so a file version comparison alone
	/// could report a current launcher as old. A missing file gets an empty version,
	/// like <see cref="FileVersion"/>.
	/// </summary>
	public static Version LauncherVersion(
		string exe, WindowerScanCache? cache = null)
	{
		if (!File.Exists(exe)) return new Version();

		try
		{
			return (cache is null
				? AssemblyVersion(exe)
				: cache.Assembly(exe, () => AssemblyVersion(exe))) ?? FileVersion(exe, cache);
		}
		catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or IOException
			or UnauthorizedAccessException or ArgumentException)
		{
			// The file can change or vanish after the Exists check. The file version is then asked
			// for instead.
			return FileVersion(exe, cache);
		}
	}

	// The assembly version out of the metadata, or null when the file is not a
	// managed assembly.
	private static Version? AssemblyVersion(string exe)
	{
		try
		{
			// Reads the name from metadata without loading the assembly into this process.
			return AssemblyName.GetAssemblyName(exe).Version;
		}
		catch (Exception ex) when (ex is BadImageFormatException or FileLoadException)
		{
			// A null here makes the caller fall back to the file version.
			return null;
		}
	}

	/// <summary>
	/// Does this look like a Windows executable at all (the 'MZ' that opens one)?
	/// </summary>
	public static bool LooksLikePe(string file)
	{
		try
		{
			using var stream = File.OpenRead(file);
			// ReadByte returns -1 at the end of the stream, so an empty or one-byte file is false.
			// The second byte is read only when the first is 'M'.
			return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
	}

	/// <summary>
	/// Is this entry name safe to extract under any directory? No separators,
	/// no traversal, no device names, no surrounding whitespace.
	/// </summary>
	public static bool IsPlainName(string name) =>
		FileNames.IsPlainFileName(name) && name.Trim() == name && !FileNames.IsDeviceName(name);

	/// <summary>
	/// Is this path a directory or a link of any kind (symlink or junction)?
	/// A folder can be planted where a file of ours belongs, and a planted
	/// link can point a delete or a read somewhere else entirely.
	/// </summary>
	public static bool IsLinkOrFolder(string path)
	{
		try
		{
			// A missing path is neither a folder nor a link. Any other failure reaches the caller.
			return File.GetAttributes(path).HasFlag(FileAttributes.Directory) || LinkCheck.IsRedirect(path);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
	}

	/// <summary>
	/// Can this file be opened as a zip at all? A download over a flaky connection
	/// is exactly the file that cannot be.
	/// </summary>
	public static bool IsZip(string file)
	{
		try
		{
			using var zip = ZipFile.OpenRead(file);
			// Touching Entries makes the archive read its central directory, so a truncated file
			// fails here rather than during extraction.
			_ = zip.Entries.Count;
			return true;
		}
		catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}
}
