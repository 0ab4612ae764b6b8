using System.Collections;

namespace OriginsDeckTracker.Core.Json;

/// <summary>
/// A JSON object being built: fields keep the order they were added in, and
/// adding a name again replaces its value in place.
/// </summary>
public sealed class JsonObject : IReadOnlyDictionary<string, object?>
{
    private readonly List<KeyValuePair<string, object?>> fields = new();

    /// <summary>The fields in the order they were added.</summary>
    public IReadOnlyList<KeyValuePair<string, object?>> Fields => fields;

    /// <summary>Adds or replaces a field and returns this object, so calls chain.</summary>
    public JsonObject Add(string name, object? value)
    {
        var index = IndexOf(name);
        if (index >= 0) fields[index] = new(name, value);
        else fields.Add(new(name, value));
        return this;
    }

    /// <summary>The field's value, or null when there is no such field.</summary>
    public object? this[string name] => IndexOf(name) is var index and >= 0 ? fields[index].Value : null;

    public int Count => fields.Count;
    public IEnumerable<string> Keys => fields.Select(pair => pair.Key);
    public IEnumerable<object?> Values => fields.Select(pair => pair.Value);
    public bool ContainsKey(string name) => IndexOf(name) >= 0;

    public bool TryGetValue(string name, out object? value)
    {
        var index = IndexOf(name);
        value = index >= 0 ? fields[index].Value : null;
        return index >= 0;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private int IndexOf(string name) => fields.FindIndex(pair => string.Equals(pair.Key, name, StringComparison.Ordinal));
}
