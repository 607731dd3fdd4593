namespace LorreNex.AgentProtocol;

/// <summary>The wire vocabulary: envelope types by direction, their lifetimes, and confirmation codes.</summary>
internal static class Wire
{
    /// <summary>The envelope types an agent sends to the appliance.</summary>
    public static readonly string[] AgentToAppliance =
        ["heartbeat", "reconcile-report", "key-statement", "task-received", "task-result", "config-status", "probe", "deregister"];

    /// <summary>The envelope types the appliance sends to an agent.</summary>
    public static readonly string[] ApplianceToAgent =
        ["heartbeat-ack", "reconcile", "key-chain", "task", "config", "probe-reply", "deregister"];

    /// <summary>The longest exp - iat per envelope type, in seconds.</summary>
    public static readonly IReadOnlyDictionary<string, long> EnvelopeLifetime =
        AgentToAppliance.Concat(ApplianceToAgent).Distinct().ToDictionary(typ => typ, _ => 86400L, StringComparer.Ordinal);

    /// <summary>The statuses of an enrolment confirmation.</summary>
    public static readonly string[] ConfirmStatuses = ["approved", "pending", "retry", "rejected"];

    /// <summary>The reasons a confirmation asks the agent to retry.</summary>
    public static readonly string[] RetryReasons = ["time-not-yet-valid", "time-expired"];

    /// <summary>The reasons a confirmation rejects an enrolment.</summary>
    public static readonly string[] RejectReasons =
        ["binding-mismatch", "agent-known", "test-key-refused", "enc-key-equals-sig-key", "operator-rejected"];
}
