using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Provenance.Common.Game.Windower
{
	// What an update run did, for reporting.
	public sealed class WindowerUpdateResult
	{
		internal WindowerUpdateResult( string branch ) => Branch = branch;

		public string Branch { get; }
		public bool Skipped { get; internal set; }                  // PlayOnline, xiloader or Windower was running, so the core was left alone
		public string? SkipReason { get; internal set; }
		public bool LockTimedOut { get; internal set; }             // another updater held the lock for too long, nothing was changed
		public bool ManifestDownloaded { get; internal set; }

		public Version HookBefore { get; internal set; } = new();
		public Version HookAfter { get; internal set; } = new();
		public Version LauncherBefore { get; internal set; } = new();
		public Version LauncherAfter { get; internal set; } = new();
		/// <summary>
		/// HookChanged and LauncherChanged only become true when the core pass re-reads a version
		/// after a swap.
		/// </summary>
		public bool HookChanged => HookBefore != HookAfter;
		public bool LauncherChanged => LauncherBefore != LauncherAfter;

		public bool HasManifest { get; internal set; }
		internal readonly List<string> PluginsUpdated = [];
		internal readonly List<string> AddonsUpdated = [];
		public bool AddonTreeChanged { get; internal set; }
		public int  LibFilesWritten { get; internal set; }
		internal readonly List<string> ResUpdated = [];
		internal readonly List<string> ResRemoved = [];
		public IReadOnlyList<string> UnreachableHosts { get; internal set; } = [];
		internal readonly List<string> Errors = [];


		/// <summary>
		/// AddonTreeChanged on its own doesn't count as a change.
		/// </summary>
		public bool Changed => HookChanged || LauncherChanged || PluginsUpdated.Count > 0 || AddonsUpdated.Count > 0 || LibFilesWritten > 0 || ResUpdated.Count > 0 || ResRemoved.Count > 0;
	}

	// One update run's hold on its folder: the lock, the update folder and the manifest its core pass used. FinishAsync runs the rest
	// of the work; disposing releases the folder and the lock.
	internal sealed class WindowerUpdateRun : System.IDisposable
	{
		// Empty when the lock or the folder never came back (Result says why).
		internal WindowerUpdateRun( WindowerUpdateResult result ) => Result = result;

		/// <summary>
		/// Every member is set here, so a run built by this constructor is open and has an updater.
		/// </summary>
		internal WindowerUpdateRun( WindowerUpdater updater, WindowerUpdateResult result, WindowerUpdateMutex hold, WindowerUpdateFolder job, WindowerManifest manifest, bool skip )
		{
			_updater = updater;
			Result = result;
			_hold = hold;
			_job = job;
			_manifest = manifest;
			_skip = skip;
		}

		public WindowerUpdateResult Result { get; }
		public bool Open => _job != null;

		// The manifest and core pass were taken from an earlier check whose stamps still matched.
		public bool FromEarlierCheck { get; init; }

		// The core pass ran this time, not skipped and not taken from an earlier check.
		public bool CoreCompared { get; init; }

		// Null when the run was skipped or timed out, or when the core doesn't match the manifest. A run with errors hands back its result
		// alone; otherwise the manifest and the folder's stamps.
		public WindowerChecked? Checked()
		{
			WindowerUpdateResult result = Result;
			if( result.Skipped || result.LockTimedOut )
				return null;

			// With errors there's no manifest to trust, so only the result is handed back.
			if( result.Errors.Count > 0 )
				return new WindowerChecked( null, default, result );

			// The After versions are re-read after the swaps, so a failed replacement leaves a
			// mismatch.
			bool core = result.HookAfter == _manifest.HookVersion && result.LauncherAfter == _manifest.LauncherVersion;
			if( !( CoreCompared && core ) || _job == null || _updater == null || !result.HasManifest )
				return null;

			return new WindowerChecked( _manifest, _updater.Stamps(), null );
		}

		/// <summary>
		/// Empty for a run that never opened, so the manifest is never null.
		/// </summary>
		private readonly WindowerManifest _manifest = WindowerManifest.Empty;

		// Whether any plugin would still be fetched. False when the run isn't open.
		public bool PluginsPending
		{
			get
			{
				WindowerUpdateFolder? job = _job;
				// _updater is always set when _job is, since both come from the same constructor.
				return job != null && _updater!.PluginsPending( job, _manifest, _skip );
			}
		}

		// Whether the rest of the run can be left out: open, without errors, and no plugin to fetch.
		public bool CanSplit => Open && Result.Errors.Count == 0 && !PluginsPending;

		public void Retarget( System.Threading.CancellationToken ct ) => _job?.Retarget( ct );

		// The res, plugins and addons half of the work, then everything is released. No-op once run or closed.
		public async Task<WindowerUpdateResult> FinishAsync()
		{
			WindowerUpdateFolder? job = _job;
			if( job == null )
				return Result;

			try
			{
				await _updater!.RestAsync( job, _manifest, _skip, Result );
			}
			finally
			{
				// Runs even when RestAsync throws or is cancelled, so the folder and the lock are
				// always released.
				Dispose();
			}
			return Result;
		}

		public void Dispose()
		{
			// The exchange disposes the job only once, even when Dispose is called twice;
			// FinishAsync returns early afterwards.
			System.Threading.Interlocked.Exchange( ref _job, null )?.Dispose();
			// The lock is released after the folder, never before.
			_hold?.Dispose();
		}

		private readonly WindowerUpdater? _updater;
		private readonly WindowerUpdateMutex? _hold;
		private readonly bool _skip;
		private WindowerUpdateFolder? _job;
	}
}
