using Provenance.Common;
using Provenance.Common.Logging;
using Provenance.Common.Security;
using Provenance.Wpf.Services;
using Serilog;
using Serilog.Events;
using Velopack;

namespace Provenance.Wpf;

/// <summary>
/// The entry point, in place of the one generated for App: sets the culture, starts logging and
/// runs Velopack's start-up hooks before the App is built and run.
/// </summary>
public static class Program
{
	[STAThread]
	public static void Main()
	{
		// The culture is set first, before anything formats text or logs.
		AppCulture.Apply();

		// This runs on the STA thread that App will run on, before App exists.
		ThreadStaticsFix.Apply();

		// Before any folder's made below.
		var owned = ProtectedFolders.OwnNewFilesAsAdministrators();

		// Where no folder comes back, no sink is set up. Serilog's static Log then stays silent,
		// so the warning below is dropped.
		var folder = LogSetup.ElevatedFolder(out var problem);

		if (folder is not null)
		{
			StartLogging(folder);
		}
		else
		{
			LogsProblem = problem;
		}

		if (!owned)
		{
			Log.Warning("New files won't be Administrators' if this PC's policy says otherwise");
		}

		// Velopack's hooks run only for an installed copy.
		if (SelfUpdate.InstalledCopy)
		{
			try
			{
				// SetAutoApplyOnStartup(false) keeps a pending update from being applied as the
				// app starts.
				VelopackApp.Build()
					.SetAutoApplyOnStartup(false)
					.SetLogger(new VelopackLog())
					.Run();
			}
			catch (Exception ex)
			{
				// Best-effort: the app still starts.
				Log.Warning(ex, "Velopack start-up failed");
			}
		}

		// App is built only after Velopack's Run, which can end the process while it handles its
		// install hooks.
		var app = new App();
		app.InitializeComponent();
		app.Run();
	}

	internal static void StartLogging(string folder)
	{
		// Keeps 14 daily files, at Debug level and above.
		LogSetup.ToDailyFile(folder, "launcher", 14, LogEventLevel.Debug,
			"{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
	}

	/// <summary>Why logging couldn't be started, where it couldn't; null otherwise.</summary>
	internal static string? LogsProblem { get; private set; }
}
