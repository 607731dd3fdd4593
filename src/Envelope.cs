namespace LorreNex.AgentProtocol;

using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

/// <summary>
/// What the receiver of an envelope knows: its role, id and encryption keys, and the sender's id,
/// pinned signing key, whether the sender is active, and its pinned key chain.
/// </summary>
public sealed record EnvelopeContext(PeerRole ReceiverRole, string ReceiverId,
    IReadOnlyDictionary<string, IProtocolAgreementKey> ReceiverEncKeys, string SenderId,
    EcPublicKey SenderSigKey, bool SenderActive, ChainState? SenderChain, bool AllowTestKeys);

/// <summary>
/// A verified envelope: its payload, the kid that decrypted it (null when signed only), the key
/// that signed it, and the advanced sender chain when the envelope's body established that key.
/// </summary>
public sealed record VerifiedEnvelope(JsonObject Payload, string? EncKid, EcPublicKey SigKey, ChainState? Chain)
{
    /// <summary>The payload's typ.</summary>
    public string Typ => Payload.Str("typ");

    /// <summary>The payload's body.</summary>
    public JsonObject Body => Payload.Obj("body");
}

/// <summary>
/// The signed + encrypted message envelope: a compact JWE whose plaintext is a compact JWS whose
/// payload is the envelope dictionary below. Both layers must verify or the whole envelope is
/// rejected. The single exception is the <c>reconcile</c> envelope, which is signed only.
/// </summary>
public static class Envelope
{
    /// <summary>
    /// Both forms share every field except aud_kid, so the signed-only and encrypted payloads can
    /// only differ in that one rule.
    /// </summary>
    private static Rule PayloadSchemaWith(Rule audKid) => Schema.Object(
        ("v", Schema.Int(0, StrictJson.MaxSafeInteger)),
        ("typ", Schema.String(32, null, 1)),
        ("iss", Schema.Uuid()),
        ("aud", Schema.Uuid()),
        ("aud_kid", audKid),
        ("sender_enc_kid", Schema.Kid()),
        ("msg_id", Schema.Uuid(lowercase: true)),
        ("seq", Schema.Int(1, StrictJson.MaxSafeInteger)),
        ("iat", Schema.Int(0, StrictJson.MaxSafeInteger)),
        ("exp", Schema.Int(0, StrictJson.MaxSafeInteger)),
        ("in_reply_to", Schema.Nullable(Schema.Uuid(lowercase: true))),
        ("body", Schema.AnyObject()));

    private static readonly Rule PayloadSchema = PayloadSchemaWith(Schema.Kid());   // pinned / encrypted form

    private static readonly Rule SignedOnlyPayloadSchema = PayloadSchemaWith(Schema.LiteralNull());   // the reconcile form

    /// <summary>Build and encrypt one envelope. The body must already satisfy its typ's schema; use <see cref="Bodies"/>.</summary>
    public static string Build(IProtocolSigningKey senderSigKey, string senderEncKid, EcPublicKey recipientEncKey, string iss, string aud, string typ,
        string msgId, long seq, long iat, long exp, string? inReplyTo, JsonObject body)
    {
        JsonObject payload = new()
        {
            ["v"] = 1,
            ["typ"] = typ,
            ["iss"] = iss,
            ["aud"] = aud,
            ["aud_kid"] = recipientEncKey.Kid,
            ["sender_enc_kid"] = senderEncKid,
            ["msg_id"] = msgId,
            ["seq"] = seq,
            ["iat"] = iat,
            ["exp"] = exp,
            ["in_reply_to"] = inReplyTo,
            ["body"] = body,
        };
        // The JWS is nested inside the JWE; its inner typ "sb-env" differs from "sb-env-signed" so
        // an inner JWS cannot be passed off as a signed-only envelope.
        string signed = Jws.SignEs(senderSigKey, "sb-env", StrictJson.EncodeUtf8(payload));
        return Jwe.Encrypt(recipientEncKey, "sb-env-enc", Bytes.Ascii(signed));
    }

    /// <summary>
    /// Build, but only sign (no encryption) - for the single <c>reconcile</c> envelope. The payload
    /// carries a null <c>aud_kid</c>; the signature still provides every check an encrypted
    /// envelope's signature provides.
    /// </summary>
    public static string BuildSigned(IProtocolSigningKey senderSigKey, string senderEncKid, string iss, string aud, string typ,
        string msgId, long seq, long iat, long exp, string? inReplyTo, JsonObject body)
    {
        JsonObject payload = new()
        {
            ["v"] = 1,
            ["typ"] = typ,
            ["iss"] = iss,
            ["aud"] = aud,
            ["aud_kid"] = null,
            ["sender_enc_kid"] = senderEncKid,
            ["msg_id"] = msgId,
            ["seq"] = seq,
            ["iat"] = iat,
            ["exp"] = exp,
            ["in_reply_to"] = inReplyTo,
            ["body"] = body,
        };
        return Jws.SignEs(senderSigKey, "sb-env-signed", StrictJson.EncodeUtf8(payload));
    }

    private static readonly string[] EsAlgs = ["ES256", "ES384"];

    /// <summary>Decrypt and authenticate one envelope, returning the verified payload (and the advanced sender chain, when the envelope was signed by a key its body establishes).</summary>
    public static VerifiedEnvelope Verify(string compact, EnvelopeContext context, long now) =>
        Verify(Bytes.Utf8(compact), context, now);

    /// <summary>Decrypt and authenticate one envelope given as its compact-serialization UTF-8 bytes.</summary>
    public static VerifiedEnvelope Verify(byte[] bytes, EnvelopeContext context, long now)
    {
        // Size is checked before any parsing or decryption; 8388608 bytes is 8 MiB.
        if (bytes.Length > 8388608)
        {
            throw ProtocolException.Because(Reason.SizeExceeded);
        }
        // Counting dots picks the layer: two means a compact JWS with no JWE wrapper; anything
        // else goes to decryption, which rejects it if it is not a valid JWE.
        bool signedOnly = bytes.AsSpan().Count((byte)'.') == 2;   // a compact JWS has two dots, a compact JWE four
        DecryptedJwe? decrypted = signedOnly ? null : Jwe.Decrypt(Bytes.AsText(bytes), "sb-env-enc", context.ReceiverEncKeys);
        Jws bodyJws = signedOnly ? Jws.Parse(Bytes.AsText(bytes), EsAlgs, ["sb-env-signed"]) : Jws.Parse(Bytes.AsText(decrypted!.Plaintext), EsAlgs, ["sb-env"]);
        EcPublicKey sigKey = context.SenderSigKey;
        ChainState? keyChainState = null;
        // A different kid is considered only on encrypted envelopes with a pinned chain; a
        // signed-only envelope must always verify against the pinned signing key.
        if (!signedOnly && context.SenderChain != null && bodyJws.Kid != sigKey.Kid)
        {
            // The signature's header kid isn't the pinned key: this is either an envelope signed by
            // an unknown key (rejected by the signature check below) or a key-chain / reconcile-report
            // introducing a new signing key. Only the checks needing nothing beyond the still-unverified
            // payload bytes are run here (the body must carry the expected typ, pass its body checks,
            // and its statements must apply against the pinned chain); the signature itself and the
            // generic payload checks further down are still enforced, against the chain's new head.
            keyChainState = ChainFromUnverifiedBody(bodyJws.Payload, context.SenderChain, context.ReceiverRole, now, context.AllowTestKeys);
            // The advanced chain is used only if its head is exactly the key the header names;
            // otherwise the pinned key stays and the signature check below fails for a foreign
            // kid.
            if (keyChainState != null && keyChainState.Head.Kid == bodyJws.Kid)
            {
                sigKey = keyChainState.Head;
            }
        }
        bodyJws.VerifyEs(sigKey);        // EXACTLY one signature, by this key
        // Reference comparison is enough because sigKey is either the context's own object or the
        // chain head assigned above.
        bool newHead = !ReferenceEquals(sigKey, context.SenderSigKey);
        JsonObject p = StrictJson.DecodeObject(bodyJws.Payload);
        (signedOnly ? SignedOnlyPayloadSchema : PayloadSchema)(p, Reason.PayloadSchema);
        if (p.Str("iss") != context.SenderId) { throw ProtocolException.Because(Reason.IssMismatch); }
        if (p.Str("aud") != context.ReceiverId) { throw ProtocolException.Because(Reason.AudMismatch); }
        // Binds the payload to the recipient key that actually decrypted it, so a signed inner JWS
        // cannot be re-encrypted to another of the receiver's keys.
        if (!signedOnly && p.Str("aud_kid") != decrypted!.Kid) { throw ProtocolException.Because(Reason.AudKidMismatch); }
        if (p.Int("v") != 1) { throw ProtocolException.Because(Reason.VersionUnsupported); }
        string typ = p.Str("typ");
        string[] set = context.ReceiverRole == PeerRole.Agent ? Wire.ApplianceToAgent : Wire.AgentToAppliance;
        if (!set.Contains(typ, StringComparer.Ordinal)) { throw ProtocolException.Because(Reason.TypNotAllowed, "wrong direction or unknown type"); }
        // The appliance is the receiver of an agent's messages, so this gates only agents writing
        // to the appliance.
        if (context.ReceiverRole == PeerRole.Appliance && !context.SenderActive && typ != "heartbeat")
        {
            throw ProtocolException.Because(Reason.TypNotAllowed, "an agent that is not active may send only heartbeat");
        }
        // reconcile is signed but not encrypted, and no other typ is; either pairing crossed means
        // signed-only somewhere it shouldn't be, or encrypted where it must be signed only.
        if (signedOnly != (typ == "reconcile")) { throw ProtocolException.Because(Reason.TypNotAllowed, "reconcile is signed only, and only reconcile is"); }
        // A chain may have been built from a body that is not a key-chain or reconcile-report only
        // in theory; the typ is checked again here because the earlier peek ran on unverified
        // bytes.
        if (keyChainState != null && newHead && typ != "key-chain" && typ != "reconcile-report")
        {
            // A new-head signature is only acceptable on an envelope whose body establishes that key.
            throw ProtocolException.Because(Reason.HeaderKid, "only key-chain and reconcile-report may be signed by a key their body establishes");
        }
        // The allowed lifetime comes from the typ, so the typ must be validated against the
        // direction set first; an unknown typ never reaches this lookup.
        Times.Check(p.Int("iat"), p.Int("exp"), now, Wire.EnvelopeLifetime[typ], strictWindows: true);
        Bodies.Check(typ, p, now);
        // The advanced chain is returned only when it actually supplied the verifying key, so a
        // body restating the pinned head yields null.
        return new VerifiedEnvelope(p, decrypted?.Kid, sigKey, keyChainState is not null && newHead ? keyChainState : null);
    }

    /// <summary>
    /// Peek a signed envelope's (still-unverified) payload, just to find out whether its body is a
    /// key-chain (receiver = agent role) / reconcile-report (receiver = appliance role) stating a new
    /// signing key, and apply its statements to the pinned chain. Returns null when the payload does
    /// not decode or does not carry the expected typ and an object body - the caller then falls
    /// through to the generic signature failure.
    /// </summary>
    private static ChainState? ChainFromUnverifiedBody(ReadOnlySpan<byte> payloadBytes, ChainState pinned, PeerRole receiverRole, long now, bool allowTestKeys)
    {
        JsonObject payload;
        try { payload = StrictJson.DecodeObject(payloadBytes); }
        catch (ProtocolException) { return null; }
        string expectedTyp = receiverRole == PeerRole.Agent ? "key-chain" : "reconcile-report";
        // Any mismatch returns null instead of throwing, so an unrelated envelope with a foreign
        // kid fails as a signature error, not as a body error.
        if (payload.Get("typ") is not JsonString typ || typ.Value != expectedTyp || payload.Get("body") is not JsonObject body) { return null; }
        // This throws on a malformed key-chain or reconcile-report body even before its signature
        // is verified.
        Bodies.Check(expectedTyp, payload, now);   // body shape, schemas, cross-checks (not the outer signature itself)
        IEnumerable<JsonValue> encStatements = expectedTyp == "key-chain"
            ? body.Arr("enc_statements")
            : body["enc_statement"] is JsonString single ? [single] : [];
        return KeyChain.Apply(body.Arr("sig_statements"), encStatements, pinned, now, allowTestKeys);
    }
}
