/*
 * Reuses the OpenAI-compatible chat client, pinning the LM Studio provider type whatever the
 * settings say.
 */
using Radar.Domain.Settings;

namespace Radar.GenAI;

public sealed class LmStudioReviewModelClient : OpenAiCompatibleReviewModelClient
{
    public LmStudioReviewModelClient(ReviewModelClientOptions options)
        : base(options, GenAiProviderType.LmStudio)
    {
    }
}
