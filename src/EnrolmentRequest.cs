/*
 * Builds and verifies an agent's enrolment request to an appliance. Build signs the payload with
 * the agent's signing key, wraps that JWS in an HS256 MAC keyed by the install code's request MAC
 * key and rid, and encrypts the result to the appliance's encryption key from the verified offer.
 * Verify removes these layers in reverse order. It then checks for a retransmission, the inner
 * signature, the schema, the binding to an offer this appliance issued, the time window and agent
 * uniqueness. ApplianceEnrolmentContext carries the appliance-side state that these checks compare
 * against.
 */
using System;
using System.Linq;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

namespace LorreNex.AgentProtocol;

/// <summary>
/// The appliance's offer as the agent verified it: its payload (appliance_id and n_a among its
/// members), the appliance's signing and encryption keys, and the offer's hash.
/// </summary>
public sealed record VerifiedOffer(JsonObject Payload, EcPublicKey ApplianceSigKey, EcPublicKey ApplianceEncKey, string Hash);

/// <summary>
/// A verified enrolment request: its hash and, unless it is a retransmission of the stored
/// request, its payload and the agent's two keys.
/// </summary>
public sealed record VerifiedRequest(string Hash, bool Retransmission, JsonObject? Payload, EcPublicKey? AgentSigKey, EcPublicKey? AgentEncKey);

/// <summary>
/// What the appliance knows when a request arrives: its encryption keys, the install code's
/// request MAC key and routing id, its own ids, the offers it issued for the code, the hash of a
/// request already stored for the code, and the agents already enrolled.
/// </summary>
public sealed record ApplianceEnrolmentContext(
    IReadOnlyDictionary<string, IProtocolAgreementKey> ApplianceEncKeys,
    byte[] RequestMacKey,
    string Rid,
    string ApplianceId,
    string ApplianceSigKid,
    IReadOnlyCollection<(string OfferHash, string NA, string EncKid)> IssuedOffers,
    string? StoredRequestHash,
    IReadOnlyCollection<string>? KnownAgentIds,
    IReadOnlyCollection<string>? KnownAgentKids,
    bool AllowTestKeys)
{
    /// <summary>True when this appliance issued an offer with this hash and n_a, to this encryption key.</summary>
    public bool IsIssuedOffer(string offerHash, string nA, string encKid) =>
        IssuedOffers.Any(offer => offer.OfferHash == offerHash && offer.NA == nA && offer.EncKid == encKid);
}

/// <summary>Build and verify the enrolment request.</summary>
public static class EnrolmentRequest
{
    /// <summary>
    /// Verify applies these member rules only after the inner signature has been checked. The two
    /// agent key members are only required to be objects here, because their key content is parsed
    /// separately by EcPublicKey.FromJwk.
    /// </summary>
    private static readonly Rule PayloadSchema =
        Schema.Object(
            ("typ", Schema.String(64, minLength: 1)),
            ("v", Schema.Int(0, StrictJson.MaxSafeInteger)),
            ("rid", Schema.Bytes(32)),
            ("appliance_id", Schema.Uuid()),
            ("appliance_sig_kid", Schema.Kid()),
            ("appliance_enc_kid", Schema.Kid()),
            ("offer_hash", Schema.Bytes(32)),
            ("n_a", Schema.Bytes(32)),
            ("n_g", Schema.Bytes(32)),
            ("agent_id", Schema.Uuid(lowercase: true)),
            ("agent_sig_key", Schema.AnyObject()),
            ("agent_enc_key", Schema.AnyObject()),
            ("reply_box", Schema.Bytes(16)),
            ("facts", FactsSchema()),
            ("iat", Schema.Int(0, StrictJson.MaxSafeInteger)),
            ("exp", Schema.Int(0, StrictJson.MaxSafeInteger)));

    private static Rule FactsSchema()
    {
        // An install destination is either the literal string "cloud" or a string that
        // DestinationUrl.Parse accepts; any non-string value is rejected with the caller's reason.
        Rule destination = (value, reason) =>
        {
            if (value is JsonString jsonString && jsonString.Value == "cloud")
            {
                return;
            }

            if (value is not JsonString destinationString)
            {
                throw ProtocolException.Because(reason, "destination must be a string");
            }

            // The parsed URL is discarded, so only the checks made by Parse matter here.
            DestinationUrl.Parse(destinationString.Value, reason);
        };

        return Schema.Object(
            ("hostname", Schema.String(253, minLength: 1)),
            ("fqdn", Schema.String(253)),
            ("os", Schema.Enum("linux", "windows")),
            ("os_version", Schema.String(128)),
            ("arch", Schema.String(32, minLength: 1)),
            ("machine_id", Schema.String(128)),
            ("agent_version", Schema.String(64, minLength: 1)),
            ("capabilities", Schema.List(Schema.String(64, minLength: 1), 0, 64, sortedUnique: true)),
            ("install_destinations", Schema.List(destination, 1, 8, sortedUnique: true)),
            ("local_policy", Schema.Object(("cloud_deny", Schema.Bool()), ("cloud_opt_out", Schema.Bool()))));
    }

    /// <summary>
    /// These are the only algorithms accepted on the inner, agent-signed JWS.
    /// </summary>
    private static readonly string[] EsAlgs = ["ES256", "ES384"];

    /// <summary>
    /// nG and replyBox are raw bytes and are base64url-encoded into the payload. iat is written as
    /// given, and exp is derived from it.
    /// </summary>
    public static string Build(
        VerifiedOffer offer,
        InstallCode code,
        IProtocolSigningKey agentSigKey,
        EcPublicKey agentEncKey,
        string agentId,
        byte[] nG,
        byte[] replyBox,
        JsonObject facts,
        long iat)
    {
        // appliance_id and n_a are copied from the offer payload, and the kids come from the
        // offer's keys, so the appliance can match them against IssuedOffers. exp is iat + 86400;
        // for example, iat 1000 gives exp 87400, which is the same 86400 span Verify passes to
        // Times.Check.
        JsonObject payload = new()
        {
            ["typ"] = "lorrenex-enroll-request",
            ["v"] = 1,
            ["rid"] = code.Rid,
            ["appliance_id"] = offer.Payload.Str("appliance_id"),
            ["appliance_sig_kid"] = offer.ApplianceSigKey.Kid,
            ["appliance_enc_kid"] = offer.ApplianceEncKey.Kid,
            ["offer_hash"] = offer.Hash,
            ["n_a"] = offer.Payload.Str("n_a"),
            ["n_g"] = Base64Url.Encode(nG),
            ["agent_id"] = agentId,
            ["agent_sig_key"] = agentSigKey.PublicKey.Jwk(),
            ["agent_enc_key"] = agentEncKey.Jwk(),
            ["reply_box"] = Base64Url.Encode(replyBox),
            ["facts"] = facts,
            ["iat"] = iat,
            ["exp"] = iat + 86400L,
        };
        // The signature covers the strict UTF-8 encoding of the payload. The MAC then covers the
        // whole signature text, binding it to this install code, and encryption wraps the MAC
        // text.
        string sig = Jws.SignEs(agentSigKey, "sb-req", StrictJson.EncodeUtf8(payload));
        string mac = Jws.MacHs256(code.RequestMacKey(), code.Rid, "sb-req-mac", Bytes.Ascii(sig));
        return Jwe.Encrypt(offer.ApplianceEncKey, "sb-req-enc", Bytes.Ascii(mac));
    }

    /// <summary>
    /// The string is converted to UTF-8 first, so the size limit applies to its encoded byte
    /// length.
    /// </summary>
    public static VerifiedRequest Verify(string request, ApplianceEnrolmentContext context, long now) =>
        Verify(Bytes.Utf8(request), context, now);

    public static VerifiedRequest Verify(byte[] bytes, ApplianceEnrolmentContext context, long now)
    {
        // Requests over 65536 bytes are refused before any decryption or parsing is done.
        if (bytes.Length > 65536)
        {
            throw ProtocolException.Because(Reason.SizeExceeded);
        }

        // Decryption accepts any of the appliance's encryption keys. decrypted.Kid records which
        // key was used and is checked later against appliance_enc_kid.
        DecryptedJwe decrypted = Jwe.Decrypt(Bytes.AsText(bytes), "sb-req-enc", context.ApplianceEncKeys);
        Jws outer = Jws.Parse(Bytes.AsText(decrypted.Plaintext), ["HS256"], ["sb-req-mac"]);
        outer.VerifyHs256(context.RequestMacKey, context.Rid);
        // The hash is taken over the complete encrypted bytes, so only a byte-identical resend
        // matches the stored hash. It is computed after the MAC check, so a match can only come
        // from a request that decrypted and verified under this code.
        string hash = Bytes.Hash(bytes);

        // A retransmission of a stored request is recognised before any further checks.
        if (context.StoredRequestHash is not null && Bytes.TextEquals(context.StoredRequestHash, hash))
        {
            // A retransmission carries no payload or keys. The caller has only the hash and the
            // flag.
            return new VerifiedRequest(hash, true, null, null, null);
        }

        Jws inner = Jws.Parse(Bytes.AsText(outer.Payload), EsAlgs, ["sb-req"]);
        JsonObject payload = StrictJson.DecodeObject(inner.Payload);
        // The agent's signing key has to be read from the still-unverified payload, because the
        // signature over that payload is checked with it.
        if (!payload.Contains("agent_sig_key"))
        {
            throw ProtocolException.Because(Reason.PayloadSchema, "agent_sig_key missing");
        }

        EcPublicKey agentSigKey = EcPublicKey.FromJwk(payload["agent_sig_key"], Curve.All, Reason.JwkInvalid);
        inner.VerifyEs(agentSigKey);
        PayloadSchema(payload, Reason.PayloadSchema);
        if (payload.Str("typ") != "lorrenex-enroll-request")
        {
            throw ProtocolException.Because(Reason.PayloadTyp);
        }

        if (payload.Int("v") != 1)
        {
            throw ProtocolException.Because(Reason.VersionUnsupported);
        }

        // The encryption key may be on any curve in Curve.All, but it must not be the same key as
        // the signing key.
        EcPublicKey agentEncKey = EcPublicKey.FromJwk(payload["agent_enc_key"], Curve.All, Reason.JwkInvalid);
        if (agentEncKey.SameKey(agentSigKey))
        {
            // The encryption key must differ from the signing key.
            throw ProtocolException.Because(Reason.EncKeyEqualsSigKey);
        }

        if (!context.AllowTestKeys)
        {
            TestKeyGuard.Refuse(agentSigKey);
            TestKeyGuard.Refuse(agentEncKey);
        }

        // appliance_enc_kid must name the key that actually decrypted this request. The same kid,
        // together with offer_hash and n_a, must match an entry in IssuedOffers.
        if (
            payload.Str("rid") != context.Rid
            || payload.Str("appliance_id") != context.ApplianceId
            || payload.Str("appliance_sig_kid") != context.ApplianceSigKid
            || payload.Str("appliance_enc_kid") != decrypted.Kid
            || !context.IsIssuedOffer(
                payload.Str("offer_hash"),
                payload.Str("n_a"),
                payload.Str("appliance_enc_kid")))
        {
            throw ProtocolException.Because(Reason.BindingMismatch, "request is not bound to an offer this appliance issued for this code");
        }

        Times.Check(payload.Int("iat"), payload.Int("exp"), now, 86400L, false);
        // Null lists of known agents count as empty. An agent is refused if either its id or its
        // signing key's kid is already known, using ordinal comparison.
        if ((context.KnownAgentIds ?? []).Contains(payload.Str("agent_id"), StringComparer.Ordinal)
            || (context.KnownAgentKids ?? []).Contains(agentSigKey.Kid, StringComparer.Ordinal))
        {
            throw ProtocolException.Because(Reason.AgentKnown);
        }

        return new VerifiedRequest(hash, false, payload, agentSigKey, agentEncKey);
    }
}
