/*
 * Shared serializer options that read and write enum values as their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Stammdaten;

internal static class StammJson
{
    public static readonly JsonSerializerOptions Optionen = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
