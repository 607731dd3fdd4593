/*
 * Validates an agent config package and then picks which destinations the agent may use.
 * CheckShape runs a schema rule built once from composed Schema rules. It then checks numeric
 * bounds, direct-entry pin counts, field ordering, the debug-log window against the envelope's
 * iat, and destination URL kinds. It throws a ProtocolException carrying a distinct Reason at the
 * first failure. Accept reads the same fields to check agent identity and version order, then
 * splits destination indexes into permitted and dropped according to cloud-deny and opt-out flags.
 */
using System.Diagnostics.CodeAnalysis;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol;

/// <summary>
/// A config package the agent accepted: its body, the destination indexes it may use and those
/// its cloud policy dropped, and whether the operator must confirm an opt-out first.
/// </summary>
public sealed record AcceptedConfig(JsonObject Body, IReadOnlyList<int> Permitted, IReadOnlyList<int> Dropped, bool NeedsConfirmation);

/// <summary>Config-package validation.</summary>
public static class ConfigPackage
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Built once when the type initializes and shared by every CheckShape call; each Rule takes
    /// the value and the Reason to throw with.
    /// </summary>
    private static readonly Rule BodySchema = BuildSchema();

    /// <summary>Shape + bounds + per-entry checks; throws with Config_schema / Config_bounds /
    /// Config_cross_field / Config_destination.</summary>
    public static void CheckShape(JsonValue body, long envelopeIat)
    {
        // Runs before anything else, so the cast and the field reads below only ever see a body
        // the schema accepted.
        BodySchema(body, Reason.ConfigSchema);

        var root = (JsonObject)body;
        var checkin = root.Obj("checkin");
        var backoff = root.Obj("backoff");
        var failover = root.Obj("failover");
        var timeouts = root.Obj("timeouts");
        var destinations = root.Arr("destinations");

        (long Value, long Min, long Max)[] bounds =
        {
            (root.Int("config_version"), 1, Schema.MaxDeviceInteger),
            (checkin.Int("interval_s"), 30, 3600),
            (checkin.Int("jitter_pct"), 5, 50),
            (checkin.Int("followup_s"), 1, 60),
            (backoff.Int("base_s"), 10, 600),
            (backoff.Int("factor_pct"), 150, 400),
            (backoff.Int("max_s"), 300, 86_400),
            (failover.Int("after_failures"), 1, 10),
            (failover.Int("primary_retry_s"), 300, 86_400),
            (timeouts.Int("connect_s"), 2, 60),
            (timeouts.Int("request_s"), 10, 300),
            (timeouts.Int("probe_s"), 30, 600),
            (root.Obj("push").Int("max_concurrency"), 1, 8),
            (destinations.Count, 1, 8),
        };
        // Entries are checked in table order, so the first bad value is the one reported; for
        // example interval_s of 20 throws "20 outside 30-3600". The schema lets destinations hold
        // 0 to 64 entries, but this table narrows that to 1 to 8.
        foreach (var (value, min, max) in bounds)
        {
            if (value < min || value > max)
            {
                throw ProtocolException.Because(Reason.ConfigBounds, $"{value} outside {min}-{max}");
            }
        }
        // The schema allows up to 64 distinct pins per direct entry, and this loop narrows that to
        // 4; cloud entries have no tls_pins field, so they are skipped.
        foreach (JsonObject dest in destinations)
        {
            if (dest.Str("kind") == "direct" && dest.Arr("tls_pins").Count > 4)
            {
                throw ProtocolException.Because(Reason.ConfigBounds, "at most 4 tls_pins");
            }
        }

        if (backoff.Int("max_s") < backoff.Int("base_s"))
        {
            throw ProtocolException.Because(Reason.ConfigCrossField, "backoff.max_s < backoff.base_s");
        }
        // Requires connect_s strictly below request_s and request_s no more than probe_s: connect
        // 10 with request 10 fails, while request 300 with probe 300 passes.
        if (timeouts.Int("connect_s") >= timeouts.Int("request_s") || timeouts.Int("request_s") > timeouts.Int("probe_s"))
        {
            throw ProtocolException.Because(Reason.ConfigCrossField, "connect_s < request_s <= probe_s");
        }
        var log = root.Obj("log");
        long? debugUntil = log.IntOrNull("debug_until");
        if (log.Str("level") == "debug")
        {
            // The accepted window is (iat, iat + 86400]; with iat 1000, a debug_until of 1000
            // fails, 87400 passes and 87401 fails.
            if (debugUntil is null || debugUntil <= envelopeIat || debugUntil > envelopeIat + 86_400)
            {
                throw ProtocolException.Because(Reason.ConfigCrossField, "debug needs debug_until within 24 h of iat");
            }
        }
        else if (debugUntil is not null)
        {
            throw ProtocolException.Because(Reason.ConfigCrossField, "debug_until only with level debug");
        }

        // Duplicates are found by the Url of the parsed destination, compared ordinally, and a URL
        // that fails parsing throws with ConfigDestination.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonObject dest in destinations)
        {
            var url = DestinationUrl.Parse(dest.Str("url"), Reason.ConfigDestination);
            if (!seen.Add(url.Url))
            {
                throw ProtocolException.Because(Reason.ConfigDestination, "duplicate destination");
            }
            if (dest.Str("kind") == "direct")
            {
                if (url.IsCloudHost)
                {
                    throw ProtocolException.Because(Reason.ConfigDestination, "a direct entry may not point at a Cloud host");
                }
                // An IP-literal direct entry needs at least one pin, while a hostname direct entry
                // may have none.
                if (url.IsIpLiteral && dest.Arr("tls_pins").Count == 0)
                {
                    throw ProtocolException.Because(Reason.ConfigDestination, "an IP-literal direct entry needs tls_pins");
                }
            }
            else if (!url.IsCloudHost)
            {
                throw ProtocolException.Because(Reason.ConfigDestination, "a cloud entry must point at a Cloud host");
            }
        }
    }

    private static Rule BuildSchema()
    {
        var integer = Schema.Int(Schema.MinDeviceInteger, Schema.MaxDeviceInteger);
        var boxes = Schema.Object(("a2g", Schema.Bytes(16)), ("g2a", Schema.Bytes(16)));
        var admission = Schema.Object(("current", Schema.Bytes(32)), ("staged", Schema.Nullable(Schema.Bytes(32))));
        var direct = Schema.Object(
            ("kind", Schema.Literal("direct")),
            ("url", Schema.String(2048)),
            ("tls_pins", Schema.List(Schema.Bytes(32), 0, 64, distinct: true)),
            ("boxes", boxes),
            ("admission", admission));
        var cloud = Schema.Object(
            ("kind", Schema.Literal("cloud")),
            ("url", Schema.String(2048)),
            ("boxes", boxes),
            ("admission", admission));
        // Direct and cloud entries have different field sets, so the kind string picks which
        // object rule to apply; a non-object value, a missing or non-string kind, or any other
        // kind throws with the caller's reason.
        Rule destination = (value, reason) =>
        {
            var kind = (value as JsonObject)?.Get("kind") is JsonString s ? s.Value : null;
            switch (kind)
            {
                case "direct":
                    direct(value, reason);
                    break;
                case "cloud":
                    cloud(value, reason);
                    break;
                default:
                    throw ProtocolException.Because(reason, "destination kind");
            }
        };
        var checkin = Schema.Object(("interval_s", integer), ("jitter_pct", integer), ("followup_s", integer));
        var backoff = Schema.Object(("base_s", integer), ("factor_pct", integer), ("max_s", integer));
        var failover = Schema.Object(("after_failures", integer), ("primary_retry_s", integer));
        var timeouts = Schema.Object(("connect_s", integer), ("request_s", integer), ("probe_s", integer));
        var logRule = Schema.Object(
            ("level", Schema.Enum("error", "warn", "info", "debug")),
            ("debug_until", Schema.Nullable(integer)));
        var push = Schema.Object(("max_concurrency", integer));
        return Schema.Object(
            ("schema", Schema.Literal(ConfigPackage.SchemaVersion)),
            ("config_version", integer),
            ("agent_id", Schema.Uuid()),
            ("destinations", Schema.List(destination, 0, 64)),
            ("cloud_opt_out", Schema.Bool()),
            ("checkin", checkin),
            ("backoff", backoff),
            ("failover", failover),
            ("timeouts", timeouts),
            ("log", logRule),
            ("push", push));
    }

    /// <summary>
    /// Version and agent checks come first; then the cloud flags decide whether cloud entries are
    /// dropped, kept or held for confirmation.
    /// </summary>
    public static AcceptedConfig Accept(JsonObject body, string agentId, long committedVersion, bool cloudDeny, bool optOutFlag, bool fromConfirmation)
    {
        if (body.Str("agent_id") != agentId)
        {
            throw ProtocolException.Because(Reason.ConfigAgentId, "");
        }
        // The version must be strictly greater, so a resent package with the committed version is
        // rejected.
        if (body.Int("config_version") <= committedVersion)
        {
            throw ProtocolException.Because(Reason.ConfigVersion, "not greater than the committed version");
        }

        var destinations = body.Arr("destinations").Cast<JsonObject>().ToList();
        bool hasCloud = destinations.Any(d => d.Str("kind") == "cloud");
        bool packageOptOut = body.Bool("cloud_opt_out");
        // Confirmation is needed only when the local opt-out flag is set and neither the deny flag
        // nor the package's own opt-out already settles it, the package has cloud entries, and
        // this call is not itself the confirmation.
        bool needsConfirmation = !cloudDeny && optOutFlag && !fromConfirmation && !packageOptOut && hasCloud;
        // Example: cloudDeny false, optOutFlag true, fromConfirmation false, no package opt-out, a
        // cloud entry present gives needsConfirmation true and dropCloud false, so cloud entries
        // stay permitted for now. The same inputs with fromConfirmation true give
        // needsConfirmation false and dropCloud true.
        bool dropCloud = cloudDeny || packageOptOut || (optOutFlag && !needsConfirmation);

        var permitted = new List<int>();
        var dropped = new List<int>();
        for (int i = 0; i < destinations.Count; i++)
        {
            if (destinations[i].Str("kind") == "cloud" && dropCloud)
            {
                dropped.Add(i);
            }
            else
            {
                permitted.Add(i);
            }
        }
        // Fires when every destination is cloud and cloud is dropped, for example a single cloud
        // entry with cloudDeny set.
        if (permitted.Count == 0)
        {
            throw ProtocolException.Because(Reason.ConfigNoPermittedDestination, "");
        }
        return new AcceptedConfig(body, permitted, dropped, needsConfirmation);
    }
}
