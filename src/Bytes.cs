using System;
using System.Security.Cryptography;
using System.Text;

namespace LorreNex.AgentProtocol;

/// <summary>Byte helpers shared by the protocol.</summary>
static class Bytes
{
    /// <summary>Text of bytes read one character per byte (Latin-1).</summary>
    public static string AsText(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    /// <summary>One byte per character of a text (Latin-1).</summary>
    public static byte[] Ascii(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>UTF-8 of a string.</summary>
    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>UTF-8 length of a string.</summary>
    public static int Utf8Length(string text) => Encoding.UTF8.GetByteCount(text);

    /// <summary>Compare two values byte for byte in constant time.</summary>
    public static bool TextEquals(string expected, string actual) =>
        CryptographicOperations.FixedTimeEquals(Utf8(expected), Utf8(actual));

    /// <summary>SHA-256 of bytes, rendered base64url.</summary>
    public static string Hash(ReadOnlySpan<byte> bytes) => Base64Url.Encode(SHA256.HashData(bytes));
}
