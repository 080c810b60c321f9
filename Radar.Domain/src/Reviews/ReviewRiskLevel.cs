/*
 * Review risk levels from Unknown, the default, up to Critical.
 */
namespace Radar.Domain.Reviews;

public enum ReviewRiskLevel
{
    Unknown,
    Low,
    Medium,
    High,
    Critical
}
