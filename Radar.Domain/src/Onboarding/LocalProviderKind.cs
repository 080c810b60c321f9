/*
 * Lists the two kinds of local model provider.
 */
namespace Radar.Domain.Onboarding;

public enum LocalProviderKind
{
    LmStudio,
    Ollama
}
