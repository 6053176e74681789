namespace Provenance.Wpf.ViewModels.Main;

using Provenance.Common.Login;
using Serilog;

/// <summary>
/// Writes progress to the log only when it changes, so the log shows what was done each step and not every tick.
/// </summary>
internal sealed class ProgressLog
{
    private string? _stage;
    private string? _detail;

    /// <returns>Whether a line was written for this.</returns>
    public bool Write(LaunchProgress p)
    {
        // String equality is by value, and both fields start null. A first report with null Stage
        // and Detail is not written.
        if (this._stage == p.Stage && this._detail == p.Detail)
        {
            return false;
        }

        this._stage = p.Stage;
        this._detail = p.Detail;
        Log.Information("progress: {Stage}: {Detail}", p.Stage, p.Detail);
        return true;
    }
}
