using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelvoDor.Core;

/// Percent-encoding for building and re-reading join links by hand.
public static class Links {
    /// What we are willing to leave unencoded anywhere in a link we build. Anything else — including the
    /// percent sign itself — is percent-encoded from its UTF-8 bytes.
    private const string AllowedInQuery = "-._~!$'()*,:;?@/";

    /// <summary>
    /// Only query names and values are encoded; the scheme, host and path are inserted exactly as
    /// given.
    /// </summary>
    public static string Link(string host, string path, IEnumerable<(string Name, string Value)> query, string scheme = "https")
        => $"{scheme}://{host}{path}?" + string.Join("&", query.Select(item => Encoded(item.Name) + "=" + Encoded(item.Value)));

    /// Reverses `Encoded(...)` — a link we were handed may be percent-encoded coming in.
    public static string Decoded(string queryValue) => Uri.UnescapeDataString(queryValue);

    private static string Encoded(string text)
    {
        var builder = new StringBuilder();
        // Encodes UTF-8 bytes, so a non-ASCII character becomes several escapes: "é" gives
        // "%C3%A9".
        foreach (var byteValue in Encoding.UTF8.GetBytes(text))
        {
            // Bytes from 0x80 up cast to non-ASCII chars, which pass neither check and are always
            // escaped.
            var character = (char) byteValue;
            if (char.IsAsciiLetterOrDigit(character) || AllowedInQuery.Contains(character))
            {
                builder.Append(character);
                continue;
            }
            builder.Append('%').Append(byteValue.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
