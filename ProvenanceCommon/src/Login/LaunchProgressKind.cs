namespace Provenance.Common.Login;

/// <summary>What a <see cref="LaunchProgress"/> message is: a step on the way, or how the launch ended.</summary>
public enum LaunchProgressKind
{
    Progress,
    Notice,
    Failed,
    Stopped,
}
