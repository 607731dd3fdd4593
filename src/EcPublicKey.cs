using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol;

/// <summary>
/// An elliptic-curve P-256 or P-384 public key in the protocol's fixed JWK
/// shape: exactly kty, crv, x, y, coordinates base64url with no padding over
/// the curve's coordinate width. The point is checked against the curve
/// equation on parse.
/// </summary>
public sealed class EcPublicKey
{
    private readonly byte[] _x;
    private readonly byte[] _y;
    private byte[]? _thumbprint;
    private string? _kid;

    private EcPublicKey(Curve curve, byte[] x, byte[] y)
    {
        Curve = curve;
        _x = x;
        _y = y;
    }

    /// <summary>The key's curve.</summary>
    public Curve Curve { get; }

    /// <summary>The x coordinate, big-endian over the coordinate width.</summary>
    public ReadOnlySpan<byte> X => _x;

    /// <summary>The y coordinate, big-endian over the coordinate width.</summary>
    public ReadOnlySpan<byte> Y => _y;

    /// <summary>The RFC 7638 thumbprint, base64url with no padding.</summary>
    public string Kid => _kid ??= Base64Url.Encode(Thumbprint);

    /// <summary>The RFC 7638 thumbprint, the raw 32-byte SHA-256.</summary>
    public ReadOnlySpan<byte> Thumbprint => _thumbprint ??= SHA256.HashData(Encoding.ASCII.GetBytes(ThumbprintInput()));

    /// <summary>
    /// Parse and validate a JWK for this protocol. Anything outside the fixed
    /// shape, or a coordinate the curve equation rejects, throws
    /// <see cref="ProtocolException"/>. Which curves a caller accepts is a
    /// parameter, because it differs per use.
    /// </summary>
    public static EcPublicKey FromJwk(JsonValue jwk, IReadOnlyCollection<Curve> allowed, Reason reason = Reason.JwkInvalid)
    {
        if (jwk is not JsonObject obj)
        {
            throw ProtocolException.Because(reason, "key is not an object");
        }
        // Exactly four members are required, so extra members such as d or alg are refused rather
        // than ignored.
        if (obj.Count != 4 || !obj.Contains("crv") || !obj.Contains("kty") || !obj.Contains("x") || !obj.Contains("y"))
        {
            throw ProtocolException.Because(reason, "key members must be exactly kty, crv, x, y");
        }
        if (obj["kty"] is not JsonString kty || kty.Value != "EC"
            || obj["crv"] is not JsonString crvValue
            || obj["x"] is not JsonString xValue
            || obj["y"] is not JsonString yValue)
        {
            throw ProtocolException.Because(reason, "kty must be EC and crv, x, y strings");
        }
        Curve curve = Curve.FromJwkName(crvValue.Value) ?? throw ProtocolException.Because(reason, "unknown curve");
        if (!allowed.Contains(curve))
        {
            // A caller-chosen reason is kept as is; only the default is narrowed to
            // CurveNotAllowed.
            throw ProtocolException.Because(reason == Reason.JwkInvalid ? Reason.JwkCurveNotAllowed : reason, "curve not allowed here");
        }
        byte[] x = Base64Url.Decode(xValue.Value);
        byte[] y = Base64Url.Decode(yValue.Value);
        return FromCoordinates(curve, x, y, reason);
    }

    /// <summary>
    /// Construct a key from fixed-width coordinates, checking the width, the
    /// coordinate limit, and that the point lies on the curve.
    /// </summary>
    public static EcPublicKey FromCoordinates(Curve curve, ReadOnlySpan<byte> x, ReadOnlySpan<byte> y, Reason reason = Reason.JwkInvalid)
    {
        if (x.Length != curve.Size || y.Length != curve.Size)
        {
            throw ProtocolException.Because(reason, "coordinate width");
        }
        // The width and the limit are checked before the curve equation, so IsOnCurve only sees
        // in-range values of the curve width.
        if (!Curve.BelowLimit(x, curve.PrimeBytes) || !Curve.BelowLimit(y, curve.PrimeBytes))
        {
            throw ProtocolException.Because(reason, "coordinate not below p");
        }
        if (!EcMath.IsOnCurve(curve, Curve.ToInteger(x), Curve.ToInteger(y)))
        {
            throw ProtocolException.Because(reason, "point is not on the curve");
        }
        // The coordinates are copied so that later changes to the caller's buffers cannot alter a
        // key that has already been validated.
        return new EcPublicKey(curve, x.ToArray(), y.ToArray());
    }

    /// <summary>A key from an exported public-only parameter set.</summary>
    public static EcPublicKey FromParameters(ECParameters parameters)
    {
        Curve curve = Curve.FromParameters(parameters);
        // Exported coordinates may lack their leading zero bytes, so they are left-padded to the
        // curve width before validation.
        return FromCoordinates(curve, Pad(parameters.Q.X, curve), Pad(parameters.Q.Y, curve));
    }

    private static byte[] Pad(byte[]? value, Curve curve)
    {
        if (value is null || value.Length > curve.Size)
        {
            throw new CryptographicException("public coordinate missing or wider than the curve");
        }
        byte[] result = new byte[curve.Size];
        value.CopyTo(result, curve.Size - value.Length);
        return result;
    }

    /// <summary>The public-only JWK, in the fixed member order.</summary>
    public JsonObject Jwk() => new()
    {
        ["kty"] = "EC",
        ["crv"] = Curve.Name,
        ["x"] = Base64Url.Encode(_x),
        ["y"] = Base64Url.Encode(_y),
    };

    /// <summary>The RFC 7638 thumbprint input for this curve and point.</summary>
    public string ThumbprintInput() =>
        $"{{\"crv\":\"{Curve.Name}\",\"kty\":\"EC\",\"x\":\"{Base64Url.Encode(_x)}\",\"y\":\"{Base64Url.Encode(_y)}\"}}";

    /// <summary>A platform key for verification or key agreement; public only.</summary>
    public ECParameters ToParameters() => new()
    {
        Curve = Curve.EcCurve,
        Q = new ECPoint { X = (byte[])_x.Clone(), Y = (byte[])_y.Clone() },
    };

    /// <summary>Constant-time comparison of two keys on the same curve.</summary>
    public bool SameKey(EcPublicKey other) =>
        ReferenceEquals(Curve, other.Curve)
        && CryptographicOperations.FixedTimeEquals(_x, other._x)
        && CryptographicOperations.FixedTimeEquals(_y, other._y);

    /// <summary>A short description for diagnostics.</summary>
    public override string ToString() => Curve.Name + " " + Kid;
}
