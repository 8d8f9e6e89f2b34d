/*
 * Reads bootstrap settings from a JSON file next to the executable and validates them before
 * returning. Load deserializes with the shared launcher options, then throws InvalidDataException
 * if any rule fails, so callers get either a fully valid record or an exception.
 */
using System.Text.Json;
using OpenMU.Launcher.Core.Serialization;

namespace OpenMU.Bootstrap;

internal sealed record BootstrapConfiguration
{
    public required string ProductId { get; init; }
    public required string Channel { get; init; }
    public required string MinimumLauncherReleaseVersion { get; init; }
    public required Uri RemoteFeedBaseUri { get; init; }
    public required string SeedFeedDirectory { get; init; }
    /// <summary>
    /// Defaults to 30 when the file omits it, inside the 10 to 120 seconds Load accepts.
    /// </summary>
    public int HealthTimeoutSeconds { get; init; } = 30;
    public bool AllowDevelopmentFileFeed { get; init; }

    public static BootstrapConfiguration Load()
    {
        var filePath = Path.Combine(AppContext.BaseDirectory, "bootstrap.production.json");
        var configuration = JsonSerializer.Deserialize<BootstrapConfiguration>(File.ReadAllBytes(filePath), LauncherJson.Options)
            ?? throw new InvalidDataException("bootstrap.production.json is empty.");
        // Rules are joined with OR, so one failure rejects the whole record. The feed must use
        // HTTPS, or HTTPS or file when AllowDevelopmentFileFeed is set. The seed directory must be
        // a non-blank relative path.
        if (configuration.ProductId != "openmu-launcher"
            || (configuration.Channel != "stable" && configuration.Channel != "test")
            || (!configuration.AllowDevelopmentFileFeed && configuration.RemoteFeedBaseUri.Scheme != Uri.UriSchemeHttps)
            || (configuration.AllowDevelopmentFileFeed && configuration.RemoteFeedBaseUri.Scheme != Uri.UriSchemeHttps
                && configuration.RemoteFeedBaseUri.Scheme != Uri.UriSchemeFile)
            || !Version.TryParse(configuration.MinimumLauncherReleaseVersion, out _)
            || configuration.HealthTimeoutSeconds is < 10 or > 120
            || string.IsNullOrWhiteSpace(configuration.SeedFeedDirectory)
            || Path.IsPathRooted(configuration.SeedFeedDirectory))
        {
            throw new InvalidDataException("The bootstrap production configuration is invalid.");
        }

        return configuration;
    }
}
