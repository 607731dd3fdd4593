using System.Security.Cryptography;

namespace LorreNex.AgentProtocol.Keys;

/// <summary>
/// An agreement key over the platform's ECDiffieHellman: the ephemeral key of
/// <see cref="Jwe.Encrypt"/>, and usable as a caller's long-term key. The private scalar never
/// leaves the platform object.
/// </summary>
public sealed class EcdhAgreementKey : IProtocolAgreementKey, IDisposable
{
    private readonly ECDiffieHellman _ecdh;

    private EcdhAgreementKey(ECDiffieHellman ecdh)
    {
        _ecdh = ecdh;
        PublicKey = EcPublicKey.FromParameters(ecdh.ExportParameters(false));
    }

    /// <inheritdoc />
    public Curve Curve => PublicKey.Curve;

    /// <inheritdoc />
    public EcPublicKey PublicKey { get; }

    /// <summary>A fresh key on <paramref name="curve"/>.</summary>
    public static EcdhAgreementKey Generate(Curve curve) => new(ECDiffieHellman.Create(curve.EcCurve));

    /// <inheritdoc />
    public byte[] DeriveA256GcmKey(EcPublicKey peer, byte[] partyVInfo)
    {
        using ECDiffieHellman peerKey = ECDiffieHellman.Create(peer.ToParameters());
        byte[] z = _ecdh.DeriveRawSecretAgreement(peerKey.PublicKey);
        try
        {
            return ConcatKdf.A256GcmKey(z, partyVInfo);
        }
        finally
        {
            // The shared secret is cleared once the content key is derived from it.
            CryptographicOperations.ZeroMemory(z);
        }
    }

    /// <inheritdoc />
    public void Dispose() => _ecdh.Dispose();
}
