/*
 * Supplies the keys, ids, contexts and valid bodies the test classes share. EcdsaSigningKey adapts
 * a platform ECDsa key to the protocol's signing interface. Fixture makes one signing key and one
 * agreement key per side. It builds envelopes in either direction, issued at Now with a 600-second
 * lifetime, and builds each side's EnvelopeContext from what that side holds of the other.
 */
using System.Security.Cryptography;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

namespace LorreNex.AgentProtocol.Tests;

/// <summary>The caller's own signing key over the platform ECDsa, as an agent or appliance hands it in.</summary>
internal sealed class EcdsaSigningKey(Curve curve) : IProtocolSigningKey
{
    /// <summary>
    /// The key pair stays inside this object; PublicKey exports only the public parameters, fresh
    /// on each read.
    /// </summary>
    private readonly ECDsa _ecdsa = ECDsa.Create(curve.EcCurve);

    public Curve Curve => curve;

    public EcPublicKey PublicKey => EcPublicKey.FromParameters(_ecdsa.ExportParameters(false));

    /// <summary>
    /// Signatures come out as fixed-width r followed by s, the raw form JWS ES signatures use, not
    /// DER.
    /// </summary>
    public byte[] SignRaw(byte[] data) => _ecdsa.SignData(data, curve.Hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
}

/// <summary>Both sides' keys and ids, and bodies that pass their schemas.</summary>
internal sealed class Fixture
{
    /// <summary>
    /// Fixed clock that the envelopes and key statements are issued at and verified against.
    /// </summary>
    public const long Now = 1_800_000_000;
    public const string ApplianceId = "0b9f4c1e-2a6d-4e8f-9c3b-5d7a1e2f3c4d";
    public const string AgentId = "6f1d2c3b-4a5e-4f60-8172-93a4b5c6d7e8";

    public EcdsaSigningKey ApplianceSig { get; } = new(Curve.P256);
    public EcdhAgreementKey ApplianceEnc { get; } = EcdhAgreementKey.Generate(Curve.P256);
    public EcdsaSigningKey AgentSig { get; } = new(Curve.P256);
    public EcdhAgreementKey AgentEnc { get; } = EcdhAgreementKey.Generate(Curve.P256);

    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>
    /// Random bytes as base64url, used for nonces and the binary config members.
    /// </summary>
    public static string Random(int bytes) => Base64Url.Encode(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>An envelope from the appliance to the agent.</summary>
    public string ToAgent(string typ, JsonObject body, string? inReplyTo = null, IProtocolSigningKey? signer = null) =>
        Envelope.Build(signer ?? ApplianceSig, ApplianceEnc.PublicKey.Kid, AgentEnc.PublicKey, ApplianceId, AgentId, typ,
            NewId(), 1, Now, Now + 600, inReplyTo, body);

    /// <summary>An envelope from the agent to the appliance.</summary>
    public string ToAppliance(string typ, JsonObject body) =>
        Envelope.Build(AgentSig, AgentEnc.PublicKey.Kid, ApplianceEnc.PublicKey, AgentId, ApplianceId, typ,
            NewId(), 1, Now, Now + 600, null, body);

    /// <summary>What the agent knows of the appliance.</summary>
    public EnvelopeContext AgentContext(ChainState? chain = null) =>
        new(PeerRole.Agent, AgentId, Keys(AgentEnc), ApplianceId, ApplianceSig.PublicKey, true, chain, false);

    /// <summary>What the appliance knows of the agent.</summary>
    public EnvelopeContext ApplianceContext(bool agentActive) =>
        new(PeerRole.Appliance, ApplianceId, Keys(ApplianceEnc), AgentId, AgentSig.PublicKey, agentActive, null, false);

    /// <summary>
    /// Maps a kid to its agreement key; the JWE test shows a map without the recipient's kid
    /// refuses with KeyUnknown.
    /// </summary>
    public static Dictionary<string, IProtocolAgreementKey> Keys(IProtocolAgreementKey key) => new() { [key.PublicKey.Kid] = key };

    /// <summary>
    /// A heartbeat body that passes its schema; pinned_sig_kid names the appliance's signing key at
    /// sequence 0, and activation is null.
    /// </summary>
    public JsonObject Heartbeat() => new()
    {
        ["agent_version"] = "1.0.0",
        ["uptime_s"] = 42,
        ["protocol_versions"] = new JsonArray { 1 },
        ["config_schemas"] = new JsonArray { 1 },
        ["capabilities"] = new JsonArray(),
        ["config_version"] = 0,
        ["local_policy"] = new JsonObject { ["cloud_deny"] = false, ["cloud_opt_out"] = false },
        ["pinned_sig_kid"] = ApplianceSig.PublicKey.Kid,
        ["pinned_sig_seq"] = 0,
        ["enc_statements"] = new JsonArray(),
        ["last_seq_in"] = 0,
        ["target_generations"] = new JsonObject(),
        ["admission_in_use"] = new JsonArray(),
        ["push"] = new JsonObject { ["opt_in"] = false, ["allow"] = new JsonArray(), ["allow_egress"] = new JsonArray() },
        ["activation"] = null,
    };

    /// <summary>
    /// Builds a config that CheckShape accepts; destination 0 is direct and destination 1 is cloud,
    /// the indices the package tests expect in Permitted and Dropped.
    /// </summary>
    public static JsonObject Config(string agentId)
    {
        JsonObject Destination(string kind, string url)
        {
            JsonObject destination = new() { ["kind"] = kind, ["url"] = url };
            // Only the direct destination gets tls_pins; the cloud one is built without it.
            if (kind == "direct")
            {
                destination["tls_pins"] = new JsonArray();
            }
            // Each destination draws fresh random values: 16 bytes for each box and 32 bytes for
            // the current admission value, with no staged value.
            destination["boxes"] = new JsonObject { ["a2g"] = Random(16), ["g2a"] = Random(16) };
            destination["admission"] = new JsonObject { ["current"] = Random(32), ["staged"] = null };
            return destination;
        }
        // Every value sits within bounds; the package tests change one member, such as interval_s
        // from 60 to 10 or connect_s from 5 to 30, to reach each refusal.
        return new JsonObject
        {
            ["schema"] = 1,
            ["config_version"] = 1,
            ["agent_id"] = agentId,
            ["destinations"] = new JsonArray { Destination("direct", "https://appliance.example.net:8443"), Destination("cloud", DestinationUrl.CloudUrl) },
            ["cloud_opt_out"] = false,
            ["checkin"] = new JsonObject { ["interval_s"] = 60, ["jitter_pct"] = 10, ["followup_s"] = 5 },
            ["backoff"] = new JsonObject { ["base_s"] = 30, ["factor_pct"] = 200, ["max_s"] = 3600 },
            ["failover"] = new JsonObject { ["after_failures"] = 3, ["primary_retry_s"] = 900 },
            ["timeouts"] = new JsonObject { ["connect_s"] = 5, ["request_s"] = 30, ["probe_s"] = 60 },
            ["log"] = new JsonObject { ["level"] = "info", ["debug_until"] = null },
            ["push"] = new JsonObject { ["max_concurrency"] = 2 },
        };
    }
}
