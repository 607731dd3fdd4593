namespace LorreNex.AgentProtocol.Keys;

/// <summary>Protocol key purposes (SSB-1 section 2).</summary>
public enum ProtocolKeyUse
{
    /// <summary>Message signing and verification: ES256.</summary>
    Signing,
    /// <summary>Key agreement and key wrap: ECDH-ES+A256KW.</summary>
    Agreement
}

/// <summary>
/// Long-term agreement key. The profile fixes purpose C27 and P-256 only.
/// Private material stays inside: no interface here returns a secret scalar.
/// </summary>
public interface IProtocolAgreementKey
{
    /// <summary>The key's curve; always <see cref="Curve.P256"/>.</summary>
    Curve Curve { get; }

    /// <summary>Public half in protocol JWK form.</summary>
    EcPublicKey PublicKey { get; }

    /// <summary>
    /// Derive the 32-byte key from key agreement with <paramref name="peer"/>
    /// and the party V info <paramref name="partyVInfo"/>. The caller must
    /// have validated the peer JWK first.
    /// </summary>
    byte[] DeriveA256GcmKey(EcPublicKey peer, byte[] partyVInfo);
}

/// <summary>
/// Long-term signing key. The profile fixes purpose C26 and P-256/ES256.
/// Private material stays inside: no interface here returns a secret scalar.
/// </summary>
public interface IProtocolSigningKey
{
    /// <summary>The key's curve; always <see cref="Curve.P256"/>.</summary>
    Curve Curve { get; }

    /// <summary>Public half in protocol JWK form.</summary>
    EcPublicKey PublicKey { get; }

    /// <summary>
    /// Sign <paramref name="data"/> and return the raw signature. Throws
    /// ProtocolException with CodeInvalid for a degenerate r or s; the
    /// caller may retry.
    /// </summary>
    byte[] SignRaw(byte[] data);
}
