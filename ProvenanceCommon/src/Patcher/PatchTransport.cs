using System.Net;
using System.Net.Sockets;
using Provenance.Common.Install;

namespace Provenance.Common.Patcher;

/// <summary>An open connection to the update server, and the address it was opened on.</summary>
public sealed record PatchConnection(PatchServerLink Link, IPAddress Address);

/// <summary>
/// Opens an update-server connection to the target's pinned address, or to what its host name resolves to.
/// </summary>
public sealed class DirectPatchConnector : IPatchConnector
{
	/* Where an answer for the name comes from. Override it to look names up some other way. */
	internal Func<string, CancellationToken, IPAddress?> Resolve { get; init; } =
		(host, ct) => Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).GetAwaiter()
			.GetResult().FirstOrDefault();

	public static readonly DirectPatchConnector Instance = new DirectPatchConnector();

	public PatchConnection? Open(PatchTarget target, IDisposable? closeFirst, CancellationToken ct)
	{
		// A pinned address skips the lookup entirely.
		IPAddress? address = target.Pinned ?? Resolve(target.Host, ct);

		// An optional target that resolves to IPAddress.Any counts as unavailable. A required one
		// goes on and connects to it.
		if (address == null || (target.Optional && address.Equals(IPAddress.Any)))
		{
			if (!target.Optional)
			{
				throw Shown.Mark(new IOException(
					"Couldn't find PlayOnline's update server. Check your internet connection, then try again."));
			}

			return null;
		}

		// This is disposed only once an address is found, so a failed lookup leaves the previous
		// connection open.
		closeFirst?.Dispose();

		return new PatchConnection(
			PatchServerLink.Connect(new IPEndPoint(address, target.Port), ct),
			address);
	}
}
