using System.Collections;

namespace OriginsDeckTracker.Core.Json;

/// <summary>
/// A JSON object being built: fields keep the order they were added in.
/// </summary>
public sealed class JsonObject : IReadOnlyDictionary<string, object?>
{
    private readonly List<KeyValuePair<string, object?>> _fields = new();

    /// <summary>The fields in the order they were added.</summary>
    public IReadOnlyList<KeyValuePair<string, object?>> Fields => _fields;

    /// <summary>Adds a field and returns this object, so calls chain.</summary>
    public JsonObject Add(string name, object? value)
    {
        _fields.Add(new(name, value));
        return this;
    }

    /// <summary>The field's value, or null when there is no such field.</summary>
    public object? this[string name] => IndexOf(name) is var index and >= 0 ? _fields[index].Value : null;

    public int Count => _fields.Count;
    public IEnumerable<string> Keys => _fields.Select(pair => pair.Key);
    public IEnumerable<object?> Values => _fields.Select(pair => pair.Value);
    public bool ContainsKey(string name) => IndexOf(name) >= 0;

    public bool TryGetValue(string name, out object? value)
    {
        var index = IndexOf(name);
        value = index >= 0 ? _fields[index].Value : null;
        return index >= 0;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private int IndexOf(string name) => _fields.FindIndex(pair => string.Equals(pair.Key, name, StringComparison.Ordinal));
}
