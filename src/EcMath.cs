/*
 * Checks points against the curve equation, with a fixed at -3, and multiplies points in affine
 * coordinates modulo the curve prime. Multiply walks the scalar bits by double-and-add through
 * Add, where null stands for the point at infinity.
 */
using System.Numerics;

namespace LorreNex.AgentProtocol;

/// <summary>
/// Affine short-Weierstrass arithmetic over the prime field p, used to
/// check points against the curve equation and to multiply points.
/// </summary>
public static class EcMath
{
    /// <summary>y² = x³ - 3x + b over the curve's field.</summary>
    public static bool IsOnCurve(Curve curve, BigInteger x, BigInteger y)
    {
        BigInteger p = curve.Prime;
        // Out-of-range coordinates are rejected, not reduced.
        if (x.Sign < 0 || y.Sign < 0 || x >= p || y >= p)
        {
            return false;
        }
        BigInteger left = BigInteger.ModPow(y, 2, p);
        // The subtraction can go negative; Mod returns it to [0, p).
        BigInteger right = Mod(BigInteger.ModPow(x, 3, p) - 3 * x + curve.B, p);
        return left == right;
    }

    /// <summary>k·G, or null for the point at infinity.</summary>
    public static (BigInteger X, BigInteger Y)? MultiplyBase(Curve curve, BigInteger k) =>
        Multiply(curve, (curve.Gx, curve.Gy), k);

    /// <summary>k·point by double-and-add, or null for the point at infinity.</summary>
    public static (BigInteger X, BigInteger Y)? Multiply(Curve curve, (BigInteger X, BigInteger Y) point, BigInteger k)
    {
        (BigInteger X, BigInteger Y)? result = null;
        (BigInteger X, BigInteger Y)? addend = point;
        // A multiple of the order reduces to zero and yields null.
        k = Mod(k, curve.Order);
        while (k > 0)
        {
            if (!k.IsEven)
            {
                // For k = 5 (binary 101): result P; addend doubles to 4P; result P + 4P = 5P.
                result = Add(curve, result, addend);
            }
            addend = Add(curve, addend, addend);
            k >>= 1;
        }
        return result;
    }

    private static (BigInteger X, BigInteger Y)? Add(
        Curve curve, (BigInteger X, BigInteger Y)? a, (BigInteger X, BigInteger Y)? b)
    {
        if (a is null)
        {
            return b;
        }
        if (b is null)
        {
            return a;
        }
        BigInteger p = curve.Prime;
        (BigInteger ax, BigInteger ay) = a.Value;
        (BigInteger bx, BigInteger by) = b.Value;
        BigInteger lambda;
        if (ax == bx)
        {
            // Equal x and y values summing to zero mod p mean b is -a, so the sum is infinity.
            if (Mod(ay + by, p).IsZero)
            {
                return null;
            }
            // Tangent slope (3x² + a) / 2y with a = -3.
            lambda = Mod((3 * ax * ax - 3) * Inverse(2 * ay, p), p);
        }
        else
        {
            lambda = Mod((by - ay) * Inverse(bx - ax, p), p);
        }
        BigInteger x = Mod(lambda * lambda - ax - bx, p);
        BigInteger y = Mod(lambda * (ax - x) - ay, p);
        return (x, y);
    }

    /// <summary>
    /// Fermat inverse: v^(p-2) mod p, valid because p is prime.
    /// </summary>
    private static BigInteger Inverse(BigInteger value, BigInteger p) =>
        BigInteger.ModPow(Mod(value, p), p - 2, p);

    private static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        BigInteger remainder = value % modulus;
        // C# % keeps the dividend's sign: -5 % 7 is -5, lifted to 2.
        return remainder.Sign < 0 ? remainder + modulus : remainder;
    }
}
