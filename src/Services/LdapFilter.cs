/*
 * Turns a text search filter into the BER form that LDAP searches carry, and escapes values so
 * user input stays literal. TryEncode wraps a bare filter in parentheses and hands it to Parse, a
 * recursive descent over the text. Parse handles the &, | and ! groups and passes each leaf to
 * Item, which picks the match kind and encodes the value through Unescape. Each parse error is a
 * FormatException whose message TryEncode returns.
 */
using System.Globalization;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Baut Suchfilter für LDAP – das Protokoll kennt dafür nur die
/// BER-Form, keinen Text.
/// </summary>
public static class LdapFilter
{
    /// <summary>
    /// Maskiert einen Attributwert, damit aus Benutzereingabe kein fremder
    /// Filter wird (RFC 4515).
    /// </summary>
    public static string Escape(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // NUL, both parentheses, the asterisk, the backslash and every byte of a multi-byte
            // UTF-8 character become a backslash and two hex digits, so "a*(" becomes "a\2a\28".
            if (b == 0 || b is 0x28 or 0x29 or 0x2A or 0x5C or >= 0x80)
            {
                sb.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append((char)b);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Übersetzt einen Filtertext in die BER-Form. Liefert bei Erfolg null,
    /// sonst die Fehlermeldung.
    /// </summary>
    public static string? TryEncode(string filter, out byte[] encoded)
    {
        encoded = Array.Empty<byte>();
        try
        {
            var text = filter.Trim();
            if (!text.StartsWith('('))
            {
                text = "(" + text + ")";
            }

            var pos = 0;
            encoded = Parse(text, ref pos);
            // The whole text must be consumed, so "(a=1)(b=2)" fails after the first filter.
            return pos == text.Length ? null : "Zeichen nach dem Ende";
        }
        catch (FormatException e)
        {
            return e.Message;
        }
    }

    private static byte[] Parse(string s, ref int pos)
    {
        if (pos >= s.Length || s[pos] != '(')
        {
            throw new FormatException("„(“ erwartet");
        }

        pos++;
        if (pos >= s.Length)
        {
            throw new FormatException("unvollständig");
        }

        byte[] node;
        switch (s[pos])
        {
            case '&':
            case '|':
                var tag = s[pos] == '&' ? (byte)0xA0 : (byte)0xA1;
                pos++;
                var parts = new List<byte[]>();
                // Collects subfilters as long as the next character opens one, and a group with
                // none is rejected.
                while (pos < s.Length && s[pos] == '(')
                {
                    parts.Add(Parse(s, ref pos));
                }

                if (parts.Count == 0)
                {
                    throw new FormatException("leere Verknüpfung");
                }

                node = LdapBer.Seq(tag, parts.ToArray());
                break;
            case '!':
                pos++;
                // Not takes exactly one subfilter.
                node = LdapBer.Seq(0xA2, Parse(s, ref pos));
                break;
            default:
                // A leaf ends at the first ")", so a parenthesis inside a value must be written as
                // \28 or \29.
                var close = s.IndexOf(')', pos);
                if (close < 0)
                {
                    throw new FormatException("„)“ fehlt");
                }

                node = Item(s[pos..close]);
                pos = close;
                break;
        }

        if (pos >= s.Length || s[pos] != ')')
        {
            throw new FormatException("„)“ fehlt");
        }

        pos++;
        return node;
    }

    private static byte[] Item(string item)
    {
        var eq = item.IndexOf('=', StringComparison.Ordinal);
        if (eq <= 0)
        {
            throw new FormatException("„=“ fehlt");
        }

        // The character before "=" picks the match: ">=" maps to greater-or-equal, "<=" to
        // less-or-equal, "~=" to approximate, and anything else to equality.
        var op = item[eq - 1] is '>' or '<' or '~';
        var attr = op ? item[..(eq - 1)] : item[..eq];
        var value = item[(eq + 1)..];

        // Attribute names may hold only ASCII letters, digits, "-", "." and ";".
        if (attr.Length == 0 || attr.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ';')))
        {
            throw new FormatException("ungültiges Attribut „" + attr + "“");
        }

        if (op)
        {
            return LdapBer.Seq(
                item[eq - 1] == '>' ? (byte)0xA5 : item[eq - 1] == '<' ? (byte)0xA6 : (byte)0xA8,
                LdapBer.Str(0x04, attr),
                LdapBer.Bytes(0x04, Unescape(value)));
        }

        // A lone "*" is a presence test, and its content is just the attribute name.
        if (value == "*")
        {
            return LdapBer.Str(0x87, attr);
        }

        if (value.Contains('*', StringComparison.Ordinal))
        {
            var parts = value.Split('*');
            var substrings = new List<byte[]>();
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                {
                    continue;
                }

                // The first piece is the initial part, the last is the final part and the rest are
                // any parts, with empty pieces skipped. For example, "ab*cd*" splits into "ab",
                // "cd" and "", giving ab as initial and cd as any.
                var tag = i == 0 ? (byte)0x80 : i == parts.Length - 1 ? (byte)0x82 : (byte)0x81;
                substrings.Add(LdapBer.Bytes(tag, Unescape(parts[i])));
            }

            return LdapBer.Seq(0xA4, LdapBer.Str(0x04, attr), LdapBer.Seq(0x30, substrings.ToArray()));
        }

        return LdapBer.Seq(0xA3, LdapBer.Str(0x04, attr), LdapBer.Bytes(0x04, Unescape(value)));
    }

    private static byte[] Unescape(string value)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\')
            {
                // A backslash needs two following characters. Convert.ToByte throws
                // FormatException on non-hex digits, which TryEncode also reports.
                if (i + 2 >= value.Length)
                {
                    throw new FormatException("unvollständige Maskierung");
                }

                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
                continue;
            }

            if (value[i] is '(' or ')')
            {
                throw new FormatException("unmaskierte Klammer");
            }

            // Other characters are UTF-8 encoded one at a time, so escaped bytes and literal
            // characters can be mixed in one value.
            bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
        }

        return bytes.ToArray();
    }
}
