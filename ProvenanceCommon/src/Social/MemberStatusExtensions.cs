/*
 * Converts a MemberStatus to a PolStatus: Away and Busy carry over, and any other status becomes
 * Online.
 */
namespace Provenance.Common.Social;

public static class MemberStatusExtensions
{
    public static PolStatus ToPolStatus(this MemberStatus status) => status switch
    {
        MemberStatus.Away => PolStatus.Away, MemberStatus.Busy => PolStatus.Busy,
        _ => PolStatus.Online,
    };
}
