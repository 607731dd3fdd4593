namespace LorreNex.AgentProtocol;

/// <summary>The iat / exp window checks, with 300 s of clock skew either way.</summary>
internal static class Times
{
    /// <summary>Allowed clock skew in seconds.</summary>
    public const long Skew = 300;

    /// <summary>
    /// Refuse a message issued in the future, living longer than maxLifetime, or expired. With
    /// strictWindows an exp at or before iat is refused too.
    /// </summary>
    public static void Check(long iat, long exp, long now, long maxLifetime, bool strictWindows)
    {
        if (now + Skew < iat)
        {
            throw ProtocolException.Because(Reason.TimeNotYetValid);
        }
        if (exp - iat > maxLifetime || (strictWindows && exp <= iat))
        {
            throw ProtocolException.Because(Reason.LifetimeExceeded);
        }
        if (now > exp + Skew)
        {
            throw ProtocolException.Because(Reason.TimeExpired);
        }
    }
}
