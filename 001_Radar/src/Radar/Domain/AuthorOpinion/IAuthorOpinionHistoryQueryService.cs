/*
 * Returns history list items that match a filter; the page calls it twice on each load.
 */
namespace Radar.Domain.AuthorOpinion;

public interface IAuthorOpinionHistoryQueryService
{
    Task<IReadOnlyList<AuthorOpinionHistoryListItem>> QueryAsync(
        AuthorOpinionHistoryFilter filter,
        CancellationToken cancellationToken);
}
