using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using Provenance.OtpHelper;

// Its arguments come in the order OnePasswordHelper passes them: pipe name, op's path, seconds, mode, item, account.
if (args.Length != 6 || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
{
    return 2;
}

// Connected before op runs, so Provenance can tell it's this process on the other end while op is still working.
using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.Out);
pipe.Connect(5000);

var start = new ProcessStartInfo(args[1])
{
    UseShellExecute = false,
    CreateNoWindow = true,
    WorkingDirectory = Path.GetDirectoryName(args[1]) ?? "",
    RedirectStandardInput = true,
    RedirectStandardOutput = true,
    RedirectStandardError = true,
};
foreach (var a in OpCommand.Arguments(args[3], args[4], args[5]))
{
    start.ArgumentList.Add(a);
}
// The user's own environment, with op told it may ask the 1Password app to unlock.
start.Environment[OpCommand.AppUnlock] = "true";

using var op = Process.Start(start)!;
op.StandardInput.Close();
var stdout = op.StandardOutput.ReadToEndAsync();
var stderr = op.StandardError.ReadToEndAsync();

object answer;
if (op.WaitForExit(TimeSpan.FromSeconds(seconds)))
{
    // As ToolProcess does: output an inherited grandchild keeps open past five seconds is given up as empty.
    try { await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(5)); }
    catch (TimeoutException) { }
    answer = new
    {
        exit = op.ExitCode,
        @out = stdout.IsCompletedSuccessfully ? stdout.Result : "",
        err = stderr.IsCompletedSuccessfully ? stderr.Result : "",
    };
}
else
{
    op.Kill(entireProcessTree: true);
    answer = new { timedOut = true };
}

// Read by OnePasswordHelper until this end closes.
JsonSerializer.Serialize(pipe, answer);
return 0;
