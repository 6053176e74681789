using Provenance.Common.IO;
using Provenance.Common.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Provenance.Common.Game.Windower
{
	// Keeps a Windower folder in step with the server's branch: Windower.exe and Hook.dll against the manifest's versions, then the res
	// files, the plugins and the addons. Everything is written through the update folder, and only while the shared update lock is held.
	public sealed class WindowerUpdater
	{
		// The named lock every updater of a Windower folder takes before it changes anything.
		public const string MutexName = "Windower.Update.Mutex";

		// The hosts the manifest, the core files and the res files are read from.
		public WindowerServers Servers { get; init; } = WindowerServers.Default;

		// How long to wait for the update lock.
		public TimeSpan MutexWait { get; init; } = TimeSpan.FromSeconds( 30 );

		// PlayOnline (pol.exe), xiloader (xiloader.exe) and Windower itself. If any is running, the launcher is left alone and Hook.dll is
		// only downloaded when it's missing.
		public static readonly IReadOnlyList<string> RunningNames = [ "Windower", "pol", "xiloader" ];

		// Whether Windower itself is running; a running Windower cuts the wait for the lock short. Swappable by tests.
		public Func<bool> WindowerRunning { get; init; } = () => IsRunning( "Windower" );

		// Swappable by tests so they don't depend on what's running on the test machine.
		public Func<bool> OthersRunning { get; init; } = AnyRunning;

		public static bool AnyRunning() => RunningNames.Any( IsRunning );

		public static bool IsRunning( string name )
		{
			Process[] processes = Process.GetProcessesByName( name );
			// Other processes only, so a Windower.exe that runs this updater doesn't count itself
			// as running.
			bool any = processes.Any( p => p.Id != Environment.ProcessId );
			foreach( Process p in processes )
				p.Dispose();
			return any;
		}

		// windowerDir is the folder containing Windower.exe; branch is "stable" or "dev".
		public WindowerUpdater( string windowerDir, string branch )
		{
			Folder = Path.GetFullPath( windowerDir );
			// Anything other than "dev", including null or a different case, is treated as
			// "stable".
			Branch = branch == "dev" ? "dev" : "stable";
		}

		public string Folder { get; }
		public string Branch { get; }

		// The scan cache for this folder. Defaults to the process-wide registry entry.
		internal WindowerScanCache? ScanCache { get; init; }

		private WindowerScanCache Cache => ScanCache ?? WindowerScanCaches.For( Folder );

		private string TempDir => WindowerUpdateFolder.TempDirOf( Folder );
		private string HookPath => Path.Combine( Folder, "Hook.dll" );
		private string LauncherPath => Path.Combine( Folder, "Windower.exe" );
		private string SwitchFlag => Path.Combine( Folder, "updates", "branch-switch" );

		// ---------------------------------------------------------------- updating

		public async Task<WindowerUpdateResult> UpdateAsync( CancellationToken ct = default )
		{
			using WindowerUpdateRun run = await BeginAsync( ct );
			return await run.FinishAsync();
		}

		internal async Task<WindowerChecked?> CheckAsync( CancellationToken ct = default )
		{
			using WindowerUpdateRun run = await BeginAsync( ct );
			return run.Checked();
		}

		// The state a finished check is judged against.
		internal WindowerStamps Stamps() => new(
			WindowerStamps.Of( HookPath ),
			WindowerStamps.Of( LauncherPath ),
			WindowerStamps.Of( WindowerManifest.CachePath( Folder ) ),
			WindowerStamps.Of( SwitchFlag ) );

		internal async Task<WindowerUpdateRun> BeginAsync( CancellationToken ct = default, WindowerChecked? earlier = null )
		{
			WindowerUpdateResult result = new( Branch );
			// Before and After start equal, so a run that replaces nothing reports HookChanged and
			// LauncherChanged as false.
			result.HookBefore = result.HookAfter = WindowerFiles.FileVersion( HookPath, Cache );
			result.LauncherBefore = result.LauncherAfter = WindowerFiles.LauncherVersion( LauncherPath, Cache );

			( WindowerUpdateMutex? hold, bool timedOut ) = await TakeMutexAsync( result.Errors, ct );
			// No lock means nothing is touched; the result only records whether it timed out and
			// whether a cached manifest exists.
			if( hold == null )
			{
				result.LockTimedOut = timedOut;
				result.HasManifest = WindowerManifest.LoadCached( Folder ) != null;
				return new WindowerUpdateRun( result );
			}

			WindowerUpdateFolder? job = null;
			try
			{
				job = Open( result.Errors, ct );
				if( job == null )
				{
					// No run object will own the lock on this path, so it's released here.
					hold.Dispose();
					return new WindowerUpdateRun( result );
				}

				bool skip = OthersRunning();
				if( skip )
				{
					result.Skipped = true;
					result.SkipReason = "PlayOnline, xiloader or Windower is running, so Windower only got its resource files and anything missing.";
				}

				WindowerManifest manifest = WindowerManifest.Empty;
				// An earlier check whose manifest still matches the folder's stamps stands in for the manifest and core passes.
				bool again = earlier != null && earlier.Manifest != null && !skip && earlier.Stamps.Matches( Stamps() );
				if( again )
				{
					manifest = earlier!.Manifest!;
					result.HasManifest = true;
				}
				else
				{
					// The manifest step must finish first: the core pass compares the files
					// against its versions.
					await job.Step( async () =>
					{
						manifest = await ManifestAsync( job, skip, result );
					} );
					await job.Step( () => CoreAsync( job, manifest, skip, result ) );
					Cache.DropIfChanged( result );
				}

				Cache.Save();
				// From here the run owns the lock and the update folder and releases them when
				// it's disposed.
				return new WindowerUpdateRun( this, result, hold, job, manifest, skip ) { FromEarlierCheck = again, CoreCompared = !again && !skip };
			}
			catch
			{
				// On failure both are released here: the job first, then the lock.
				job?.Dispose();
				hold.Dispose();
				throw;
			}
		}

		// Whether any plugin in the manifest would still be fetched.
		internal bool PluginsPending( WindowerUpdateFolder job, WindowerManifest manifest, bool skip ) =>
			new WindowerPluginUpdate( job, Servers, Branch, Cache ).AnyToFetch( manifest, skip );

		internal async Task RestAsync( WindowerUpdateFolder job, WindowerManifest manifest, bool skip, WindowerUpdateResult result )
		{
			// The res files come from their own server and don't need the folder's manifest, so they're fetched whatever skip decided.
			await job.Step( () => ResAsync( job, result ) );
			await job.Step( () => new WindowerPluginUpdate( job, Servers, Branch, Cache ).UpdateAllAsync( manifest, skip, result ) );
			await job.Step( () => new WindowerAddonUpdate( job, Servers, Branch ).UpdateAsync( skip, result ) );
			// Cleanup only runs when nothing was running.
			if( !skip )
				job.Cleanup();
			// Read after every step, so it covers hosts that failed in any of them.
			result.UnreachableHosts = job.Http.OfflineHosts.ToList();
			Cache.DropIfChanged( result );
		}

		// ---------------------------------------------------------------- installing one plugin or addon

		// One plugin, named, fetched against the folder's cached manifest.
		public async Task<WindowerInstallResult> InstallPluginAsync( string name, CancellationToken ct = default )
		{
			List<string> errors = [];
			List<string> written = [];
			( WindowerUpdateMutex? hold, _ ) = await TakeMutexAsync( errors, ct );
			try
			{
				using WindowerUpdateFolder? job = hold == null ? null : Open( errors, ct );
				if( job == null )
					return new WindowerInstallResult( name, false, written, errors );

				WindowerPlugin? plugin = WindowerManifest.LoadCached( Folder )?.Find( name );
				// The name goes into a file path, so a manifest entry that fails IsPlainName is
				// treated as unknown.
				if( plugin == null || !WindowerFiles.IsPlainName( plugin.Name ) )
					return new WindowerInstallResult( name, false, written, [ $"{name} isn't in Windower's plugin list." ] );

				WindowerPluginUpdate plugins = new( job, Servers, Branch, Cache );
				string dll = plugins.DllPath( plugin.Name );

				WindowerFetchOutcome outcome = WindowerFetchOutcome.Unreachable;
				await job.Step( async () =>
				{
					outcome = await plugins.FetchAsync( plugin, dll, true, written );
				} );

				// Any file written makes the cached scan stale, whatever the outcome of the fetch.
				if( written.Count > 0 )
					Cache.Drop();

				// NotModified only counts as installed when the dll is actually on disk.
				bool installed = outcome == WindowerFetchOutcome.Fetched || ( outcome == WindowerFetchOutcome.NotModified && File.Exists( dll ) );
				return new WindowerInstallResult( plugin.Name, installed, written, errors );
			}
			finally
			{
				hold?.Dispose();
			}
		}

		// One addon, named, written out of the addon zip that was already downloaded.
		public async Task<WindowerInstallResult> InstallAddonAsync( string name, CancellationToken ct = default )
		{
			List<string> errors = [];
			List<string> written = [];
			( WindowerUpdateMutex? hold, _ ) = await TakeMutexAsync( errors, ct );
			try
			{
				using WindowerUpdateFolder? job = hold == null ? null : Open( errors, ct );
				if( job == null )
					return new WindowerInstallResult( name, false, written, errors );

				string zipPath = WindowerAddonTree.ZipPath( Folder );
				// The addon list is only trusted while the zip it describes is still present.
				WindowerAddonTree? tree = File.Exists( zipPath ) ? WindowerAddonTree.Load( WindowerAddonTree.CachePath( Folder ) ) : null;
				if( tree == null )
					return new WindowerInstallResult( name, false, written, [ "Windower's addons haven't been downloaded yet." ] );

				WindowerAddon? addon = tree.Find( name );
				if( addon == null )
					return new WindowerInstallResult( name, false, written, [ $"{name} isn't in Windower's addon list." ] );

				WindowerAddonUpdate addons = new( job, Servers, Branch );
				await job.Step( () =>
				{
					using ZipArchive archive = ZipFile.OpenRead( zipPath );
					foreach( WindowerAddonFile entry in addon.Files )
						if( addons.WriteFile( archive, entry ) )
							written.Add( entry.Path );
					return Task.CompletedTask;
				} );

				if( written.Count > 0 )
					Cache.Drop();

				// Judged by what's on disk, so an addon that was already current reports installed
				// even when nothing was written.
				return new WindowerInstallResult( addon.Name, WindowerAddonTree.IsInstalled( addon, Folder ), written, errors );
			}
			finally
			{
				hold?.Dispose();
			}
		}

		// ---------------------------------------------------------------- branch switching

		// Writes updates/branch-switch with the new branch, under the update lock. The next manifest download clears it.
		public async Task<bool> PrepareBranchSwitchAsync( CancellationToken ct = default )
		{
			List<string> errors = [];
			( WindowerUpdateMutex? hold, _ ) = await TakeMutexAsync( errors, ct );
			try
			{
				using WindowerUpdateFolder? job = hold == null ? null : Open( errors, ct );
				if( job == null || !job.Ready( SwitchFlag ) )
					return false;

				try
				{
					// Written to a temp file and then moved over the flag, so the flag never holds
					// a partial branch name.
					string temp = job.NewTemp();
					await File.WriteAllTextAsync( temp, Branch, ct );
					job.Move( temp, SwitchFlag, true );
					return true;
				}
				catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException )
				{
					// Only file errors give false; other exceptions propagate after the lock is
					// released.
					return false;
				}
			}
			finally
			{
				hold?.Dispose();
			}
		}

		public WindowerBranchInfo BranchInfo()
		{
			WindowerManifest? cached = WindowerManifest.LoadCached( Folder );
			return new WindowerBranchInfo(
				Branch,
				WindowerFiles.FileVersion( HookPath, Cache ),
				WindowerFiles.LauncherVersion( LauncherPath, Cache ),
				cached?.HookVersion,
				cached?.LauncherVersion,
				File.Exists( SwitchFlag ) );
		}

		// ---------------------------------------------------------------- helpers

		private WindowerHttp NewHttp()
		{
			Version? launcher = WindowerFiles.LauncherVersion( LauncherPath, Cache );
			return new WindowerHttp { UserAgent = WindowerHttp.UserAgentFor( launcher ) };
		}

		// Waits for the update lock. With Windower running the wait is cut to a second. Reports whether the wait timed out.
		private async Task<(WindowerUpdateMutex? mutex, bool timedOut)> TakeMutexAsync( List<string> errors, CancellationToken ct )
		{
			if( !Directory.Exists( Folder ) )
			{
				errors.Add( $"The Windower folder {Folder} doesn't exist." );
				return ( null, false );
			}

			try
			{
				// With Windower running, a 30s MutexWait becomes 1s; a wait already under a second
				// is kept.
				TimeSpan wait = WindowerRunning() && MutexWait > TimeSpan.FromSeconds( 1 ) ? TimeSpan.FromSeconds( 1 ) : MutexWait;
				WindowerUpdateMutex? mutex = await WindowerUpdateMutex.AcquireAsync( MutexName, wait, ct );

				if( mutex == null )
					errors.Add( $"Windower's update lock was held elsewhere for {wait.TotalSeconds:0.#}s, so nothing was changed this time." );

				// timedOut is true only when the wait ran out. A missing folder or a failure to
				// open the lock reports false.
				return ( mutex, mutex == null );
			}
			catch( Exception ex ) when( ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException )
			{
				errors.Add( WindowerUpdateFolder.Reason( ex, "Windower's update lock couldn't be taken, so nothing was changed this time. Try again in a moment." ) );
				return ( null, false );
			}
		}

		// Pins the folder and its temp folder and opens the run's update folder, or null when either can't be pinned.
		private WindowerUpdateFolder? Open( List<string> errors, CancellationToken ct )
		{
			FolderPins? pins = null;
			try
			{
				// A link on the folder or its temp folder leaves pins null, as does a failure to
				// open them.
				pins = FolderPins.HoldExact( Folder, TempDir );
			}
			catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException )
			{
				// A link on the path blocks exactly the way a file in use does.
			}

			if( pins != null )
				return new WindowerUpdateFolder( Folder, NewHttp(), pins, errors, ct );

			errors.Add( "The Windower folder, updates or updates\\temp is a link (or can't be opened), so nothing was changed." );
			return null;
		}

		// Downloads the manifest unless skip is set and a cached copy exists. A readable download replaces the cached copy and clears the
		// branch switch flag; a cached copy that can't be loaded is removed.
		private async Task<WindowerManifest> ManifestAsync( WindowerUpdateFolder job, bool skip, WindowerUpdateResult result )
		{
			string cachePath = WindowerManifest.CachePath( Folder );
			WindowerManifest? cached = WindowerManifest.Load( cachePath );
			bool switched = File.Exists( SwitchFlag );
			WindowerManifest? fresh = null;

			// While something is running, an existing cached manifest is used as it stands; with
			// no cache it's downloaded anyway.
			if( !skip || cached == null )
			{
				try
				{
					// After a branch switch the cached copy belongs to the other branch, so its
					// timestamp can't be used and the whole file is requested.
					DateTime since = switched ? WindowerHttp.NoFile : WindowerHttp.Modified( cachePath );
					// A null temp means nothing new was written: not modified, or the fetch
					// failed.
					string? temp = ( await job.FetchToTemp( Servers.Files, $"{Branch}/manifest.xml", since, "Windower's manifest" ) ).Item2;
					if( temp != null )
					{
						XDocument? loaded = TextFiles.LoadXml( temp );
						if( loaded == null )
							job.Errors.Add( "Windower's manifest from the server wasn't readable." );
						else
						{
							fresh = WindowerManifest.Parse( loaded );
							result.ManifestDownloaded = true;

							// The switch flag is cleared only once the new manifest is in the
							// cache; otherwise it stays, and the next run fetches the full file
							// again.
							if( job.Ready( cachePath ) )
							{
								job.Swap( temp, cachePath );
								if( switched )
									job.Delete( SwitchFlag );
							}
						}
					}
				}
				catch( Exception ex ) when( ex is not OperationCanceledException || !job.Ct.IsCancellationRequested )
				{
					job.Errors.Add( $"Windower's manifest wasn't updated: {ex.Message}" );
				}
			}

			WindowerManifest? effective = fresh ?? cached;
			// Reaching here with the file present means it couldn't be loaded.
			if( effective == null && File.Exists( cachePath ) )
				job.Delete( cachePath );

			result.HasManifest = effective != null;
			if( effective == null )
				job.Errors.Add( "There's no Windower manifest yet, so no plugins will load until one downloads." );

			// Empty lets the plugin pass run with nothing listed rather than failing.
			return effective ?? WindowerManifest.Empty;
		}

		// Replaces Windower.exe when its version differs from the manifest's (not while something is running), and Hook.dll when its
		// version differs (while something is running, only when it's missing).
		private async Task CoreAsync( WindowerUpdateFolder job, WindowerManifest manifest, bool skip, WindowerUpdateResult result )
		{
			bool core = !skip && result.LauncherBefore != manifest.LauncherVersion;
			if( core )
				core = await ReplaceAsync( job, $"{Branch}/Windower.exe", LauncherPath, "Windower's own launcher" );
			if( core )
			{
				// Dropped first so the version is read from the new file, not from the cached
				// scan.
				Cache.Drop();
				result.LauncherAfter = WindowerFiles.LauncherVersion( LauncherPath, Cache );

				// The user agent names the launcher's version, so it follows the new one.
				job.Http.UserAgent = WindowerHttp.UserAgentFor( result.LauncherAfter );
			}

			// Read from disk rather than from HookBefore. While something is running, Hook.dll is
			// only fetched when it's missing.
			core = ( !skip || !File.Exists( HookPath ) ) && WindowerFiles.FileVersion( HookPath, Cache ) != manifest.HookVersion;
			if( core )
				core = await ReplaceAsync( job, $"{Branch}/Hook.dll", HookPath, "Hook.dll" );
			if( core )
			{
				Cache.Drop();
				result.HookAfter = WindowerFiles.FileVersion( HookPath, Cache );
			}
		}

		// One core file through the staging folder: downloaded to a temp file, which must look like a program file, then swapped in.
		private async Task<bool> ReplaceAsync( WindowerUpdateFolder job, string url, string target, string what )
		{
			if( !job.Ready( target ) )
				return false;

			string? temp = null;
			try
			{
				// No since time: core files are always downloaded in full and must pass
				// LooksLikePe before they're swapped in.
				temp = ( await job.FetchToTemp( Servers.Files, url, null, what, WindowerFiles.LooksLikePe,
					$"The download for {what} isn't a program file, so the old one was kept." ) ).Item2;
				if( temp == null )
					return false;

				job.Swap( temp, target );
				return true;
			}
			catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException )
			{
				job.Errors.Add( $"{what} couldn't be replaced, the old one was kept: {ex.Message}" );
				return false;
			}
			finally
			{
				// Runs on every path, so a rejected or failed download doesn't leave its temp file
				// behind.
				if( temp != null )
					job.Delete( temp );
			}
		}

		// Brings res\ in line with the server's resource list: files the list doesn't name are removed, each listed lua file is fetched
		// when it changed, and the list is kept as the cache only when every file ended up current.
		private async Task ResAsync( WindowerUpdateFolder job, WindowerUpdateResult result )
		{
			string resDir = Path.Combine( Folder, "res" );
			string cachePath = Path.Combine( Folder, "updates", "resources.xml" );
			// Pinned before anything in res is listed or deleted.
			if( !job.Pins.Pin( resDir ) )
			{
				job.Errors.Add( "Windower's res folder is a link, so its resource files weren't checked." );
				return;
			}

			string? listing = ( await job.FetchToTemp( Servers.Res, "manifest.xml", WindowerHttp.Modified( cachePath ), "The resource list" ) ).Item2;
			if( listing == null )
				return;

			XDocument? loaded = TextFiles.LoadXml( listing );
			if( loaded == null )
			{
				job.Delete( listing );
				job.Errors.Add( "The resource list from the server wasn't readable." );
				return;
			}

			IReadOnlyList<string> names = WindowerManifest.ParseRes( loaded );
			// Without this check, an empty list would remove every file in res.
			if( names.Count == 0 )
			{
				job.Delete( listing );
				job.Errors.Add( "Windower's resource list came back empty, so the resource files were left as they are." );
				return;
			}

			job.Backup( cachePath );
			// Checked again after the network wait and just before deleting files.
			if( !job.Pins.Intact( resDir ) )
			{
				job.Delete( listing );
				job.Errors.Add( "Windower's res folder turned into a link, so its resource files weren't touched." );
				return;
			}

			// Ordinal matching on the name without its extension. If the list names "items", then
			// items.lua and items.dat are kept and Items.lua is removed.
			HashSet<string> wanted = names.ToHashSet( StringComparer.Ordinal );
			foreach( string path in Directory.GetFiles( resDir ) )
			{
				if( wanted.Contains( Path.GetFileNameWithoutExtension( path ) ) )
					continue;
				if( job.Pins.DeleteEntry( path ) )
					result.ResRemoved.Add( Path.GetFileName( path ) );
				else
					job.Errors.Add( $"{Path.GetFileName( path )} couldn't be removed from res." );
			}

			// The listing is cached only when every file ended up current. Once cached, its
			// timestamp makes the next run's request come back not-modified, and that run stops
			// before retrying failed files.
			bool whole = true;
			foreach( string name in names )
			{
				job.Ct.ThrowIfCancellationRequested();
				// A refused name is skipped without clearing whole.
				if( !WindowerFiles.IsPlainName( name ) )
				{
					job.Errors.Add( $"The resource list names a file that isn't allowed ({name}), so it was skipped." );
					continue;
				}

				string target = Path.Combine( resDir, name + ".lua" );
				if( !job.Ready( target ) )
				{
					whole = false;
					continue;
				}

				( WindowerFetch fetch, string? temp ) = await job.FetchToTemp( Servers.Res, $"lua/{name}.lua", WindowerHttp.Modified( target ), $"{name}.lua" );
				if( temp == null )
				{
					WindowerFetchOutcome outcome = fetch.Outcome;
					// NotModified and HttpError leave whole as it was; any other outcome with no
					// file clears it.
					whole &= outcome == WindowerFetchOutcome.NotModified || outcome == WindowerFetchOutcome.HttpError;
					continue;
				}

				try
				{
					job.Swap( temp, target );
					result.ResUpdated.Add( $"{name}.lua" );
				}
				catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException )
				{
					whole = false;
					job.Delete( temp );
					job.Errors.Add( $"{name}.lua couldn't be replaced, the old one was kept: {ex.Message}" );
				}
			}

			// Moved without overwrite; when the file isn't cached, the listing is deleted.
			if( whole && job.Ready( cachePath ) )
				job.Move( listing, cachePath, false );
			else
				job.Delete( listing );
		}
	}
}
