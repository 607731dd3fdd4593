using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol;

/// <summary>Role of the signing key; the peer is the other side.</summary>
public enum PeerRole
{
    /// <summary>The LorreNex appliance.</summary>
    Appliance,
    /// <summary>A target-host agent.</summary>
    Agent
}

/// <summary>
/// The reason classes of chapters 5, 6 and 8. These are the conformance
/// tier-2 diagnostics: values are compared, never their prose.
/// </summary>
public enum Reason
{
    // Chapter 5: parsing, size and COSE rejections.
    /// <summary>Size over 65285 bytes.</summary>
    SizeExceeded,
    /// <summary>Compact form does not split into 5 segments.</summary>
    CompactMalformed,
    /// <summary>Base64url has padding, whitespace or a non-alphabet character.</summary>
    B64uInvalid,
    /// <summary>Strict JSON parse error.</summary>
    JsonInvalid,
    /// <summary>Duplicate member name.</summary>
    JsonDuplicateKey,
    /// <summary>Non-integer number or an integer outside +-(2^53 - 1).</summary>
    JsonNumberInvalid,
    /// <summary>Nesting deeper than 16 or too many members or elements.</summary>
    JsonLimits,
    /// <summary>Unknown protected-header member (jwk/x5c/x5u/crit included).</summary>
    HeaderMember,
    /// <summary>Wrong protected alg.</summary>
    HeaderAlg,
    /// <summary>Wrong protected enc.</summary>
    HeaderEnc,
    /// <summary>Wrong or missing protected typ.</summary>
    HeaderTyp,
    /// <summary>Missing or non-print-safe kid.</summary>
    HeaderKid,
    /// <summary>apv in the header is not SHA-256(content) encoded.</summary>
    ApvMismatch,
    /// <summary>Unprotected header member is not exactly epk with kty/crv/x/y.</summary>
    EpkInvalid,
    /// <summary>Encrypted key length is not 32.</summary>
    JweEncryptedKey,
    /// <summary>IV length is not 12.</summary>
    JweIv,
    /// <summary>Tag length is not 16.</summary>
    JweTag,
    /// <summary>kid resolves in no key set.</summary>
    KeyUnknown,
    /// <summary>DER syntax error or fixed-width length other than 32.</summary>
    SigEncoding,
    /// <summary>Exact-r,s verification failed.</summary>
    SigInvalid,
    /// <summary>Authentication tag verification failed.</summary>
    MacInvalid,
    /// <summary>Any failure after the tag (ECDH, KDF, CEK unwrap or content tag).</summary>
    DecryptFailed,
    /// <summary>Missing member, extra member, bad crv, x or y, or off-curve point.</summary>
    JwkInvalid,
    /// <summary>A standard curve beyond P-256.</summary>
    JwkCurveNotAllowed,
    /// <summary>Encryption key fp equals sig fp.</summary>
    EncKeyEqualsSigKey,
    /// <summary>A (new) envelope's fp does not equal SHA-256(canonical(jwk)).</summary>
    FpMismatch,
    /// <summary>Invalid code or value, such as a degenerate signature component.</summary>
    CodeInvalid,
    /// <summary>A test key was refused.</summary>
    TestKeyRefused,

    // Chapter 6: payload semantics.
    /// <summary>v, typ or ssbv error in the payload.</summary>
    PayloadSchema,
    /// <summary>Payload typ differs from the header typ.</summary>
    PayloadTyp,
    /// <summary>Unsupported major (other than 1) or ssbv not 1.0.</summary>
    VersionUnsupported,
    /// <summary>f does not equal m, ts, n, a in target_assessed.</summary>
    BindingMismatch,
    /// <summary>now + 300 s &lt; iat.</summary>
    TimeNotYetValid,
    /// <summary>exp - iat over 86400 s.</summary>
    LifetimeExceeded,
    /// <summary>now &gt; exp + 300 s.</summary>
    TimeExpired,
    /// <summary>payload iss is not the peer kid.</summary>
    IssMismatch,
    /// <summary>payload aud is not the expected peer.</summary>
    AudMismatch,
    /// <summary>Unknown aud_kid on agent_binding or key_statement.</summary>
    AudKidMismatch,
    /// <summary>Unknown subject or body_typ in Content.</summary>
    TypNotAllowed,
    /// <summary>Message-specific body fields missing, mistyped, extra or bounds.</summary>
    BodySchema,
    /// <summary>secret_ack: body.a is not a current enrolled agent.</summary>
    AgentKnown,
    /// <summary>key_statement subtype other than rotate or revoke.</summary>
    KeystmtSubtype,
    /// <summary>key_statement o != iss.</summary>
    KeystmtOwner,
    /// <summary>key_statement p != the old fp, or the owner has no current key.</summary>
    KeystmtPredecessor,
    /// <summary>key_statement q not equal to the owner's next sequence.</summary>
    KeystmtSeq,
    /// <summary>key_statement rotate: jwk names the same key as the old fp.</summary>
    KeystmtSameKey,
    /// <summary>policy_config payload.config schema fault (SSB-1 section 9.2).</summary>
    ConfigSchema,
    /// <summary>policy_config bounds fault (lengths, arity, URI form, values).</summary>
    ConfigBounds,
    /// <summary>policy_config cross-field fault (duplicate host, default ordinal).</summary>
    ConfigCrossField,
    /// <summary>policy_config config/agent_id differs from payload.a.</summary>
    ConfigAgentId,
    /// <summary>policy_config config/config_version differs from payload.ts.</summary>
    ConfigVersion,
    /// <summary>config destination JWK decode / IDNA / normalization / pin fault.</summary>
    ConfigDestination,
    /// <summary>config permits nothing, or no policy_config has taken effect.</summary>
    ConfigNoPermittedDestination
}

/// <summary>
/// A check on one JSON value. It returns nothing, so a failure can only be reported by throwing.
/// The reason code comes from the caller, so one rule can serve under different codes.
/// </summary>
internal delegate void Rule(JsonValue value, Reason reason);
