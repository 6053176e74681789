using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Provenance.Common.Security;
using Provenance.Common.Win32;
using Provenance.OtpHelper;
using Serilog;
using Kernel32 = Provenance.Common.Win32.Kernel32;

namespace Provenance.Common.Otp;

/// <summary>
/// 1Password's <c>op</c> (<c>op read</c>) run through a helper Provenance launches itself — its own
/// exe, on the user's token.
/// </summary>
/// <remarks>
/// The helper launches <c>op</c> itself and sends the result back through a pipe, not its stdout. The
/// answer only counts if the process on the other end of the pipe really is the helper that was
/// launched — not a file anyone's dropped in.
/// </remarks>
internal static class OnePasswordHelper
{
    /// <summary>The helper's file name.</summary>
    internal const string FileName = "Provenance 1Password Helper.exe";

    /// <summary>The most a helper's answer may be — one code, its address and a few 1Password lines are nowhere near it.</summary>
    private const int MaxReplyBytes = 256 * 1024;

    /// <summary>Past the command's own limit by no more than this — long enough for <c>op</c> to sort itself out.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromSeconds(10);

    /// <summary>How long the helper gets to connect after <c>op</c> is down — a pipe client's connect gap is a few milliseconds, not seconds.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(500);

    /// <summary>Where the helper is — the same folder as Provenance, no probing.</summary>
    internal static string Exe => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Runs <c>op</c> where it belongs: through the helper when the helper's there to take it, and by
    /// Provenance itself when it isn't (a folder with no helper in it, or a shell that won't give one
    /// up).
    /// </summary>
    internal static async Task<ToolProcess.RunResult> RunAsync(string op, OpRequest request, IDictionary<string, string>? env, TimeSpan limit, CancellationToken ct)
    {
        // A null session means there is no helper to use, so op runs in this process instead, and
        // only that path is given env.
        var session = Start(op, request, limit);
        if (session is null)
            return await ToolProcess.RunAsync(op, request.Args, env, limit, ct);

        using (session)
            return await session.ReplyAsync(op, limit, ct);
    }

    private static Session? Start(string op, OpRequest request, TimeSpan limit)
    {
        if (!File.Exists(Exe))
        {
            Log.Information("{Helper} isn't next to Provenance, so op runs from Provenance itself", FileName);
            return null;
        }

        ShellToken? shell = null;
        NamedPipeServerStream? server = null;
        LaunchedProcess? launched = null;
        try
        {
            shell = ShellToken.Open();
            // Sixteen random bytes give a 32-character hex name that can't be known before it is
            // created.
            var name = "provenance-op-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            server = CreateServer(name, shell.User);
            // The helper must read its arguments in this order: pipe name, op, seconds, mode,
            // item, account. The limit rounds up, so 2.1 seconds is sent as 3.
            launched = shell.Start(CommandLine.Join([Exe, name, op, ((int)Math.Ceiling(limit.TotalSeconds)).ToString(CultureInfo.InvariantCulture), request.Mode, request.Item, request.Account]), AppContext.BaseDirectory);
            // If the helper has already exited, GetProcessById throws ArgumentException, and the
            // filter below turns that into the in-process fallback.
            return new Session(shell, server, launched, Process.GetProcessById(launched.Id));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warning(ex, "Could not start {Helper}, so op runs from Provenance itself", FileName);
            launched?.Dispose();
            server?.Dispose();
            shell?.Dispose();
            return null;
        }
    }

    /// <summary>Who it's for — their token's admin grant runs the helper, not our two sids.</summary>
    private static NamedPipeServerStream CreateServer(string name, SecurityIdentifier user)
    {
        // Only the user, SYSTEM and Administrators get rules, so no other account has any access.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // One instance plus FirstPipeInstance makes creation fail if the name is already taken.
        // Asynchronous lets the awaited connect and reads be cancelled.
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            0,
            0,
            security);
    }

    /// <summary>
    /// A helper that's been launched and isn't finished — the pipe they share, and the process for
    /// telling whether the thing that connected is the one that was launched.
    /// </summary>
    private sealed class Session(ShellToken shell, NamedPipeServerStream server, LaunchedProcess launched, Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Dispose();
            server.Dispose();
            launched.Dispose();
            shell.Dispose();
        }

        /// <summary>
        /// The helper's verdict, or <see cref="TimeoutException"/> if there isn't one within
        /// <paramref name="limit"/> (plus <see cref="Slack"/>) — which kills <c>op</c> with it, so the
        /// caller can report the timeout and move on.
        /// </summary>
        internal async Task<ToolProcess.RunResult> ReplyAsync(string op, TimeSpan limit, CancellationToken ct)
        {
            // Either the caller's token or the deadline ends the wait. The deadline is the limit
            // plus ten seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(limit + Slack);
            try
            {
                return Parse(await ReadAsync(deadline.Token), op, limit);
            }
            catch (OperationCanceledException)
            {
                // The helper tree is killed on both paths. The caller's token decides whether this
                // is a cancellation, rethrown as is, or a timeout.
                Stop();
                if (ct.IsCancellationRequested)
                    throw;

                throw new TimeoutException($"{Path.GetFileNameWithoutExtension(op)} didn't answer within {limit.TotalSeconds:0} seconds.");
            }
        }

        /// <summary>
        /// The helper's verdict, its <c>op</c> still running — which it is for as long as the helper is. A
        /// connection that isn't the helper is closed, because we've not checked it proves anything.
        /// </summary>
        private async Task<byte[]> ReadAsync(CancellationToken token)
        {
            // Cancelled in the finally, so the exit wait and any pending connect don't outlive
            // this call.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                // Started once, outside the loop, so disconnecting a stranger doesn't restart the
                // wait for the helper's exit.
                var exited = process.WaitForExitAsync(stop.Token);
                while (true)
                {
                    var connect = server.WaitForConnectionAsync(stop.Token);
                    // This runs only when the helper has exited and nothing has connected. If both
                    // are done, the connection is used.
                    if (await Task.WhenAny(connect, exited) == exited && !connect.IsCompleted)
                    {
                        // Give it the grace the helper's connect gap needs.
                        await Task.WhenAny(connect, Task.Delay(Grace, token));
                        // An exit with no connection after the grace is an
                        // InvalidOperationException, which ReplyAsync doesn't catch.
                        if (!connect.IsCompleted)
                            throw new InvalidOperationException($"{FileName} ended without an answer.");
                    }

                    await connect;
                    if (ClientIsHelper())
                        break;

                    // This frees the single instance so the next wait can accept the helper.
                    server.Disconnect();    // Not the helper we launched — someone else's, and not worth killing op for.
                }

                return await ReadAllAsync(token);
            }
            finally
            {
                stop.Cancel();   // Releases the wait if a stray connect left the call behind.
            }
        }

        /// <summary>What's already in the pipe, without waiting past the helper being done with it.</summary>
        private async Task<byte[]> ReadAllAsync(CancellationToken token)
        {
            using var reply = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            // Reads until the helper closes its end. The size is checked before each append, so
            // exactly 256 KiB passes and one more byte throws.
            while ((read = await server.ReadAsync(chunk, token)) > 0)
            {
                if (reply.Length + read > MaxReplyBytes)
                    throw new InvalidDataException($"{FileName}'s answer was too long.");
                reply.Write(chunk, 0, read);
            }

            return reply.ToArray();
        }

        /// <summary>Whether the client end of the pipe is the process launched to talk on it.</summary>
        private bool ClientIsHelper() =>
            Kernel32.GetNamedPipeClientProcessId(server.SafePipeHandle, out var id) && (int)id == launched.Id;

        private void Stop()
        {
            try
            {
                process.Kill(true);    // op's too, and whatever's attached to it — or the job keeps it there past us.
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
            }
        }

        /// <summary>A helper that ran it exactly as Provenance would have.</summary>
        private static ToolProcess.RunResult Parse(byte[] reply, string op, TimeSpan limit)
        {
            // Malformed JSON, or a missing exit, out or err, throws rather than becoming a
            // timeout. A helper's timedOut gets the same message as our own deadline.
            using var json = JsonDocument.Parse(reply);
            var root = json.RootElement;
            if (root.TryGetProperty("timedOut", out var passed) && passed.ValueKind == JsonValueKind.True)
                throw new TimeoutException($"{Path.GetFileNameWithoutExtension(op)} didn't answer within {limit.TotalSeconds:0} seconds.");

            return new ToolProcess.RunResult(
                root.GetProperty("exit").GetInt32(),
                root.GetProperty("out").GetString() ?? "",
                root.GetProperty("err").GetString() ?? "");
        }
    }
}
