namespace OriginsDeckTracker.Core.Json;

/// <summary>
/// Typed reads of one field of a plain JSON object (as <see cref="JsonRead"/> gives it, or a
/// live payload): null when the field is missing or holds a value of another kind.
/// </summary>
public static class JsonValue
{
    public static string? String(IReadOnlyDictionary<string, object?> map, string name) => AsString(Field(map, name));

    public static int? Int(IReadOnlyDictionary<string, object?> map, string name) => AsInt(Field(map, name));

    public static bool? Bool(IReadOnlyDictionary<string, object?> map, string name) => Field(map, name) as bool?;

    public static IReadOnlyDictionary<string, object?>? Object(IReadOnlyDictionary<string, object?> map, string name)
        => Field(map, name) as IReadOnlyDictionary<string, object?>;

    public static IReadOnlyList<object?>? Array(IReadOnlyDictionary<string, object?> map, string name)
        => Field(map, name) as IReadOnlyList<object?>;

    public static string? AsString(object? value) => value as string;

    public static int? AsInt(object? value) => value switch
    {
        int number => number,
        long number when number is >= int.MinValue and <= int.MaxValue => (int)number,
        _ => null
    };

    private static object? Field(IReadOnlyDictionary<string, object?> map, string name)
        => map.TryGetValue(name, out var value) ? value : null;
}
