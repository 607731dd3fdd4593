using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol;

/// <summary>
/// One peer's keys as pinned: its id, current signing key, the q of the last key statement
/// applied (0 at enrolment) and current encryption key (null once revoked).
/// </summary>
public sealed record ChainState(string Owner, EcPublicKey Head, long Seq, EcPublicKey? EncKey);

/// <summary>
/// Key statements: compact JWS tokens, each signed by the owner's signing key current at that
/// point, that rotate the signing key or rotate or revoke the encryption key.
/// </summary>
public static class KeyChain
{
    private static readonly string[] EsAlgs = ["ES256", "ES384"];

    private static readonly Rule PayloadSchema = Schema.Object(
        ("v", Schema.Literal(1)),
        ("o", Schema.Uuid()),
        ("subtype", Schema.String(64)),
        ("p", Schema.Kid()),
        ("q", Schema.Int(1, StrictJson.MaxSafeInteger)),
        ("fp", Schema.Nullable(Schema.Kid())),
        ("jwk", Schema.Nullable(Schema.AnyObject())),
        ("iat", Schema.Int(0, StrictJson.MaxSafeInteger)));

    /// <summary>
    /// Apply the signing-key statements in order, then the encryption-key statements, to the
    /// pinned state, and return the new state. A fault in any statement throws.
    /// </summary>
    public static ChainState Apply(IEnumerable<JsonValue> sigStatements, IEnumerable<JsonValue> encStatements,
        ChainState pinned, long now, bool allowTestKeys)
    {
        ChainState state = pinned;
        foreach (JsonValue statement in sigStatements)
        {
            state = ApplyOne(statement, state, signing: true, now, allowTestKeys);
        }
        foreach (JsonValue statement in encStatements)
        {
            state = ApplyOne(statement, state, signing: false, now, allowTestKeys);
        }
        return state;
    }

    private static ChainState ApplyOne(JsonValue statement, ChainState state, bool signing, long now, bool allowTestKeys)
    {
        Jws jws = Jws.Parse(((JsonString)statement).Value, EsAlgs, ["sb-keystmt"]);
        jws.VerifyEs(state.Head);
        JsonObject payload = StrictJson.DecodeObject(jws.Payload);
        PayloadSchema(payload, Reason.PayloadSchema);

        string subtype = payload.Str("subtype");
        // A signing key is only ever replaced, never withdrawn.
        if (subtype is not ("rotate" or "revoke") || (signing && subtype == "revoke"))
        {
            throw ProtocolException.Because(Reason.KeystmtSubtype, subtype);
        }
        if (payload.Str("o") != state.Owner)
        {
            throw ProtocolException.Because(Reason.KeystmtOwner);
        }
        long q = payload.Int("q");
        if (q != state.Seq + 1)
        {
            throw ProtocolException.Because(Reason.KeystmtSeq, $"expected {state.Seq + 1}, got {q}");
        }
        if (payload.Int("iat") > now + Times.Skew)
        {
            throw ProtocolException.Because(Reason.TimeNotYetValid);
        }
        EcPublicKey? current = signing ? state.Head : state.EncKey;
        if (current is null || payload.Str("p") != current.Kid)
        {
            throw ProtocolException.Because(Reason.KeystmtPredecessor);
        }

        if (subtype == "revoke")
        {
            if (payload["jwk"] is not JsonNull || payload["fp"] is not JsonNull)
            {
                throw ProtocolException.Because(Reason.PayloadSchema, "a revoke carries no jwk or fp");
            }
            return state with { Seq = q, EncKey = null };
        }

        EcPublicKey next = EcPublicKey.FromJwk(payload["jwk"], Curve.All);
        if (payload.StrOrNull("fp") != next.Kid)
        {
            throw ProtocolException.Because(Reason.FpMismatch);
        }
        if (next.Kid == current.Kid)
        {
            throw ProtocolException.Because(Reason.KeystmtSameKey);
        }
        // The signing and encryption keys stay apart after every step.
        EcPublicKey? otherUse = signing ? state.EncKey : state.Head;
        if (otherUse is not null && next.SameKey(otherUse))
        {
            throw ProtocolException.Because(Reason.EncKeyEqualsSigKey);
        }
        if (!allowTestKeys)
        {
            TestKeyGuard.Refuse(next);
        }
        return signing ? state with { Seq = q, Head = next } : state with { Seq = q, EncKey = next };
    }
}
