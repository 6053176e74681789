namespace Provenance.Common.Patcher;

/*
 * A local file as the game's logs record a patch replacing or creating it - where the server said it was,
 * and the length and sum of whatever was there then.
 */
public sealed record PatchLine(string Stamp, FileSig Sig, string SlcPath, long SlcLen, string? OlcPath, long OlcLen)
{
	/// <summary>
	/// With no delta, the two delta fields are left off, giving six space-separated fields instead
	/// of eight.
	/// </summary>
	public override string ToString() => string.Concat(
		$"{Stamp} {Sig.Length} {Sig.Sum} {Sig.Md5Word} {SlcPath} {SlcLen}",
		OlcPath == null ? "" : $" {OlcPath} {OlcLen}");
}
