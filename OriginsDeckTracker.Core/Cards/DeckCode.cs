/*
 * Builds and checks shareable deck codes, which are the prefix, base64 of an ASCII payload
 * "v1|key|key…", a colon, and eight hex characters of its SHA-256. Encode drops blank keys,
 * removes duplicates and sorts the rest ordinally, so any ordering of the same set yields the same
 * code. TryDecode reverses this. It accepts URL-safe base64 with or without padding and a checksum
 * in any letter case, and fills error whenever it returns false.
 */
using System.Security.Cryptography;
using System.Text;

namespace OriginsDeckTracker.Core.Cards;

public static class DeckCode
{
    public const string Prefix = "KGBLDC";
    public const string Version = "v1";

    public static string Encode(IEnumerable<string> baseKeys)
    {
        // Ordinal sorting keeps the order the same across cultures.
        var sortedKeys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var key in baseKeys)
        {
            if (!string.IsNullOrWhiteSpace(key))
                sortedKeys.Add(key);
        }

        // With no keys the payload is "v1|", which TryDecode reads back as an empty deck.
        var payload = Version + "|" + string.Join("|", sortedKeys);
        var payloadBytes = Encoding.ASCII.GetBytes(payload);

        // Standard base64 uses '+', '/' and '=' padding and never contains ':', so the last colon
        // always separates the checksum.
        return Prefix + Convert.ToBase64String(payloadBytes) + ":" + Checksum(payloadBytes);
    }

    public static bool TryDecode(string code, out IReadOnlyList<string> baseKeys, out string? error)
    {
        baseKeys = Array.Empty<string>();
        error = null;
        if (string.IsNullOrWhiteSpace(code))
        {
            error = "the code is empty";
            return false;
        }

        var trimmed = code.Trim();
        if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "the code does not start with KGBLDC";
            return false;
        }

        var colon = trimmed.LastIndexOf(':');
        // Rejects a colon that is missing, one that sits right after the prefix (leaving an empty
        // payload), or one that ends the string.
        if (colon <= Prefix.Length || colon == trimmed.Length - 1)
        {
            error = "the code has no checksum";
            return false;
        }

        var payloadText = trimmed[Prefix.Length..colon];
        var checksumText = trimmed[(colon + 1)..];

        byte[] payloadBytes;
        try
        {
            // Maps the URL-safe alphabet back and restores missing padding; a length remainder of
            // 1 is left alone and fails as not base64.
            var normalized = payloadText.Replace('-', '+').Replace('_', '/');
            var remainder = normalized.Length % 4;
            if (remainder == 2) normalized += "==";
            else if (remainder == 3) normalized += "=";
            payloadBytes = Convert.FromBase64String(normalized);
        }
        catch (FormatException)
        {
            error = "the payload is not base64";
            return false;
        }

        // The hash is taken over the decoded bytes, so the alphabet or padding used in the text
        // does not change the result.
        if (!string.Equals(Checksum(payloadBytes), checksumText, StringComparison.OrdinalIgnoreCase))
        {
            error = "the checksum does not match the payload";
            return false;
        }

        var fields = Encoding.ASCII.GetString(payloadBytes).Split('|');
        // Anything before the first '|' other than exactly "v1" is rejected.
        if (fields.Length < 2 || fields[0] != Version)
        {
            error = "the payload is not v1";
            return false;
        }

        // An empty deck is encoded as the version and one empty field.
        if (fields.Length == 2 && fields[1].Length == 0)
        {
            return true;
        }

        var keys = new List<string>(fields.Length - 1);
        // Keys come back in payload order, and an empty field anywhere, for example from
        // "v1|a||b", fails the whole decode.
        for (var i = 1; i < fields.Length; i++)
        {
            if (fields[i].Length == 0)
            {
                error = "the payload has an empty card key";
                return false;
            }
            keys.Add(fields[i]);
        }

        baseKeys = keys;
        return true;
    }

    /// <summary>
    /// Eight hex characters cover the first four bytes of the hash.
    /// </summary>
    private static string Checksum(byte[] payload) =>
        Convert.ToHexString(SHA256.HashData(payload))[..8].ToLowerInvariant();
}
