using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace LorreNex.AgentProtocol;

/// <summary>
/// The single-step Concat KDF of RFC 7518 section 4.6.2 with SHA-256, in the
/// form ECDH-ES uses to turn a shared Z into a content-encryption key. The
/// recipient's JWK SHA-256 thumbprint is PartyVInfo, and SuppPubInfo carries
/// the 256-bit key length, so for A256GCM the derived key is
/// SHA-256(0x00000001 || Z || OtherInfo) with OtherInfo =
/// AlgorithmID || PartyUInfo || PartyVInfo || SuppPubInfo, each length
/// prefixed; PartyUInfo is empty (no apu).
/// </summary>
public static class ConcatKdf
{
    /// <summary>enc is fixed; there is no negotiation.</summary>
    public const string Enc = "A256GCM";

    /// <summary>The derived key length in bits.</summary>
    public const int KeyBits = 256;

    /// <summary>The reps=1 counter prefix, identical for every derived key.</summary>
    public static byte[] CounterOne => [0x00, 0x00, 0x00, 0x01];

    /// <summary>
    /// OtherInfo bytes for the fixed profile: length-prefixed enc, empty
    /// apu, length-prefixed recipient thumbprint, key bit length.
    /// </summary>
    public static byte[] OtherInfo(ReadOnlySpan<byte> partyVInfo)
    {
        // Only a SHA-256 thumbprint is a valid PartyVInfo here, so any other width is refused
        // before the buffer is sized.
        if (partyVInfo.Length != 32)
        {
            throw new ArgumentException("PartyVInfo is the 32-byte recipient key thumbprint", nameof(partyVInfo));
        }

        byte[] enc = Encoding.ASCII.GetBytes(Enc);
        // The layout is length, enc, a zero length for the empty apu, length, thumbprint, key
        // bits; for A256GCM that is 4+7+4+4+32+4 = 55 bytes.
        byte[] info = new byte[4 + enc.Length + 4 + 4 + partyVInfo.Length + 4];
        Span<byte> span = info.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)enc.Length);
        enc.CopyTo(span[4..]);
        int offset = 4 + enc.Length;
        // The apu is absent, so its field is a zero length with no bytes after it.
        BinaryPrimitives.WriteUInt32BigEndian(span[offset..], 0);
        offset += 4;
        BinaryPrimitives.WriteUInt32BigEndian(span[offset..], (uint)partyVInfo.Length);
        offset += 4;
        partyVInfo.CopyTo(span[offset..]);
        offset += partyVInfo.Length;
        BinaryPrimitives.WriteUInt32BigEndian(span[offset..], KeyBits);
        return info;
    }

    /// <summary>The A256GCM content-encryption key for shared Z and PartyVInfo.</summary>
    public static byte[] A256GcmKey(ReadOnlySpan<byte> z, ReadOnlySpan<byte> partyVInfo)
    {
        byte[] otherInfo = OtherInfo(partyVInfo);
        // A single hash round is enough, because 256 key bits equal one SHA-256 output.
        byte[] input = new byte[4 + z.Length + otherInfo.Length];
        CounterOne.CopyTo(input, 0);
        z.CopyTo(input.AsSpan(4));
        otherInfo.CopyTo(input, 4 + z.Length);
        return SHA256.HashData(input);
    }
}
