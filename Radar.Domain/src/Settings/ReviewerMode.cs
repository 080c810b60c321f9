/*
 * Scopes for picking pull requests; AssignedToMe is the default value.
 */
namespace Radar.Domain.Settings;

public enum ReviewerMode
{
    AssignedToMe,
    AssignedToTeam,
    RepositoryScope
}
