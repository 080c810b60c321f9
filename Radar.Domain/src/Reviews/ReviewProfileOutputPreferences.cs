/*
 * Immutable flags choosing which report sections appear and whether findings are kept concise.
 */
namespace Radar.Domain.Reviews;

public sealed record ReviewProfileOutputPreferences(
    bool IncludeSecuritySection,
    bool IncludePerformanceSection,
    bool IncludeTestCoverageSection,
    bool IncludeArchitectureSection,
    bool PreferConciseFindings);
