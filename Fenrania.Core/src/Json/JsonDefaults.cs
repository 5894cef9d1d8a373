/*
 * Shared serializer options: indented output, case-insensitive property matching, and enums read
 * and written as their names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrania.Core.Json;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
