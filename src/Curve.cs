using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;

namespace LorreNex.AgentProtocol;

/// <summary>
/// A supported NIST prime curve and the per-curve constants the protocol
/// needs: the point-validation limit p, the public-key width, and how to
/// get from the curve to the platform's signature types. Signature width
/// and hash are tied to the curve and never negotiated.
/// </summary>
public sealed class Curve
{
    /// <summary>P-256. Signature width 32, hash SHA-256, JWS ES256.</summary>
    public static readonly Curve P256 = new(
        "P-256", 32, "ES256", HashAlgorithmName.SHA256,
        ECCurve.NamedCurves.nistP256,
        "1.2.840.10045.3.1.7",
        "ffffffff00000001000000000000000000000000ffffffffffffffffffffffff",
        "ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551",
        "5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b",
        "6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296",
        "4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

    /// <summary>P-384. Signature width 48, hash SHA-384, JWS ES384.</summary>
    public static readonly Curve P384 = new(
        "P-384", 48, "ES384", HashAlgorithmName.SHA384,
        ECCurve.NamedCurves.nistP384,
        "1.3.132.0.34",
        "fffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffeffffffff0000000000000000ffffffff",
        "ffffffffffffffffffffffffffffffffffffffffffffffffc7634d81f4372ddf581a0db248b0a77aecec196accc52973",
        "b3312fa7e23ee7e4988e056be3f82d19181d9c6efe8141120314088f5013875ac656398d8a2ed19d2a85c8edd3ec2aef",
        "aa87ca22be8b05378eb1c71ef320ad746e1d3b628ba79b9859f741e082542a385502f25dbf55296c3a545e3872760ab7",
        "3617de4a96262c6f5d9e98bf9292dc29f8f41dbd289a147ce9da3113b5f0b8c00a60b1ce1d7e819d7a431d7c90ea0e5f");

    private readonly byte[] _primeBytes;
    private readonly byte[] _orderBytes;

    private Curve(string name, int size, string jwsAlg, HashAlgorithmName hash, ECCurve ecCurve,
        string oid, string p, string n, string b, string gx, string gy)
    {
        Name = name;
        Size = size;
        JwsAlg = jwsAlg;
        Hash = hash;
        EcCurve = ecCurve;
        Oid = oid;
        // The hex forms are kept so that range checks can compare fixed-width big-endian bytes
        // directly, with no BigInteger conversion.
        _primeBytes = Convert.FromHexString(p);
        _orderBytes = Convert.FromHexString(n);
        Prime = ToInteger(_primeBytes);
        Order = ToInteger(_orderBytes);
        B = ToInteger(Convert.FromHexString(b));
        Gx = ToInteger(Convert.FromHexString(gx));
        Gy = ToInteger(Convert.FromHexString(gy));
    }

    /// <summary>The JWK crv value.</summary>
    public string Name { get; }

    /// <summary>Public-key coordinate width in octets.</summary>
    public int Size { get; }

    /// <summary>The JWS algorithm that signs with this curve and hash.</summary>
    public string JwsAlg { get; }

    /// <summary>SHA-256 for P-256, SHA-384 for P-384.</summary>
    public HashAlgorithmName Hash { get; }

    /// <summary>The platform curve for this profile.</summary>
    public ECCurve EcCurve { get; }

    /// <summary>The curve's named-curve OID.</summary>
    public string Oid { get; }

    /// <summary>The prime p, the exclusive upper limit of coordinates.</summary>
    public BigInteger Prime { get; }

    /// <summary>The group order n of the base point, the exclusive upper limit of r and s.</summary>
    public BigInteger Order { get; }

    /// <summary>The curve parameter b.</summary>
    public BigInteger B { get; }

    /// <summary>The generator x coordinate.</summary>
    public BigInteger Gx { get; }

    /// <summary>The generator y coordinate.</summary>
    public BigInteger Gy { get; }

    /// <summary>The big-endian prime, for fixed-width comparisons; never shared.</summary>
    public ReadOnlySpan<byte> PrimeBytes => _primeBytes;

    /// <summary>The big-endian group order; never shared.</summary>
    public ReadOnlySpan<byte> OrderBytes => _orderBytes;

    /// <summary>The profile curve behind a JWK crv value, or null.</summary>
    public static Curve? FromJwkName(string name) => name switch
    {
        "P-256" => P256,
        "P-384" => P384,
        _ => null,
    };

    /// <summary>Map the platform's named curve onto a profile curve.</summary>
    public static Curve FromParameters(ECParameters parameters)
    {
        Oid? oid = parameters.Curve.Oid;
        foreach (Curve curve in All)
        {
            // A name match is tried on both the dotted OID and the friendly names, because
            // platforms report the curve in either form.
            if (oid is not null && (oid.Value == curve.Oid || IsFriendlyNameOf(oid.FriendlyName, curve)))
            {
                return curve;
            }
        }
        // Only a curve without any name is told apart by the coordinate width; a curve named
        // otherwise is not a profile curve.
        return (oid?.Value is null && oid?.FriendlyName is null ? parameters.Q.X?.Length ?? 0 : 0) switch
        {
            32 => P256,
            48 => P384,
            _ => throw new CryptographicException("key is not on P-256 or P-384"),
        };
    }

    /// <summary>
    /// Every friendly name not listed for P-256 is checked against the P-384 names, so the list
    /// must cover all aliases the platform may report.
    /// </summary>
    private static bool IsFriendlyNameOf(string? friendlyName, Curve curve) =>
        friendlyName is not null && (curve == P256
            ? friendlyName is "nistP256" or "secp256r1" or "prime256v1" or "ECDSA_P256" or "ECDH_P256"
            : friendlyName is "nistP384" or "secp384r1" or "ECDSA_P384" or "ECDH_P384");

    /// <summary>True when a fixed-width value is in the open range (0, limit).</summary>
    public static bool InOpenRange(ReadOnlySpan<byte> value, ReadOnlySpan<byte> limit) =>
        value.Length == limit.Length
        && value.SequenceCompareTo(limit) < 0
        && value.ContainsAnyExcept((byte)0);

    /// <summary>True when a fixed-width value is below the limit.</summary>
    public static bool BelowLimit(ReadOnlySpan<byte> value, ReadOnlySpan<byte> limit) =>
        value.Length == limit.Length && value.SequenceCompareTo(limit) < 0;

    internal static BigInteger ToInteger(ReadOnlySpan<byte> bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Left-pads with zeros to the coordinate width; for example, the value 1 on P-256 becomes 31
    /// zero bytes followed by 0x01.
    /// </summary>
    internal byte[] ToFixed(BigInteger value)
    {
        byte[] magnitude = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (magnitude.Length > Size)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        byte[] result = new byte[Size];
        magnitude.CopyTo(result, Size - magnitude.Length);
        return result;
    }

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>Both supported curves, P-256 first.</summary>
    public static readonly IReadOnlyList<Curve> All = [P256, P384];
}
