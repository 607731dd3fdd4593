/*
 * Builds and reads compact JWS tokens whose header has exactly three members: alg, kid and typ.
 * For signing, SigningInputOf encodes that header and the payload. SignEs then signs the result
 * with an EC key using the alg of the key's curve, and MacHs256 tags it with HMAC-SHA256 instead.
 * Parse only checks structure, header shape and the caller's allowlists, and keeps the signing
 * input as the received text. Callers must then call VerifyEs or VerifyHs256 before trusting the
 * payload.
 */
using System.Security.Cryptography;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

namespace LorreNex.AgentProtocol;

/// <summary>
/// Header and signing input of a compact JWS. The payload is ours, so it is
/// signed over the base64url text exactly as it appears in the token.
/// </summary>
public sealed class Jws
{
    /// <summary>
    /// Parse requires exactly these members, each a string.
    /// </summary>
    private static readonly string[] HeaderMembers = { "alg", "kid", "typ" };

    private readonly byte[] _payload;
    private readonly byte[] _signature;

    /// <summary>
    /// Private, so instances come only from Parse, after its checks.
    /// </summary>
    private Jws(JsonObject header, byte[] payload, byte[] signature, string signingInput)
    {
        Header = header;
        _payload = payload;
        _signature = signature;
        // This is the received text of the first two parts, so verification never depends on
        // re-encoding the header.
        SigningInput = signingInput;
    }

    public JsonObject Header { get; }
    public string Alg => Header.Str("alg");
    public string Kid => Header.Str("kid");
    public string Typ => Header.Str("typ");
    public ReadOnlySpan<byte> Payload => _payload;
    public string SigningInput { get; }

    public static string SignEs(IProtocolSigningKey key, string typ, byte[] payload)
    {
        // The alg comes from the key's curve, so VerifyEs accepts the token only if the verifier
        // uses a key on the same curve.
        var signingInput = SigningInputOf(key.Curve.JwsAlg, key.PublicKey.Kid, typ, payload);
        return signingInput + "." + Base64Url.Encode(key.SignRaw(Bytes.Ascii(signingInput)));
    }

    /// <summary>HMAC-SHA256 over the join with a symmetric key.</summary>
    public static string MacHs256(byte[] macKey, string kid, string typ, byte[] payload)
    {
        var signingInput = SigningInputOf("HS256", kid, typ, payload);
        return signingInput + "." + Base64Url.Encode(HMACSHA256.HashData(macKey, Bytes.Ascii(signingInput)));
    }

    /// <summary>
    /// Members are set in the order alg, kid, typ, and StrictJson fixes the encoded bytes.
    /// </summary>
    private static string SigningInputOf(string alg, string kid, string typ, byte[] payload) =>
        Base64Url.Encode(StrictJson.EncodeUtf8(new JsonObject { ["alg"] = alg, ["kid"] = kid, ["typ"] = typ })) +
        "." + Base64Url.Encode(payload);

    /// <summary>Split, decode, and check the header <i>shape</i>. Says nothing about trust.</summary>
    public static Jws Parse(string compact, IReadOnlyCollection<string> allowedAlgs, IReadOnlyCollection<string> typs)
    {
        var parts = compact.Split('.');
        // Rejects any token without exactly two dots, and also rejects an empty signature, payload
        // or header.
        if (parts.Length != 3 || parts.Any(p => p.Length == 0))
        {
            throw ProtocolException.Because(Reason.CompactMalformed, "JWS must have three non-empty parts");
        }
        var header = StrictJson.DecodeObject(Base64Url.Decode(parts[0]));
        AssertMembers(header, HeaderMembers);
        // A member that is present but holds a number or an object fails here.
        foreach (var member in HeaderMembers)
        {
            if (header[member] is not JsonString)
            {
                throw ProtocolException.Because(Reason.HeaderMember, $"{member} is not a string");
            }
        }
        // Ordinal membership, so an alg differing only in case is refused.
        if (!allowedAlgs.Contains(header.Str("alg"), StringComparer.Ordinal))
        {
            throw ProtocolException.Because(Reason.HeaderAlg, header.Str("alg"));
        }
        if (!typs.Contains(header.Str("typ"), StringComparer.Ordinal))
        {
            throw ProtocolException.Because(Reason.HeaderTyp, header.Str("typ"));
        }
        // Decoding failures inside Base64Url surface as its own exceptions, before any trust
        // decision is made.
        var payload = Base64Url.Decode(parts[1]);
        var signature = Base64Url.Decode(parts[2]);
        return new Jws(header, payload, signature, parts[0] + "." + parts[1]);
    }

    public void VerifyEs(EcPublicKey key)
    {
        // The header alg must be the alg of this key's curve, so a token whose alg names another
        // curve is refused even before the signature check.
        if (Alg != key.Curve.JwsAlg)
        {
            throw ProtocolException.Because(Reason.HeaderAlg, "alg does not match the key curve");
        }
        if (!Bytes.TextEquals(key.Kid, Kid))
        {
            throw ProtocolException.Because(Reason.HeaderKid, "kid is not the expected key");
        }
        // Failure surfaces from EcdsaRaw.Verify, since this method returns nothing.
        EcdsaRaw.Verify(key, Bytes.Ascii(SigningInput), _signature);
    }

    public void VerifyHs256(byte[] macKey, string expectedKid)
    {
        if (Alg != "HS256")
        {
            throw ProtocolException.Because(Reason.HeaderAlg, "");
        }
        if (!Bytes.TextEquals(expectedKid, Kid))
        {
            throw ProtocolException.Because(Reason.HeaderKid, "kid is not the routing id");
        }
        // HMAC-SHA256 output is 32 bytes, so any other length is reported as an encoding fault
        // rather than as a bad MAC.
        if (_signature.Length != 32)
        {
            throw ProtocolException.Because(Reason.SigEncoding, "HS256 tag must be 32 bytes");
        }
        var expected = HMACSHA256.HashData(macKey, Bytes.Ascii(SigningInput));
        // The fixed-time comparison keeps the running time independent of how many leading bytes
        // match.
        if (!CryptographicOperations.FixedTimeEquals(expected, _signature))
        {
            throw ProtocolException.Because(Reason.MacInvalid, "");
        }
    }

    internal static void AssertMembers(JsonObject obj, IReadOnlyCollection<string> members)
    {
        // Passes only when the counts are equal and every listed name is present, so there can be
        // no missing or extra members.
        if (obj.Count != members.Count || members.Any(m => !obj.Contains(m)))
        {
            throw ProtocolException.Because(Reason.HeaderMember, "members must be exactly " + string.Join(", ", members));
        }
    }
}
