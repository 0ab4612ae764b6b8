using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;

namespace OriginsDeckTracker.Core.Json;

/// <summary>
/// Writes plain values as JSON text: objects (<see cref="JsonObject"/> and dictionaries), lists,
/// strings, numbers, bools and null, nested freely; a value of any other type is not written.
/// </summary>
public static class JsonText
{
    /// <summary>
    /// The JSON text of <paramref name="value"/>; indented two spaces a level, with
    /// <c>"name": value</c>, when <paramref name="indented"/>, else on one line.
    /// </summary>
    public static string Serialize(object? value, bool indented = false)
    {
        var builder = new StringBuilder();
        Write(builder, value, indented, 0);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, object? value, bool indented, int depth)
    {
        switch (value)
        {
            case null: builder.Append("null"); break;
            case string text: WriteString(builder, text); break;
            case bool flag: builder.Append(flag ? "true" : "false"); break;
            case Enum enumValue: WriteString(builder, enumValue.ToString()); break;
            case float number: WriteNumber(builder, number); break;
            case double number: WriteNumber(builder, number); break;
            case IFormattable number when number is sbyte or byte or short or ushort or int or uint or long or ulong or decimal:
                builder.Append(number.ToString(null, CultureInfo.InvariantCulture)); break;
            case IEnumerable<KeyValuePair<string, object?>> map:
                WriteMembers(builder, '{', '}', map.Select(pair => ((string?)pair.Key, pair.Value)), indented, depth); break;
            case IEnumerable items:
                WriteMembers(builder, '[', ']', items.Cast<object?>().Select(item => ((string?)null, item)), indented, depth); break;
        }
    }

    private static void WriteMembers(StringBuilder builder, char open, char close,
        IEnumerable<(string? Name, object? Value)> members, bool indented, int depth)
    {
        builder.Append(open);
        var any = false;
        foreach (var (name, member) in members)
        {
            if (any) builder.Append(',');
            any = true;
            if (indented) builder.Append('\n').Append(' ', (depth + 1) * 2);
            if (name is not null)
            {
                WriteString(builder, name);
                builder.Append(indented ? ": " : ":");
            }
            Write(builder, member, indented, depth + 1);
        }
        if (any && indented) builder.Append('\n').Append(' ', depth * 2);
        builder.Append(close);
    }

    // Non-finite numbers have no JSON form and are written as null.
    private static void WriteNumber(StringBuilder builder, double number)
        => builder.Append(double.IsFinite(number) ? number.ToString("R", CultureInfo.InvariantCulture) : "null");

    private static void WriteString(StringBuilder builder, string text)
        => builder.Append('"').Append(JavaScriptEncoder.UnsafeRelaxedJsonEscaping.Encode(text)).Append('"');
}
