/*
 * Classifies a provider base URL as local when its host is one of three loopback names.
 */
namespace Radar.GenAI;

public static class ProviderSafety
{
    public static bool IsLocalUrl(string? baseUrl)
    {
        // Null, empty or relative URLs fail parsing and count as non-local.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The IPv6 loopback is compared with brackets, as Uri.Host returns it.
        return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || uri.Host == "127.0.0.1"
               || uri.Host == "[::1]";
    }
}
