namespace Provenance.Wpf.Services;

/// <summary>An update package that <see cref="ChannelSource"/> won't keep, with the reason as its message.</summary>
internal sealed class ReleaseRefusedException(string reason) : Exception(reason);
