using System;
using System.Security.Cryptography;

namespace LorreNex.AgentProtocol;

/// <summary>The raw R || S form the compact JWS signature field carries.</summary>
public static class EcdsaRaw
{
    /// <summary>
    /// Verify a raw R || S signature over data the curve's hash covers,
    /// under the reject rules the profile fixes: a wrong-length signature
    /// and an R or S outside [1, n-1] are malformed before the ECDSA math
    /// runs. Throws <see cref="Reason.SigInvalid"/> when the signature does
    /// not verify.
    /// </summary>
    public static void Verify(EcPublicKey key, ReadOnlySpan<byte> data, ReadOnlySpan<byte> raw)
    {
        int width = key.Curve.Size;
        if (raw.Length != 2 * width)
        {
            // The signature length is fixed by the curve: 64 bytes for P-256 and 96 for P-384.
            throw ProtocolException.Because(Reason.SigEncoding, "signature is not raw R || S of the curve width");
        }
        // The R and S ranges are checked before any ECDSA work, so a zero or out-of-range value
        // fails the same way whatever the platform does with it.
        if (!Curve.InOpenRange(raw[..width], key.Curve.OrderBytes) || !Curve.InOpenRange(raw[width..], key.Curve.OrderBytes))
        {
            throw ProtocolException.Because(Reason.SigInvalid, "r or s outside [1, n-1]");
        }

        bool verified;
        try
        {
            using ECDsa ecdsa = ECDsa.Create(key.ToParameters());
            verified = ecdsa.VerifyData(data, raw, key.Curve.Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A platform failure during verification is reported as an invalid signature, the same
            // as a signature that does not match.
            verified = false;
        }

        if (!verified)
        {
            throw ProtocolException.Because(Reason.SigInvalid);
        }
    }
}
