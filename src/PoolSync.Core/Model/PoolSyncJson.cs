/*
 * Holds one shared JSON serializer configuration, created once when the type initializes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PoolSync.Core.Model;

public static class PoolSyncJson
{
  public static JsonSerializerOptions Options { get; } = Create();

  private static JsonSerializerOptions Create()
  {
    // Uses camelCase names and enums as strings, and makes deserialization fail on unknown JSON
    // properties.
    var options = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      Converters = { new JsonStringEnumConverter() },
      UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    // Freezes the options against mutation; since no resolver was set, the default one is filled
    // in.
    options.MakeReadOnly(populateMissingResolver: true);

    return options;
  }
}
