namespace Radar.App.Services;

public interface IFeatureFlags
{
    bool AuthorOpinions { get; }

    bool GitHub { get; }

    bool CommentPosting { get; }
}

/// <summary>
/// Reads the feature switches from the "Features" section of the app's configuration.
/// </summary>
public sealed class ConfigurationFeatureFlags(IConfiguration configuration) : IFeatureFlags
{
    public bool AuthorOpinions => configuration.GetValue("Features:AuthorOpinions", true);

    public bool GitHub => configuration.GetValue("Features:GitHub", true);

    public bool CommentPosting => configuration.GetValue("Features:CommentPosting", true);
}
