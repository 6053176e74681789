using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Provenance.Common.Security;
using Provenance.Common.Win32;
using Microsoft.Win32;

namespace Provenance.Common.Install;

/// <summary>Writes the registry entries the Class and ProgId tables describe, and registers the
/// libraries of the TypeLib table.</summary>
internal static class ComRegistration
{
	public static (int Classes, int Types) RegisterClasses(MsiDatabase db, Func<string, bool> on, Func<string, string> serverOf, MsiPackage.Sandbox? sandbox, bool keepExisting)
	{
		// Loaded once because both loops look up ProgId rows by parent and by name.
		var progIds = db.Query("SELECT `ProgId`,`ProgId_Parent`,`Class_`,`Description` FROM `ProgId`");
		var classes = 0;
		var types = 0;
		using (var hklm = MsiRegistry.Hive(sandbox, user: false))
		{
			foreach (var r in db.Query("SELECT `CLSID`,`Context`,`Component_`,`ProgId_Default`,`Description` FROM `Class`"))
			{
				// Classes of components not being installed are skipped and not counted.
				if (!on(r[2])) continue;
				var server = serverOf(r[2]);

				//On a repair, a class already registered to this server is left as it is.
				if (keepExisting && ClassIntact(hklm, r[0], r[1], server))
					continue;

				using (var cls = hklm.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + r[0], writable: true)!)
				{
					if (r[4].Length > 0)
						cls.SetValue("", r[4]);
					using (var server0 = cls.CreateSubKey(r[1], writable: true)!)
						server0.SetValue("", server);
					if (r[3].Length > 0)
					{
						using (var pp = cls.CreateSubKey("ProgID", writable: true)!)
							pp.SetValue("", r[3]);
						// The version-independent ProgId is the row whose parent is this class's
						// default ProgId.
						var vip = progIds.FirstOrDefault(x => x[1] == r[3]);
						if (vip != null)
							using (var vi = cls.CreateSubKey("VersionIndependentProgID", writable: true)!)
								vi.SetValue("", vip[0]);
					}
				}
				classes++;
			}

			foreach (var r in progIds)
			{
				// A ProgId without its own class takes its parent's, so "App.Doc" with parent
				// "App.Doc.1" uses the class of "App.Doc.1".
				var aware = r[2].Length > 0 ? r[2] : progIds.FirstOrDefault(x => x[0] == r[1])?[2] ?? "";
				if (keepExisting)
				{
					//On a repair, a ProgId that already exists and points at its class is left alone.
					using var existing = hklm.OpenSubKey(@"SOFTWARE\Classes\" + r[0]);
					using var awareKey = existing?.OpenSubKey(@"CLSID");
					// A ProgId with no class at all counts as intact as soon as its key exists.
					if (existing != null && (aware.Length == 0
						|| string.Equals(awareKey?.GetValue("") as string, aware, StringComparison.OrdinalIgnoreCase)))
						continue;
				}

				using var p = hklm.CreateSubKey(@"SOFTWARE\Classes\" + r[0], writable: true)!;
				if (r[3].Length > 0)
					p.SetValue("", r[3]);
				if (aware.Length > 0)
					using (var c = p.CreateSubKey("CLSID", writable: true)!)
						c.SetValue("", aware);
				if (r[1].Length > 0)
					using (var cv = p.CreateSubKey("CurVer", writable: true)!)
						cv.SetValue("", r[1]);
				types++;
			}
		}
		return (classes, types);
	}

	/// <summary>Registers the type libraries of the TypeLib table. On a repair, libraries already
	/// registered at their path are left alone.</summary>
	public static int RegisterTypeLibs(MsiDatabase db, Func<string, bool> on, Func<string, string> libOf, MsiPackage.Sandbox? sandbox, bool keepExisting)
	{
		var n = 0;
		foreach (var tl in db.Query("SELECT `LibID`,`Component_` FROM `TypeLib`"))
		{
			if (!on(tl[1])) continue;

			var path = libOf(tl[1]);

			// In a sandbox a repair counts nothing, since nothing is registered there.
			if (sandbox != null)
			{
				//Nothing is registered in a sandbox; outside a repair the library is only counted.
				if (!keepExisting) n++;
				continue;
			}

			if (keepExisting && TypeLibIntact(path))
				continue;
			// Register mode makes Windows write the library's registry entries; a failing HRESULT
			// becomes an exception.
			Marshal.ThrowExceptionForHR(Oleaut32.LoadTypeLibEx(path, RegKind.Register, out var tlib));
			if (tlib != null)
				Marshal.ReleaseComObject(tlib);
			//Checked again, so a repair doesn't report success while the library is still not registered.
			if (keepExisting && !TypeLibIntact(path))
				throw Shown.Mark(new InvalidOperationException("Windows didn't register " + Path.GetFileName(path) + ", which the game needs. Run the repair again."));
			n++;
		}
		return n;
	}

	/// <summary>The library as its file says it is.</summary>
	public static TYPELIBATTR? ReadTypeLib(string path)
	{
		if (Oleaut32.LoadTypeLibEx(path, RegKind.None, out var o) != 0 || o is not ITypeLib tl)
			return null;
		try
		{
			tl.GetLibAttr(out var p);
			var a = Marshal.PtrToStructure<TYPELIBATTR>(p);
			// The attribute is copied out first because the pointer is no longer valid after
			// release.
			tl.ReleaseTLibAttr(p);
			return a;
		}
		finally { Marshal.ReleaseComObject(tl); }
	}

	static bool ClassIntact(RegistryKey hklm, string clsid, string context, string server)
	{
		using var k = hklm.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + clsid + @"\" + context);
		// Intact means the registered server is this same path and the file is still on disk.
		return k?.GetValue("") is string main
			&& SamePath(Unquote(main), server)
			&& File.Exists(Unquote(main));
	}

	static bool TypeLibIntact(string path)
	{
		if (ReadTypeLib(path) is not { } a)
			return false;

		using var hklm = MsiRegistry.Hive(null, user: false);
		// Version and locale are formatted in hex, so version 1.10 is looked up under "1.a".
		using var k = hklm.OpenSubKey($@"SOFTWARE\Classes\TypeLib\{a.guid:B}\{a.wMajorVerNum:x}.{a.wMinorVerNum:x}\{a.lcid:x}\win32");
		return k?.GetValue("") is string main
			&& SamePath(Unquote(main), path)
			&& File.Exists(Unquote(main));
	}

	static string Unquote(string s) => s.Trim().Trim('"');

	//Compared as paths rather than as text; a path that can't be read counts as different.
	static bool SamePath(string a, string b)
	{
		try { return PathInside.Same(a, b); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
	}
}
