/*
 * Builds one frozen web-default JSON options instance that every caller shares.
 */
using System.Text.Json;

namespace PoolSync.Protocol;

/// <summary>Shared JSON options — web defaults (camelCase), read-only.</summary>
public static class ApiJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Adds the default resolver, then rejects any later option change.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
