/*
 * Encodes and decodes BER tag-length-value elements for LDAP messages. Tlv builds one element with
 * a definite length, and Seq, Int, Str and Bytes wrap their content through it. Read, Children and
 * ToInt take elements apart, and ReadMessageAsync pulls one whole message off a stream. Tags are
 * always a single byte. Lengths use the short form below 128 and otherwise the long form with up
 * to four length bytes.
 */
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Einfache BER-Kodierung und -Dekodierung für LDAP-Nachrichten.
/// </summary>
public static class LdapBer
{
    // ------------------------------------------------------------------
    // Aufbau der Anfrage
    // ------------------------------------------------------------------

    /// <summary>
    /// Baut ein Element aus Kennung, Länge und Inhalt.
    /// </summary>
    public static byte[] Tlv(byte tag, ReadOnlySpan<byte> content)
    {
        var length = content.Length;
        byte[] header;
        // The short form stores the length in one byte. The long form writes 0x80 plus the count
        // of big-endian length bytes: 300 content bytes give the header tag, 0x82, 0x01, 0x2C.
        if (length < 128)
        {
            header = new[] { tag, (byte)length };
        }
        else
        {
            var bytes = new List<byte>();
            for (var rest = length; rest > 0; rest >>= 8)
            {
                bytes.Insert(0, (byte)(rest & 0xFF));
            }

            header = new byte[2 + bytes.Count];
            int pos = 0;
            header[pos++] = tag;
            header[pos++] = (byte)(0x80 | bytes.Count);
            bytes.CopyTo(header.AsSpan(pos));
            pos += bytes.Count;
        }

        var result = new byte[header.Length + content.Length];
                int cursor = 0;
        header.AsSpan().CopyTo(result.AsSpan(cursor));
        cursor += header.Length;
        content.CopyTo(result.AsSpan(cursor));
        cursor += content.Length;
        return result;
    }

    public static byte[] Seq(byte tag, params byte[][] parts)
    {
        // Concatenates the already encoded children and wraps them as the content of one
        // constructed element.
        return Tlv(tag, parts.SelectMany(p => p).ToArray());
    }

    public static byte[] Int(byte tag, long value)
    {
        var bytes = new List<byte>();
        // Emits two's-complement bytes from the low end. The arithmetic shift makes the remainder
        // settle at 0 for positive and -1 for negative values, which ends the loop.
        do
        {
            bytes.Insert(0, (byte)(value & 0xFF));
            value >>= 8;
        }
        while (value != 0 && value != -1);

        // Vorzeichen erhalten
        if (value == 0 && (bytes[0] & 0x80) != 0)
        {
            bytes.Insert(0, 0);
        }
        else if (value == -1 && (bytes[0] & 0x80) == 0)
        {
            bytes.Insert(0, 0xFF);
        }

        return Tlv(tag, bytes.ToArray());
    }

    public static byte[] Str(byte tag, string text)
    {
        return Tlv(tag, Encoding.UTF8.GetBytes(text));
    }

    public static byte[] Bytes(byte tag, byte[] data)
    {
        return Tlv(tag, data);
    }

    // ------------------------------------------------------------------
    // Lesen einer Antwort
    // ------------------------------------------------------------------

    /// <summary>Liest ein einfaches BER-Element aus einem Speicherbereich.</summary>
    public static (byte Tag, byte[] Content, int Next) Read(byte[] data, int pos)
    {
        // Returns the tag, a copy of the content and the offset just past the element. The first
        // byte is taken as the whole tag.
        if (pos + 2 > data.Length)
        {
            throw new FormatException("LDAP: abgeschnitten");
        }

        var tag = data[pos];
        int length = data[pos + 1];
        pos += 2;

        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count > 4 || count == 0 || pos + count > data.Length)
            {
                throw new FormatException("LDAP: ungültige Länge");
            }

            length = 0;
            for (var i = 0; i < count; i++)
            {
                length = (length << 8) | data[pos + i];
            }

            pos += count;
        }

        // A four-byte length with its top bit set shifts into a negative int, which is rejected
        // here along with lengths running past the buffer end.
        if (length < 0 || pos + length > data.Length)
        {
            throw new FormatException("LDAP: abgeschnitten");
        }

        return (tag, data[pos..(pos + length)], pos + length);
    }

    /// <summary>Zerlegt den Inhalt einer Reihe in Einzelteile.</summary>
    public static List<(byte Tag, byte[] Content)> Children(byte[] content)
    {
        var result = new List<(byte, byte[])>();
        var pos = 0;
        while (pos < content.Length)
        {
            // Each element's end offset is the start of the next, and a child overrunning the
            // content makes Read throw.
            var (tag, value, next) = Read(content, pos);
            result.Add((tag, value));
            pos = next;
        }

        return result;
    }

    public static long ToInt(byte[] content)
    {
        // Starting at -1 when the top bit is set sign-extends the value: 0xFF 0x7F gives -1, then
        // -1 again, then -129.
        long value = content.Length > 0 && (content[0] & 0x80) != 0 ? -1 : 0;
        foreach (var b in content)
        {
            value = (value << 8) | b;
        }

        return value;
    }

    /// <summary>Liest eine vollständige Nachricht vom Server.</summary>
    public static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[2];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends early, so a partial
        // message is never returned. Only 0x30, the SEQUENCE every LDAP message is, is accepted as
        // the first byte.
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        if (header[0] != 0x30)
        {
            throw new FormatException("LDAP: unerwartete Antwort");
        }

        int length = header[1];
        var lengthBytes = Array.Empty<byte>();
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count > 4 || count == 0)
            {
                throw new FormatException("LDAP: ungültige Länge");
            }

            lengthBytes = new byte[count];
            await stream.ReadExactlyAsync(lengthBytes, token).ConfigureAwait(false);
            length = 0;
            foreach (var b in lengthBytes)
            {
                length = (length << 8) | b;
            }
        }

        // Bounds the body allocation at 4 MiB before anything is read into it.
        if (length < 0 || length > 4 * 1024 * 1024)
        {
            throw new FormatException("LDAP: Antwort zu groß");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);

        // Reassembles header, length bytes and body, so Read at offset 0 of the result yields the
        // message content.
        var result = new byte[2 + lengthBytes.Length + body.Length];
                int cursor = 0;
        Array.Copy(header, 0, result, cursor, header.Length);
        cursor += header.Length;
        Array.Copy(lengthBytes, 0, result, cursor, lengthBytes.Length);
        cursor += lengthBytes.Length;
        Array.Copy(body, 0, result, cursor, body.Length);
        cursor += body.Length;
        return result;
    }
}
