using System.Text.Json;

namespace OriginsDeckTracker.Core.Json;

/// <summary>
/// Reads JSON into plain values: ordinal <c>Dictionary&lt;string, object?&gt;</c> for objects,
/// <c>List&lt;object?&gt;</c> for arrays, <c>long</c> for integers (else <c>double</c>), bools,
/// strings and null.
/// </summary>
public static class JsonRead
{
    /// <summary>True when <paramref name="text"/> parses as a JSON object, with its fields.</summary>
    public static bool TryParseLine(string text, out Dictionary<string, object?> fields)
    {
        fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (ToValue(document.RootElement) is not Dictionary<string, object?> map) return false;
            fields = map;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The plain value of one JSON element.</summary>
    public static object? ToValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject()) map[property.Name] = ToValue(property.Value);
                return map;
            case JsonValueKind.Array:
                var list = new List<object?>(element.GetArrayLength());
                foreach (var item in element.EnumerateArray()) list.Add(ToValue(item));
                return list;
            case JsonValueKind.String: return element.GetString();
            case JsonValueKind.Number: return element.TryGetInt64(out var integer) ? (object)integer : element.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }
}
