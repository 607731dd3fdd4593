namespace LorreNex.AgentProtocol;

/// <summary>
/// Refuses the published test keys: the points k·G for k = 1 to 16, whose private keys are
/// known to everyone.
/// </summary>
internal static class TestKeyGuard
{
    /// <summary>The largest test scalar.</summary>
    private const int MaxTestScalar = 16;

    /// <summary>Throw <see cref="Reason.TestKeyRefused"/> when the key is a test key.</summary>
    public static void Refuse(EcPublicKey key)
    {
        var x = Curve.ToInteger(key.X);
        var y = Curve.ToInteger(key.Y);
        for (int k = 1; k <= MaxTestScalar; k++)
        {
            if (EcMath.MultiplyBase(key.Curve, k) is var (testX, testY) && testX == x && testY == y)
            {
                throw ProtocolException.Because(Reason.TestKeyRefused, $"the key is {k}·G");
            }
        }
    }
}
