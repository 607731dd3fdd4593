namespace LorreNex.AgentProtocol;

/// <summary>
/// Every refusal in the protocol. The <see cref="Reason"/> is the diagnostic a caller compares;
/// the message is prose for logs only.
/// </summary>
public sealed class ProtocolException : Exception
{
    private ProtocolException(Reason reason, string? detail)
        : base(string.IsNullOrEmpty(detail) ? reason.ToString() : $"{reason}: {detail}")
    {
        Reason = reason;
    }

    /// <summary>The reason class of the refusal.</summary>
    public Reason Reason { get; }

    /// <summary>A refusal for <paramref name="reason"/>, with optional detail for the message.</summary>
    public static ProtocolException Because(Reason reason, string? detail = null) => new(reason, detail);
}
