/*
 * Shared JSON settings: web defaults (camelCase, case-insensitive reads), indented output.
 */
using System.Text.Json;

namespace OpenMU.Launcher.Core.Serialization;

public static class LauncherJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
