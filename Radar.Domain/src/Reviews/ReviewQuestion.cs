
namespace Radar.Domain.Reviews;

/// <summary>
/// Represents a question that can be presented to the user before asking the model.
/// </summary>
/// <param name="Id">The identifier.</param>
/// <param name="Question">The question.</param>
/// <param name="FilePath">The file path.</param>
/// <param name="LineNumber">The line number.</param>
/// <param name="Reason">The reason.</param>
/// <param name="Evidence">The evidence.</param>
public sealed record ReviewQuestion(
    string Id,
    string Question,
    string FilePath,
    int? LineNumber,
    string Reason,
    ReviewFindingEvidence? Evidence = null);
