/*
 * Declares two enums for sorting feed items by category and badge; each defaults to None.
 */
namespace Provenance.Common.Feeds;

public enum InfoCategory
{
    None,
    Important,
    Maintenance,
    General,
    Events,
    Updates,
}

public enum InfoBadge
{
    None,
    Outage,
    Maintenance,
    Recovery,
    FollowUp,
}
