/*
 * Lists review profiles, looks one up by id, and returns the default.
 */
namespace Radar.Domain.Reviews;

public interface IReviewProfileCatalog
{
    IReadOnlyList<ReviewProfile> GetProfiles();
    ReviewProfile GetProfile(string id);
    ReviewProfile GetDefaultProfile();
}
