/*
 * Kinds of generative AI provider; Mock is the default value.
 */
namespace Radar.Domain.Settings;

public enum GenAiProviderType
{
    Mock,
    Ollama,
    OpenAiCompatible,
    LmStudio,
    AzureOpenAi,
    OpenAi,
    Anthropic,
    Custom
}
