using System.Text.Json;

namespace OpenMU.Launcher.Core.Serialization;

/// <summary>
/// One set of options for the settings file, the key file, manifests and their signatures.
/// </summary>
public static class LauncherJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
