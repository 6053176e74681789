// The two PlayOnline settings the launcher sets for a home slot, written into
// that slot's option.bin:
//
// GOPN1_HF - the chat language filter, 0=enabled, 1=disabled.
// GOPN1_AO - auto-disconnect, -1=OFF, 10..60=minutes.
//
// A slot without a readable option.bin starts from the Viewer's template.
// Nothing is written through a folder that is reached through a link.

using Provenance.Common.IO;
using Provenance.Common.PolFormat;
using Provenance.Common.Security;
using Provenance.Common.Settings;
using Serilog;

namespace Provenance.Common.Game;

public static class PolOptions
{
	public const string LinkedText =
		"Provenance can't change these settings because your PlayOnline Viewer folder " +
		"is redirected to another location.";

	/// <summary>
	/// The chat language filter choice, on unless the player turned it off.
	/// </summary>
	public static bool ChatFilter(LauncherSettings s) => s.ChatLanguageFilter ?? true;

	/// <summary>
	/// With no saved choice, auto-disconnect is -1, which means OFF.
	/// </summary>
	public static int AutoDisconnect(LauncherSettings s) => s.AutoDisconnectMinutes ?? -1;

	/// <summary>
	/// Fills only choices that are still unset. A new install gets the filter off, while ChatFilter
	/// treats an unset choice as on.
	/// </summary>
	public static void NewInstall(LauncherSettings s)
	{
		s.ChatLanguageFilter ??= false;
		s.AutoDisconnectMinutes ??= -1;
	}

	/// <summary>
	/// The folders under home{slot:00}\msg that must all be plain for the slot
	/// to count as in use.
	/// </summary>
	private static readonly string[] MessageFolders = { @"s\a", @"s\b", @"r\a", @"r\b" };

	/// <summary>The plaintext bytes, if the file opens, fits, and decrypts clean.</summary>
	private static byte[]? ReadPlain(string path)
	{
		try
		{
			using var fs = SharedFile.OpenRead(path);
			// Files over 1 MiB (1 << 20 = 1,048,576 bytes) count as unreadable, so the slot starts
			// from the template instead.
			if (fs.Length > 1 << 20) return null;
			var enc = new byte[fs.Length];
			fs.ReadExactly(enc);
			return PolFormat.PolOptionFile.Decrypt(enc);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException
			or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// The EU\EN file is used only for Europe and only when it exists. Everything else falls back
	/// to default\pub\home.
	/// </summary>
	internal static string Template(string viewerDir, PolRegion region)
	{
		var eu = Path.Combine(viewerDir, "EU", "EN", "option.bin");
		return region == PolRegion.Europe && File.Exists(eu)
			? eu
			: Path.Combine(viewerDir, "default", "pub", "home", "option.bin");
	}

	public static readonly int[] AutoDisconnectChoices = { -1, 10, 20, 30, 40, 50, 60 };

	/// <summary>
	/// The slot, if it is valid and its message folders are all plain; 84 otherwise.
	/// </summary>
	public static int SlotInUse(string viewerDir, int slot)
	{
		// An invalid slot and a slot with any message folder that is not plain both give 84.
		if (!HomeSlots.Valid(slot)) return 84;
		var msg = Path.Combine(viewerDir, "pub", $"home{slot:00}", "msg");
		return MessageFolders.All(
				f => FolderPins.Plain(viewerDir, Path.Combine(msg, f), true)) ? slot : 84;
	}

	public static void Apply(LauncherSettings s, string viewerDir, int slot, PolRegion region)
	{
		// There is nothing to write until at least one choice has been made.
		if (!s.ChatLanguageFilter.HasValue && !s.AutoDisconnectMinutes.HasValue) return;

		if (FolderPins.Linked(viewerDir))
		{
			Log.Warning("The PlayOnline Viewer folder {Viewer} is reached through a link, " +
				"PlayOnline settings not written for home{Slot:00}", viewerDir, slot);
			return;
		}

		var dir = Path.Combine(viewerDir, "pub", $"home{slot:00}");
		var dst = Path.Combine(dir, "option.bin");
		if (!FolderPins.Plain(viewerDir, dst, false))
		{
			Log.Warning("pub\\home{Slot:00} goes through a link, its PlayOnline settings are left alone", slot);
			return;
		}

		var fresh = false;
		// A missing file and one that fails to read or decrypt both start over from the template.
		var plain = File.Exists(dst) ? ReadPlain(dst) : null;
		if (plain is null)
		{
			plain = ReadPlain(Template(viewerDir, region));
			fresh = true;
			if (plain is null)
			{
				Log.Warning("No readable option.bin template in {Viewer}, " +
					"PlayOnline settings not written for home{Slot:00}", viewerDir, slot);
				return;
			}
		}

		// The file's values are inverted: filter on is 0.
		var hf = ChatFilter(s) ? 0 : 1;
		var ao = AutoDisconnect(s);

		// An existing file that already holds both choices is left as it is;
		// a file made from the template is always written.
		if (!fresh && PolFormat.PolOptionFile.Read(plain, "GOPN1_HF") == hf &&
			PolFormat.PolOptionFile.Read(plain, "GOPN1_AO") == ao)
			return;

		// Both writes change the plaintext in place. If either fails, the method returns before
		// anything reaches disk.
		if (!PolFormat.PolOptionFile.Write(plain, "GOPN1_HF", hf) ||
			!PolFormat.PolOptionFile.Write(plain, "GOPN1_AO", ao))
		{
			Log.Warning("option.bin for home{Slot:00} has no usable chat filter " +
				"or auto-disconnect entry", slot);
			return;
		}

		// The lock stays held until the method returns, and Replace is given the same lock.
		using var dirLock = FolderPins.HoldExact(viewerDir, dir);
		if (dirLock is null)
		{
			Log.Warning("pub\\home{Slot:00} couldn't be held for the write, " +
				"its PlayOnline settings are left alone", slot);
			return;
		}

		SafeWrite.Replace(dirLock, dir, dst,
			fs => fs.Write(PolFormat.PolOptionFile.Encrypt(plain)));

		Log.Information("PlayOnline settings for home{Slot:00}{New}: chat language filter {Filter}, auto-disconnect {Minutes}",
			slot, fresh ? " (from the template)" : "", hf == 0, ao);
	}
}
