namespace Provenance.Common.Login;

/// <summary>
/// What went wrong logging in, in terms the players need rather than the code that reported
/// it.
///
/// <para>The codes say where the pipeline broke, which is what the log and support need; this
/// carries the kind of failure and the words to show. See <see cref="LoadResult.Codes"/> for
/// which code means what.</para>
/// </summary>
public sealed record AccountFailure(AccountFailureKind Kind, string Text);
