/*
 * Passes each Velopack log message to Serilog's static logger, mapping Velopack's level to
 * Serilog's and prefixing the text with "Velopack:".
 */
using Serilog.Events;
using VelopackLib = Velopack.Logging;

namespace Provenance.Wpf.Services;

// Velopack's own logging, into this program's log file.
internal sealed class VelopackLog : VelopackLib.IVelopackLogger
{
	public void Log(VelopackLib.VelopackLogLevel level, string message, Exception? exception)
	{
		// Trace becomes Verbose; any level not listed here falls through to Fatal.
		var severity = level switch
		{
			VelopackLib.VelopackLogLevel.Trace => LogEventLevel.Verbose,
			VelopackLib.VelopackLogLevel.Debug => LogEventLevel.Debug,
			VelopackLib.VelopackLogLevel.Information => LogEventLevel.Information,
			VelopackLib.VelopackLogLevel.Warning => LogEventLevel.Warning,
			VelopackLib.VelopackLogLevel.Error => LogEventLevel.Error,
			_ => LogEventLevel.Fatal,
		};
		// Passing the text as a property value keeps braces in it from being read as template
		// holes.
		Serilog.Log.Write(severity, exception, "Velopack: {Message}", message);
	}
}
