using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Provenance.Common.Win32;

namespace Provenance.Common.Otp;

/// <summary>
/// A copy of the signed-in user's own token, captured from their explorer.exe, for starting a
/// process as them.
/// </summary>
internal sealed class ShellToken : IDisposable
{
	private const uint ProcessQueryLimitedInformation = 0x1000;
	private const uint TokenDuplicate = 0x2;
	private const uint MaximumAllowed = 0x2000000;
	private const uint CreateUnicodeEnvironment = 0x400;
	private const int SecurityImpersonation = 2;
	private const int TokenPrimary = 1;

	private ShellToken(SafeAccessTokenHandle token, SecurityIdentifier user)
	{
		_token = token;
		User = user;
	}

	/// <summary>The signed-in user's account.</summary>
	internal SecurityIdentifier User { get; }

	/// <summary>
	/// Takes a copy of the token of an explorer.exe running in this process's session.
	/// </summary>
	/// <returns>A usable token, including which account it belongs to.</returns>
	internal static ShellToken Open()
	{
		using var current = Process.GetCurrentProcess();

		var explorers = Process.GetProcessesByName("explorer");

		try
		{
			foreach (var explorer in explorers)
			{
				// Only an explorer.exe in this session belongs to the desktop user this process
				// shares. Others belong to other sessions' users.
				if (explorer.SessionId != current.SessionId)
				{
					continue;
				}

				var ours = TryOpen(explorer.Id);

				if (ours is not null)
				{
					return ours;
				}
			}
		}
		finally
		{
			// Every Process object is disposed, including the one whose token was returned,
			// because the token is held through its own handle.
			foreach (var explorer in explorers)
			{
				explorer.Dispose();
			}
		}

		throw new InvalidOperationException("There is no explorer.exe in this session to take the user's token from.");
	}

	/// <summary>
	/// Takes a primary copy of one explorer.exe's token.
	/// </summary>
	/// <param name="processId">The explorer.exe whose token to take.</param>
	/// <returns>The token; <c>null</c> for any process that cannot be opened, is not explorer.exe, or whose token
	/// cannot be taken or has no account.</returns>
	static ShellToken? TryOpen(int processId)
	{
		var process = Kernel32.OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);

		if (process == IntPtr.Zero)
		{
			return null;
		}

		try
		{
			// The image path is checked against AppPaths.ExplorerExe, so another program named
			// explorer.exe is skipped.
			if (!IsWindowsExplorer(process))
			{
				return null;
			}

			if (!Advapi32.OpenProcessToken(process, TokenDuplicate, out var token))
			{
				return null;
			}

			using (token)
			{
				// CreateProcessWithTokenW needs a primary token. The original handle is closed by
				// the using either way.
				if (!Advapi32.DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
				{
					return null;
				}

				try
				{
					// Built from the duplicate, not from the original.
					using var identity = new WindowsIdentity(primary.DangerousGetHandle());

					// On success the ShellToken owns the duplicate from here on. Without an
					// account, the duplicate is released.
					return identity.User is { } user ? new ShellToken(primary, user) : Discard(primary);
				}
				catch
				{
					primary.Dispose();

					throw;
				}
			}
		}
		finally
		{
			Kernel32.CloseHandle(process);
		}
	}

	/// <returns>Always <c>null</c>, with <paramref name="token" /> disposed — there is no account to go with it.</returns>
	static ShellToken? Discard(SafeAccessTokenHandle token)
	{
		token.Dispose();

		return null;
	}

	/// <param name="process">An open handle onto the process to be asked.</param>
	/// <returns><c>true</c> only when the image is explorer.exe.</returns>
	static bool IsWindowsExplorer(IntPtr process)
	{
		var name = new StringBuilder(1024);
		var length = (uint)name.Capacity;

		// A path longer than the 1024-character buffer makes the call fail, and the process then
		// counts as not explorer.exe.
		return Kernel32.QueryFullProcessImageNameW(process, 0, name, ref length) && string.Equals(name.ToString(), AppPaths.ExplorerExe, StringComparison.OrdinalIgnoreCase);
	}

	public void Dispose() => _token.Dispose();

	/// <summary>
	/// Starts <paramref name="commandLine" /> as the user this token belongs to, with that
	/// user's own environment rather than this process's.
	/// </summary>
	/// <returns>The new process — its handle and id.</returns>
	/// <param name="commandLine">Already quoted for a command line.</param>
	/// <param name="directory">The working directory; <c>null</c> for this process's own.</param>
	internal LaunchedProcess Start(string commandLine, string? directory)
	{
		// Passing false builds the user's own environment without inheriting this process's
		// variables.
		if (!Userenv.CreateEnvironmentBlock(out var environment, _token, false))
		{
			throw new Win32Exception();
		}

		try
		{
			var startup = new StartupInfo
			{
				// The interactive desktop.
				Size = Marshal.SizeOf<StartupInfo>(),
				Desktop = @"winsta0\default",
			};

			if (!Advapi32.CreateProcessWithTokenW(_token, 0, null, new StringBuilder(commandLine), CreateUnicodeEnvironment, environment, directory, ref startup, out var info))
			{
				throw new Win32Exception();
			}

			// Only the process handle is kept, and the LaunchedProcess now owns it.
			Kernel32.CloseHandle(info.Thread);

			return new LaunchedProcess(info.Process, info.ProcessId);
		}
		finally
		{
			// The block is freed whether the start succeeded or threw.
			Userenv.DestroyEnvironmentBlock(environment);
		}
	}

	private readonly SafeAccessTokenHandle _token;
}

/// <summary>
/// A process Provenance started and keeps a handle to.
/// </summary>
internal sealed class LaunchedProcess : IDisposable
{
	private IntPtr _handle;

	public LaunchedProcess(IntPtr handle, int id)
	{
		_handle = handle;
		Id = id;
	}

	internal int Id { get; }

	public void Dispose()
	{
		// A second Dispose does nothing, so the handle is never closed twice.
		if (_handle == IntPtr.Zero)
		{
			return;
		}

		Kernel32.CloseHandle(_handle);
		_handle = IntPtr.Zero;
	}
}
