using System.Globalization;
using Provenance.Common.Login;

namespace Provenance.Wpf;

/// <summary>
/// What the app was launched with, read once at start-up: the switches it knows, any play
/// request, and whether <c>--restart &lt;pid&gt;</c> was given.
/// </summary>
public sealed class LaunchArgs
{
	/// <summary>
	/// The launcher's own switches are matched without regard to case, so "--NoAutoLogin" counts as
	/// "--noautologin".
	/// </summary>
	public const string NoAutoLoginSwitch = "--noautologin";
	public const string ShiftHeldSwitch = "--shift-held";
	public const string AfterUpdateSwitch = "--after-update";
	public const string UpdateHeldSwitch = "--update-held";
	public const string RestartSwitch = "--restart";

	/// <summary>Everything this copy was started with.</summary>
	public string[] All { get; }

	public bool NoAutoLogin { get; }

	/// <summary>This copy was started by one restarting itself after installing an update.</summary>
	public bool AfterUpdate { get; }

	/// <summary>Shift was held when the launcher was started.</summary>
	public bool ShiftHeld { get; }

	/// <summary>An update was held back.</summary>
	public bool UpdateHeld { get; }

	public PlayRequest? Play { get; }

	/// <summary>What is wrong with what was asked for on the command line; null where nothing is.</summary>
	public string? Problem { get; }

	/// <summary>Whether the command line asked for a log-in: a play request, or switches that couldn't be
	/// used, which <see cref="Problem"/> names.</summary>
	public bool FromCommandLine => Play is not null || Problem is not null;

	/// <summary>The pid given after <see cref="RestartSwitch"/>, 0 where none could be read, and
	/// null where the switch wasn't given.</summary>
	public int? Restart { get; }

	public LaunchArgs(string[] args)
	{
		All = args;
		this.NoAutoLogin = Has(NoAutoLoginSwitch);
		this.AfterUpdate = Has(AfterUpdateSwitch);
		this.ShiftHeld = Has(ShiftHeldSwitch);
		this.UpdateHeld = Has(UpdateHeldSwitch);
		// Play parsing is handed the launcher's own switches, "--restart" included, along with the
		// arguments.
		this.Play = CommandLine.Parse(args, out var problem, new[] { NoAutoLoginSwitch, ShiftHeldSwitch,
			AfterUpdateSwitch, UpdateHeldSwitch, RestartSwitch });
		this.Problem = problem;
		// Only the first "--restart" is read. Any later ones are ignored.
		var restart = Array.FindIndex(args, a => a.Equals(RestartSwitch, StringComparison.OrdinalIgnoreCase));

		if (restart >= 0)
		{
			// NumberStyles.None accepts digits only, so "-5", " 12" or "+7" give 0. A switch given
			// last with no value, or a number too big for int, gives 0 too.
			this.Restart = restart + 1 < args.Length
				&& int.TryParse(args[restart + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
				? pid : 0;
		}
	}

	/// <summary>
	/// What to hand on when this copy restarts after an update: everything it was given without
	/// <see cref="UpdateHeldSwitch"/>, with <see cref="ShiftHeldSwitch"/> added where Shift is held
	/// and wasn't already given, and <see cref="AfterUpdateSwitch"/> added always.
	/// </summary>
	public string[] ForRestart(bool shiftHeld)
	{
		// Every copy of the held switch is dropped, whatever its case. The query runs only when
		// AddRange reads it.
		var notHeld = All.Where(a => !a.Equals(UpdateHeldSwitch, StringComparison.OrdinalIgnoreCase));

		// The shift switch is only added where Shift is held now and wasn't given before, so it is
		// never doubled. The after-update switch is appended even where All already has it.
		if (!shiftHeld || ShiftHeld)
		{
			var the = new List<string>();
			the.AddRange(notHeld);
			the.Add(AfterUpdateSwitch);
			return the.ToArray();
		}

		var theHeld = new List<string>();
		theHeld.AddRange(notHeld);
		theHeld.Add(ShiftHeldSwitch);
		theHeld.Add(AfterUpdateSwitch);
		return theHeld.ToArray();
	}

	/// <summary>
	/// What to hand on when this copy restarts straight away after installing an update: no
	/// automatic sign-in, and <see cref="AfterUpdateSwitch"/>.
	/// </summary>
	public static string[] ForRestartNow()
	{
		// None of the arguments first given are carried over, so a play request isn't repeated.
		return [NoAutoLoginSwitch, AfterUpdateSwitch];
	}

	private bool Has(string name)
	{
		return this.All.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
	}
}
