/*
 * Fills {key} placeholders in card text from an argument dictionary and formats the values
 * invariantly. An unclosed brace ends substitution and copies the rest as it stands.
 */
using System.Text;

namespace OriginsDeckTracker.Core.Cards;

internal static class CardText
{
    // Each {key} is replaced by the argument stored under that key; unknown keys stay as written.
    public static string? ResolveTokens(
        string? text,
        IReadOnlyDictionary<string, object> args)
    {
        if (text == null)
            return null;
        // Text without a '{' is returned as the same instance, with no copy made.
        if (text.IndexOf('{') < 0)
            return text;

        var output = new StringBuilder(text.Length);
        var position = 0;
        while (position < text.Length)
        {
            var open = text.IndexOf('{', position);
            if (open < 0)
            {
                output.Append(text, position, text.Length - position);
                break;
            }
            var close = text.IndexOf('}', open + 1);
            // A '{' with no later '}' stops substitution, and the remainder, brace included, is
            // copied unchanged.
            if (close < 0)
            {
                output.Append(text, position, text.Length - position);
                break;
            }
            output.Append(text, position, open - position);
            // The key is everything between the first '{' and the next '}', untrimmed, so "{a{b}"
            // looks up "a{b".
            var key = text.Substring(open + 1, close - open - 1);
            // A missing key, or a value of any unsupported type, keeps the whole "{key}" in the
            // output.
            output.Append(ArgumentText(args, key) ?? text.Substring(open, close - open + 1));
            position = close + 1;
        }
        return output.ToString();
    }

    private static string? ArgumentText(IReadOnlyDictionary<string, object> args, string token)
    {
        if (!args.TryGetValue(token, out var value))
            return null;
        // Only string, bool, long and double match, so a boxed int gives null; "R" keeps a
        // double's full round-trip value.
        return value switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            long n => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        };
    }
}
