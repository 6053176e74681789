namespace Provenance.Common.Login;

/// <summary>
/// Holds the PlayOnline Viewer's files as the build they were checked as, until disposed; when the build can't be
/// held, <paramref name="problem"/> says why (the seam of <see cref="Patcher.SignedBuilds.Hold"/>).
/// </summary>
internal delegate IDisposable? HoldViewerFiles(string viewerDir, out string? problem);
