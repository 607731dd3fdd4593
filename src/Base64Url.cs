using System;

namespace LorreNex.AgentProtocol;

/// <summary>
/// Unpadded base64url, the transport for every binary value in the
/// protocol. Decoding is strict: the only accepted texts are whole blocks
/// and a final partial block of two or three characters, so a value names
/// one byte string.
/// </summary>
public static class Base64Url
{
    /// <summary>Bytes to base64url text without padding.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Base64url text to bytes; throws <see cref="Reason.B64uInvalid"/> on a
    /// character outside the alphabet, an impossible length, or non-canonical
    /// trailing bits.
    /// </summary>
    public static byte[] Decode(string text)
    {
        // An empty text is the one encoding of zero bytes.
        if (text.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // The alphabet is checked first so that '+', '/' and '=' are refused rather than being
        // mapped through by the replacements below.
        foreach (char c in text)
        {
            bool ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';
            if (!ok)
            {
                throw ProtocolException.Because(Reason.B64uInvalid, "character outside the base64url alphabet");
            }
        }

        int remainder = text.Length % 4;
        // One leftover character carries only six bits, less than a byte, so no byte string
        // encodes to it.
        if (remainder == 1)
        {
            throw ProtocolException.Because(Reason.B64uInvalid, "impossible length");
        }

        byte[] bytes;
        try
        {
            // Restores the padding the platform decoder needs: remainder 2 adds "==", 3 adds "=",
            // 0 adds nothing.
            bytes = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - remainder) % 4));
        }
        catch (FormatException)
        {
            throw ProtocolException.Because(Reason.B64uInvalid, "non-canonical trailing bits");
        }

        // Re-encoding must reproduce the input exactly; this rejects texts such as "AB" whose
        // unused low bits are set, which the platform decoder would otherwise accept silently.
        if (!string.Equals(Encode(bytes), text, StringComparison.Ordinal))
        {
            throw ProtocolException.Because(Reason.B64uInvalid, "non-canonical trailing bits");
        }

        return bytes;
    }

    /// <summary>Decode a field that the profile fixes to an exact width.</summary>
    public static byte[] DecodeLength(string text, int length, Reason reason)
    {
        byte[] bytes = Decode(text);
        if (bytes.Length != length)
        {
            throw ProtocolException.Because(reason, $"expected {length} bytes, got {bytes.Length}");
        }
        return bytes;
    }
}
