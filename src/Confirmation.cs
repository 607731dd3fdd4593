namespace LorreNex.AgentProtocol;

using LorreNex.AgentProtocol.Json;

/// <summary>
/// What the agent knows when a confirmation arrives: its encryption key, the appliance's pinned
/// signing key, the request it sent (rid, ids, kid, n_a, n_g and hash), the enrolment's current
/// status, and its local cloud policy.
/// </summary>
public sealed record AgentEnrolmentContext(
    Keys.IProtocolAgreementKey AgentEncKey,
    EcPublicKey ApplianceSigKey,
    string Rid,
    string ApplianceId,
    string AgentId,
    string AgentSigKid,
    string NA,
    string NG,
    string RequestHash,
    string? CurrentStatus,
    bool CloudDeny,
    bool CloudOptOut);

/// <summary>
/// A verified confirmation: its payload, whether the enrolment had already reached a final
/// status, and on an approval the verified config envelope and the config as accepted (null when
/// it permits no destination).
/// </summary>
public sealed record VerifiedConfirmation(JsonObject Payload, bool AlreadyFinal, VerifiedEnvelope? Config, AcceptedConfig? Accepted);

/// <summary>
/// lorrenex-enroll-confirm: the appliance's final word on an enrolment, signed by the
/// appliance and encrypted to the agent. The status decides which fields are present:
/// n_c and config are present only on an approval. Reason is absent on an approval and
/// on pending. It is a retry or reject reason code otherwise. The payload repeats the
/// request's rid, ids, kids, n_a, n_g and request hash.
/// </summary>
public static class Confirmation
{
    private static readonly Rule PayloadSchema = Schema.Object(
        ("typ", Schema.String(64)),
        ("v", Schema.Int(0, StrictJson.MaxSafeInteger)),
        ("status", Schema.Enum(Wire.ConfirmStatuses)),
        ("rid", Schema.Bytes(32)),
        ("appliance_id", Schema.Uuid()),
        ("appliance_sig_kid", Schema.Kid()),
        ("agent_id", Schema.Uuid(true)),
        ("agent_sig_kid", Schema.Kid()),
        ("agent_enc_kid", Schema.Kid()),
        ("n_a", Schema.Bytes(32)),
        ("n_g", Schema.Bytes(32)),
        ("n_c", Schema.Nullable(Schema.Bytes(32))),
        ("request_hash", Schema.Bytes(32)),
        ("reason", Schema.Nullable(Schema.String(64))),
        ("config", Schema.Nullable(Schema.Compact(65536))),
        ("iat", Schema.Int(0, StrictJson.MaxSafeInteger)),
        ("exp", Schema.Int(0, StrictJson.MaxSafeInteger)));

    /// <summary>Build the signed, compact-encrypted confirmation, bound to the request.</summary>
    public static string Build(Keys.IProtocolSigningKey applianceSigKey, EcPublicKey agentEncKey,
        string status, string? reason, string rid, string applianceId, string agentId, string agentSigKid,
        string nA, string nG, string? nC, string requestHash, string? config, long iat, long exp)
    {
        JsonObject payload = new()
        {
            ["typ"] = "lorrenex-enroll-confirm",
            ["v"] = 1,
            ["status"] = status,
            ["rid"] = rid,
            ["appliance_id"] = applianceId,
            ["appliance_sig_kid"] = applianceSigKey.PublicKey.Kid,
            ["agent_id"] = agentId,
            ["agent_sig_kid"] = agentSigKid,
            ["agent_enc_kid"] = agentEncKey.Kid,
            ["n_a"] = nA,
            ["n_g"] = nG,
            ["n_c"] = nC,               // a 32-byte value on an approval, null otherwise
            ["request_hash"] = requestHash,
            ["reason"] = reason,        // a reason code on retry or rejection, null otherwise
            ["config"] = config,        // the signed config on an approval, null otherwise
            ["iat"] = iat,
            ["exp"] = exp,
        };
        // The order is sign, then encrypt, so only the agent holding the matching decryption key
        // can read the payload, and the appliance signature covers the plaintext fields rather
        // than the ciphertext.
        string inner = Jws.SignEs(applianceSigKey, "sb-conf", StrictJson.EncodeUtf8(payload));
        return Jwe.Encrypt(agentEncKey, "sb-conf-enc", Bytes.Ascii(inner));
    }

    /// <summary>Verify a confirmation, recomputing the bindings from the request the agent sent.</summary>
    public static VerifiedConfirmation Verify(string confirmation, AgentEnrolmentContext context, long now)
    {
        // The 64 KB cap is enforced in BYTES (a multi-byte character under a 64 KB *char* cap
        // could still be a larger body).
        return Verify(Bytes.Utf8(confirmation), context, now);
    }

    /// <summary>Verify a confirmation supplied as raw bytes; the 64 KB ceiling applies to
    /// the UTF-8 bytes, not characters.</summary>
    public static VerifiedConfirmation Verify(byte[] bytes, AgentEnrolmentContext context, long now)
    {
        // The cap is checked before any decryption or parsing, so an oversized input is rejected
        // without further work.
        if (bytes.Length > 65536)
        {
            throw ProtocolException.Because(Reason.SizeExceeded);
        }
        // Decrypt with only this agent's own key: a confirmation for a different agent is
        // not decryptable here.
        Dictionary<string, Keys.IProtocolAgreementKey> keys = new(StringComparer.Ordinal)
        {
            [context.AgentEncKey.PublicKey.Kid] = context.AgentEncKey
        };
        // The type header is checked at each layer, so a signed config or other message type
        // cannot be passed off as a confirmation envelope.
        DecryptedJwe envelope = Jwe.Decrypt(Bytes.AsText(bytes), "sb-conf-enc", keys);
        Jws inner = Jws.Parse(Bytes.AsText(envelope.Plaintext), ["ES256", "ES384"], ["sb-conf"]);
        inner.VerifyEs(context.ApplianceSigKey);

        JsonObject payload = StrictJson.DecodeObject(inner.Payload);
        PayloadSchema(payload, Reason.PayloadSchema);
        // The schema alone allows any mix of null and present n_c, reason and config. This ties
        // them to the status before any later step reads them.
        CheckStatusFields(payload);
        if (payload.Str("typ") != "lorrenex-enroll-confirm")
        {
            throw ProtocolException.Because(Reason.PayloadTyp);
        }
        if (payload.Int("v") != 1)
        {
            throw ProtocolException.Because(Reason.VersionUnsupported);
        }
        // Besides the iat and exp window against now, a limit of 604800 seconds, which is seven
        // days, is passed to the check.
        Times.Check(payload.Int("iat"), payload.Int("exp"), now, 604800, true);
        (string name, string expected)[] bindings =
        [
            ("rid", context.Rid),
            ("appliance_id", context.ApplianceId),
            ("appliance_sig_kid", context.ApplianceSigKey.Kid),
            ("agent_id", context.AgentId),
            ("agent_sig_kid", context.AgentSigKid),
            ("agent_enc_kid", context.AgentEncKey.PublicKey.Kid),
            ("n_a", context.NA),
            ("n_g", context.NG),
            ("request_hash", context.RequestHash),
        ];
        foreach ((string name, string expected) in bindings)
        {
            // Each echoed field must match what this agent sent, so a validly signed answer to a
            // different request, agent or nonce pair is rejected, and the error names the first
            // field that differs.
            if (!Bytes.TextEquals(expected, payload.Str(name)))
            {
                throw ProtocolException.Because(Reason.BindingMismatch, name);
            }
        }
        // The enrolment already reached a terminal status: record and stop.
        if (context.CurrentStatus is "approved" or "rejected")
        {
            // A confirmation for an enrolment already approved or rejected is still checked for
            // signature and bindings, but is flagged and never re-applies a config, so a late or
            // replayed approval cannot change the outcome.
            return new VerifiedConfirmation(payload, true, null, null);
        }
        // Pending, retry and rejected carry no config, which CheckStatusFields has already
        // enforced, so nothing more is verified for them.
        if (payload.Str("status") != "approved")
        {
            // No enclosed config: the agent records the status and enrols nothing.
            return new VerifiedConfirmation(payload, false, null, null);
        }
        // The embedded config is a separately signed envelope and is verified on its own with the
        // same agent keys and appliance signing key, not trusted because the outer confirmation
        // was signed.
        VerifiedEnvelope config = Envelope.Verify(
            payload.Str("config"),
            new EnvelopeContext(PeerRole.Agent, context.AgentId, keys, context.ApplianceId,
                context.ApplianceSigKey, true, null, false),
            now);
        // Only a config message may ride inside an approval. Any other verified envelope type is
        // refused.
        if (config.Typ != "config")
        {
            throw ProtocolException.Because(Reason.TypNotAllowed, "the embedded message must be a config");
        }
        AcceptedConfig? accepted;
        try
        {
            // A config that leaves no destination permitted by the cloud deny and opt-out settings
            // does not fail the confirmation: the approval stands and the accepted config is null.
            accepted = ConfigPackage.Accept(config.Body, context.AgentId, 0, context.CloudDeny, context.CloudOptOut, true);
        }
        catch (ProtocolException ex) when (ex.Reason == Reason.ConfigNoPermittedDestination)
        {
            accepted = null;
        }
        return new VerifiedConfirmation(payload, false, config, accepted);
    }

    private static void CheckStatusFields(JsonObject payload)
    {
        JsonValue nc = payload["n_c"];
        string? reason = payload.StrOrNull("reason");
        JsonValue config = payload["config"];
        // An unknown status gives false, so it fails here even though the schema already limited
        // status to Wire.ConfirmStatuses.
        bool ok = payload.Str("status") switch
        {
            "approved" => nc is not JsonNull && reason is null && config is not JsonNull,
            "pending" => nc is JsonNull && reason is null && config is JsonNull,
            "retry" => nc is JsonNull && config is JsonNull && reason is not null
                       && Wire.RetryReasons.Contains(reason),
            "rejected" => nc is JsonNull && config is JsonNull && reason is not null
                          && Wire.RejectReasons.Contains(reason),
            _ => false,
        };
        if (!ok)
        {
            throw ProtocolException.Because(Reason.PayloadSchema, "n_c, reason and config do not fit the status");
        }
    }
}
