/*
 * Encrypts and decrypts compact JWE tokens using ECDH-ES key agreement and AES-256-GCM. Encrypt
 * creates a fresh ephemeral key and a random IV. EncryptWith writes a header with the ephemeral
 * public key and the recipient kid, derives the content key from the agreement and the recipient's
 * thumbprint, and seals the plaintext with the ASCII header segment as associated data. Decrypt
 * reverses these steps: it checks the five-part layout and the exact header members, finds the
 * recipient key by kid, parses epk on that key's curve, derives the same content key and opens the
 * ciphertext. The content key is zeroed after use on both paths.
 */
using System.Security.Cryptography;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

namespace LorreNex.AgentProtocol;

/// <summary>An opened JWE: the recipient header kid and the plaintext (LAD-003).</summary>
public sealed record DecryptedJwe(string Kid, byte[] Plaintext);

/// <summary>
/// ECDH-ES + A256GCM compact encryption. No X.509 in the protocol, so the
/// header carries the ephemeral key as a raw JWK. APV is the recipient key
/// thumbprint, bound into the derivation (LAD-003).
/// </summary>
public static class Jwe
{
    /// <summary>
    /// GCM nonce length. Both EncryptWith and Decrypt enforce it.
    /// </summary>
    public const int IvBytes = 12;
    /// <summary>
    /// GCM tag length, used both to build AesGcm and to check decoded tags.
    /// </summary>
    public const int TagBytes = 16;

    /// <summary>Encrypt to a recipient public key with a fresh ephemeral key.</summary>
    public static string Encrypt(EcPublicKey recipient, string typ, byte[] plaintext)
    {
        // The ephemeral private key is disposed when Encrypt returns. Only its public JWK leaves
        // in the header.
        using var ephemeral = EcdhAgreementKey.Generate(recipient.Curve);
        return EncryptWith(recipient, typ, plaintext, ephemeral, RandomNumberGenerator.GetBytes(IvBytes));
    }

    /// <summary>
    /// Internal so callers can supply a fixed ephemeral key and IV, which makes the output
    /// repeatable.
    /// </summary>
    internal static string EncryptWith(EcPublicKey recipient, string typ, byte[] plaintext, IProtocolAgreementKey ephemeral, byte[] iv)
    {
        // Curves are compared by reference, so the ephemeral key and the recipient must hold the
        // same curve instance, not just equal values.
        if (!ReferenceEquals(ephemeral.Curve, recipient.Curve) || iv.Length != IvBytes)
        {
            throw new ArgumentException("ephemeral key must be on the recipient curve and the IV 12 bytes");
        }
        // The header's apv carries the kid text, while the key derivation below receives the
        // thumbprint bytes. Decrypt checks that apv equals kid.
        var kid = recipient.Kid;
        var headerSegment = Base64Url.Encode(StrictJson.EncodeUtf8(new JsonObject
        {
            ["alg"] = "ECDH-ES",
            ["enc"] = "A256GCM",
            ["epk"] = ephemeral.PublicKey.Jwk(),
            ["kid"] = kid,
            ["apv"] = kid,
            ["typ"] = typ,
        }));
        // Decrypt passes the recipient's own public-key thumbprint at this point, so both sides
        // feed the same bytes into the derivation.
        var cek = ephemeral.DeriveA256GcmKey(recipient, recipient.Thumbprint.ToArray());
        // GCM does not change the length, so the ciphertext is exactly as long as the plaintext.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        using (var gcm = new AesGcm(cek, TagBytes))
        {
            // The associated data is the ASCII of the encoded header, so changing any header
            // character makes the tag check fail.
            gcm.Encrypt(iv, plaintext, ciphertext, tag, Bytes.Ascii(headerSegment));
        }
        CryptographicOperations.ZeroMemory(cek);
        // The empty part between the two dots is the encrypted-key slot, which direct ECDH-ES
        // leaves empty.
        return headerSegment + ".." + Base64Url.Encode(iv) + "." + Base64Url.Encode(ciphertext) + "." + Base64Url.Encode(tag);
    }

    public static DecryptedJwe Decrypt(string compact, string typ, IReadOnlyDictionary<string, IProtocolAgreementKey> recipientKeys)
    {
        var parts = compact.Split('.');
        // Split keeps empty entries, so five parts means exactly four dots.
        if (parts.Length != 5)
        {
            throw ProtocolException.Because(Reason.CompactMalformed, "JWE must have five parts");
        }
        if (parts[1].Length != 0)
        {
            throw ProtocolException.Because(Reason.JweEncryptedKey, "ECDH-ES direct has no encrypted key");
        }
        if (parts[0].Length == 0 || parts[2].Length == 0 || parts[3].Length == 0 || parts[4].Length == 0)
        {
            throw ProtocolException.Because(Reason.CompactMalformed, "empty JWE part");
        }
        // Jws.AssertMembers requires the member count to match and every listed name to be
        // present, so any extra header member is rejected.
        var header = StrictJson.DecodeObject(Base64Url.Decode(parts[0]));
        Jws.AssertMembers(header, HeaderMembers);
        // epk is left out here because it is a JWK object, which FromJwk parses below.
        foreach (var required in new[] { "alg", "enc", "kid", "apv", "typ" })
        {
            if (header[required] is not JsonString)
            {
                throw ProtocolException.Because(Reason.HeaderMember, $"{required} is not a string");
            }
        }
        if (header.Str("alg") != "ECDH-ES")
        {
            throw ProtocolException.Because(Reason.HeaderAlg, header.Str("alg"));
        }
        if (header.Str("enc") != "A256GCM")
        {
            throw ProtocolException.Because(Reason.HeaderEnc, header.Str("enc"));
        }
        // The caller fixes the expected typ, so a token made for one message type cannot be opened
        // as another.
        if (header.Str("typ") != typ)
        {
            throw ProtocolException.Because(Reason.HeaderTyp, header.Str("typ"));
        }
        var kid = header.Str("kid");
        if (header.Str("apv") != kid)
        {
            throw ProtocolException.Because(Reason.ApvMismatch, "");
        }
        // The kid picks the decryption key. A kid that is not in recipientKeys is rejected before
        // any cryptographic work.
        if (!recipientKeys.TryGetValue(kid, out var recipient))
        {
            throw ProtocolException.Because(Reason.KeyUnknown, "not one of the receiver's encryption keys");
        }
        // Only the recipient key's curve is allowed for epk, so a point on any other curve fails
        // with EpkInvalid.
        var ephemeral = EcPublicKey.FromJwk(header["epk"], [recipient.Curve], Reason.EpkInvalid);
        var iv = Base64Url.Decode(parts[2]);
        var ciphertext = Base64Url.Decode(parts[3]);
        var tag = Base64Url.Decode(parts[4]);
        if (iv.Length != IvBytes)
        {
            throw ProtocolException.Because(Reason.JweIv, "");
        }
        if (tag.Length != TagBytes)
        {
            throw ProtocolException.Because(Reason.JweTag, "");
        }
        byte[] cek;
        try
        {
            // An agreement failure is reported as DecryptFailed, the same reason as a bad tag
            // below.
            cek = recipient.DeriveA256GcmKey(ephemeral, recipient.PublicKey.Thumbprint.ToArray());
        }
        catch (CryptographicException ex)
        {
            throw ProtocolException.Because(Reason.DecryptFailed, $"ECDH failed: {ex.Message}");
        }
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(cek, TagBytes);
            // The associated data is the header text exactly as received, not a re-encoding of it,
            // which matches what the sender authenticated.
            gcm.Decrypt(iv, ciphertext, tag, plaintext, Bytes.Ascii(parts[0]));
        }
        catch (CryptographicException)
        {
            throw ProtocolException.Because(Reason.DecryptFailed, "");
        }
        finally
        {
            // Runs on both success and failure, so the content key never outlives this call.
            CryptographicOperations.ZeroMemory(cek);
        }
        return new DecryptedJwe(kid, plaintext);
    }

    private static readonly string[] HeaderMembers = { "alg", "enc", "epk", "kid", "apv", "typ" };
}
