/*
 * Validates the body of a protocol envelope by its type name and returns it. Each type except
 * "config" maps to a rule in a dictionary built once. Check sends "config" bodies to ConfigPackage
 * with the envelope's iat. Any other unknown type is refused before any shape check runs. After
 * the shape passes, Check applies rules that span fields or reach outside the body:
 * acknowledgements must answer a message, and a task must have a valid time window and must name
 * the envelope's audience as its agent.
 */
using System.Text.RegularExpressions;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol;

/// <summary>Body schemas: closed, so an unknown field is rejected (LAD-005).</summary>
internal static class Bodies
{
    /// <summary>
    /// One to 64 characters drawn from letters, digits, dot, underscore, colon and hyphen. \z
    /// anchors at the true end, so a trailing newline fails, which a $ anchor would have allowed.
    /// </summary>
    public static readonly Regex TargetId = new(@"^[A-Za-z0-9._:\-]{1,64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Must start with a letter or underscore, and is 1 to 128 characters in total.
    /// </summary>
    public static readonly Regex VariableName = new(@"^[A-Za-z_][A-Za-z0-9_]{0,127}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Built during type initialisation and never changed afterwards, so Check only reads it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Rule> Schemas = BuildSchemas();

    /// <summary>
    /// Sub-schemas declared before the table are shared by several message types, so those types
    /// cannot drift apart.
    /// </summary>
    private static Dictionary<string, Rule> BuildSchemas()
    {
        // Shared by heartbeat and reconcile-report.
        var localPolicy = Schema.Object(
            ("cloud_deny", Schema.Bool()),
            ("cloud_opt_out", Schema.Bool()));
        // StrictJson.MaxSafeInteger is 2^53 − 1, the largest integer a double holds exactly, so
        // these values survive JSON readers that use doubles.
        var targetGenerations = Schema.Map(TargetId, 64, Schema.Int(0, StrictJson.MaxSafeInteger), 256);
        // At most eight entries, each with an index 0–7, a kind, and a 32-byte token_sha256 (the
        // size of a SHA-256 digest). Shared by heartbeat and reconcile-report.
        var admissionInUse = Schema.List(
            Schema.Object(("index", Schema.Int(0, 7)), ("kind", Schema.Enum("direct", "cloud")), ("token_sha256", Schema.Bytes(32))),
            0, 8, false);
        // Key statements are compact strings. This one rule is reused by heartbeat,
        // reconcile-report, key-chain and key-statement.
        var statement = Schema.Compact(65536);
        // The non-negative safe-integer range, reused for counters, versions and the task's issued
        // and expires times.
        var seq = Schema.Int(0, StrictJson.MaxSafeInteger);
        // UUIDs must be in lowercase form, so two spellings of the same id cannot both pass.
        var uuid = Schema.Uuid(lowercase: true);
        // Attempt numbers start at 1, so 0 is rejected.
        var attempt = Schema.Int(1, 1000);
        // probe and probe-reply share this exact body. Only Check's in_reply_to requirement tells
        // a reply apart.
        var probe = Schema.Object(
            ("candidate_hash", Schema.Bytes(32)),
            ("config_version", Schema.Int(1, StrictJson.MaxSafeInteger)),
            ("nonce", Schema.Bytes(32)),
            ("destination_index", Schema.Int(0, 7)));
        // Ordinal comparison means type names match exactly and case-sensitively. In "task", stage
        // objects use ObjectAllowingExtra, the one schema in this table that accepts members
        // beyond those listed.
        return new Dictionary<string, Rule>(StringComparer.Ordinal)
        {
            ["heartbeat"] = Schema.Object(
                ("agent_version", Schema.String(64, minLength: 1)),
                ("uptime_s", seq),
                ("protocol_versions", Schema.List(Schema.Int(1, 65535), 1, 8, true)),
                ("config_schemas", Schema.List(Schema.Int(1, 65535), 1, 8, true)),
                ("capabilities", Schema.List(Schema.String(64, minLength: 1), 0, 64, true)),
                ("config_version", seq),
                ("local_policy", localPolicy),
                ("pinned_sig_kid", Schema.Kid()),
                ("pinned_sig_seq", seq),
                ("enc_statements", Schema.List(statement, 0, 8)),
                ("last_seq_in", seq),
                ("target_generations", targetGenerations),
                ("admission_in_use", admissionInUse),
                ("push", Schema.Object(
                    ("opt_in", Schema.Bool()),
                    ("allow", Schema.List(Schema.String(64, minLength: 1), 0, 64)),
                    ("allow_egress", Schema.List(Schema.String(253, minLength: 1), 0, 64)))),
                ("activation", Schema.Nullable(Schema.Object(
                    ("request_hash", Schema.Bytes(32)),
                    ("n_c", Schema.Bytes(32))))))
            ,
            ["heartbeat-ack"] = Schema.Object(
                ("destination_index", Schema.Int(0, 7)),
                ("waiting", Schema.List(uuid, 0, 256, true)),
                ("enc_kid", Schema.Kid())),
            ["reconcile"] = Schema.Object(
                ("nonce", Schema.Bytes(32)),
                ("agent_sig_kid", Schema.Kid()),
                ("agent_enc_kid", Schema.Kid())),
            ["reconcile-report"] = Schema.Object(
                ("nonce", Schema.Bytes(32)),
                ("config_version", seq),
                ("local_policy", localPolicy),
                ("pinned_sig_kid", Schema.Kid()),
                ("pinned_sig_seq", seq),
                ("sig_statements", Schema.List(statement, 0, 64)),
                ("enc_statement", Schema.Nullable(statement)),
                ("last_seq_in", seq),
                ("target_generations", targetGenerations),
                ("admission_in_use", admissionInUse)),
            ["key-chain"] = Schema.Object(
                ("sig_statements", Schema.List(statement, 1, 64)),
                ("enc_statements", Schema.List(statement, 0, 8))),
            ["key-statement"] = Schema.Object(
                ("statement", statement)),
            ["task"] = Schema.Object(
                ("task_id", uuid),
                ("attempt", attempt),
                ("agent_id", Schema.Uuid(lowercase: true)),
                ("target_server_id", Schema.Nullable(Schema.String(64, TargetId, 1))),
                ("target_generation", Schema.Nullable(Schema.Int(1, StrictJson.MaxSafeInteger))),
                ("kind", Schema.Enum("deploy", "inventory", "scan")),
                ("issued", seq),
                ("expires", seq),
                ("stages", Schema.List(
                    Schema.ObjectAllowingExtra(
                        ("id", Schema.String(128, minLength: 1)),
                        ("type", Schema.String(64, minLength: 1)),
                        ("scriptPath", Schema.String(512, minLength: 1)),
                        ("timeout", Schema.Int(1, 86400)),
                        ("failAction", Schema.Enum("continue", "abort"))),
                    1, 64)),
                ("variables", Schema.Map(VariableName, 128, Schema.String(65536), 256)),
                ("package", Schema.Blob(6291456))),
            ["task-received"] = Schema.Object(
                ("task_id", uuid),
                ("attempt", attempt),
                ("state", Schema.Enum("received", "superseded", "refused")),
                ("reason", Schema.Nullable(Schema.String(256, minLength: 1)))),
            ["task-result"] = Schema.Object(
                ("task_id", uuid),
                ("attempt", attempt),
                ("outcome", Schema.Enum("success", "failure", "interrupted", "superseded")),
                ("report", Schema.String(4194304))),
            ["config-status"] = Schema.Object(
                ("config_version", seq),
                ("status", Schema.Enum("applied", "probing", "committed", "rejected", "fallback-in-use")),
                ("reason", Schema.Nullable(Schema.String(256, minLength: 1))),
                ("destinations", Schema.List(Schema.Object(
                    ("index", Schema.Int(0, 7)),
                    ("result", Schema.Enum("ok", "failed", "skipped", "removed-by-policy"))), 0, 8)),
                ("cloud_opt_out", Schema.Bool())),
            ["probe"] = probe,
            ["probe-reply"] = probe,
            ["deregister"] = Schema.Object(
                ("reason", Schema.String(256, minLength: 1))),
        };
    }

    /// <summary>§11.1 rules a task body must also satisfy.</summary>
    private static void CheckTask(JsonObject body, long now)
    {
        // Runs only after the task schema has passed, so kind is already one of deploy, inventory
        // or scan, and issued and expires are present integers.
        var isDeploy = body.Str("kind") == "deploy";
        // Only a deploy must name its target. Inventory and scan tasks may leave both target
        // fields null.
        if (isDeploy && (body["target_server_id"] is JsonNull || body["target_generation"] is JsonNull))
        {
            throw ProtocolException.Because(Reason.BodySchema, "a deploy names target_server_id and target_generation");
        }
        // A deploy may span up to 3600 units between issued and expires, and any other kind up to
        // 1800.
        var maxWindow = isDeploy ? 3600 : 1800;
        var issued = body.Int("issued");
        var expires = body.Int("expires");
        // Example: issued 1000 and expires 4600 gives a span of 3600, which is accepted for a
        // deploy but rejected for a scan. Expires equal to issued is always rejected.
        if (expires <= issued || expires - issued > maxWindow)
        {
            throw ProtocolException.Because(Reason.BodySchema, "task window");
        }
        // A task issued up to Times.Skew ahead of now still passes, which allows for clock drift
        // between sender and receiver.
        if (issued > now + Times.Skew)
        {
            throw ProtocolException.Because(Reason.TimeNotYetValid, "task issued in the future");
        }
        // Expiry also allows Times.Skew: expires exactly equal to now − Skew is rejected, and one
        // more passes.
        if (expires <= now - Times.Skew)
        {
            throw ProtocolException.Because(Reason.TimeExpired, "task window has passed");
        }
    }

    /// <summary>Shape of a signed body by envelope type (§5.2).</summary>
    public static JsonValue Check(string typ, JsonObject envelope, long now)
    {
        // Returned unchanged on success.
        var body = envelope["body"];
        // Config bodies bypass the schema table, and their shape check also receives the
        // envelope's iat.
        if (typ == "config")
        {
            ConfigPackage.CheckShape(body, envelope.Int("iat"));
            return body;
        }
        // An unknown type is reported as TypNotAllowed rather than as a body-schema failure.
        if (!Schemas.TryGetValue(typ, out var rule))
        {
            throw ProtocolException.Because(Reason.TypNotAllowed, "unknown type");
        }
        // The shape check must run first: the cast to JsonObject and the Str reads below depend on
        // the task rule having accepted an object with those members.
        rule(body, Reason.BodySchema);
        // Both types answer an earlier message, so the envelope must carry a non-null in_reply_to.
        if ((typ == "heartbeat-ack" || typ == "probe-reply") && envelope["in_reply_to"] is JsonNull)
        {
            throw ProtocolException.Because(Reason.BodySchema, $"{typ} must answer a message");
        }
        if (typ == "task")
        {
            var task = (JsonObject)body;
            CheckTask(task, now);
            // Binds the task to its recipient, so a task addressed to one agent cannot be replayed
            // to another.
            if (task.Str("agent_id") != envelope.Str("aud"))
            {
                throw ProtocolException.Because(Reason.BindingMismatch, "task agent_id is not the envelope audience");
            }
        }
        return body;
    }
}
