// One enrolment and a first envelope, played through the library's public calls: the appliance
// and the agent are both in this one program, each side using only what it would hold.
using System.Security.Cryptography;
using LorreNex.AgentProtocol;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
string applianceId = Guid.NewGuid().ToString();
string agentId = Guid.NewGuid().ToString();
string Random(int bytes) => Base64Url.Encode(RandomNumberGenerator.GetBytes(bytes));

// 1. Each side's long-term keys.
var applianceSig = new EcdsaSigningKey();
using var applianceEnc = EcdhAgreementKey.Generate(Curve.P256);
var agentSig = new EcdsaSigningKey();
using var agentEnc = EcdhAgreementKey.Generate(Curve.P256);
Console.WriteLine($"1. keys: appliance {applianceSig.PublicKey}, agent {agentSig.PublicKey}");

// 2. The appliance issues an install code; the agent parses it and pins the appliance's key.
InstallCode issued = InstallCode.Issue(applianceSig.PublicKey);
InstallCode code = InstallCode.Parse(issued.Text);
Console.WriteLine($"2. install code {issued.Text}, pins the appliance key: {code.Pins(applianceSig.PublicKey)}");

// 3. The agent answers the appliance's offer with an enrolment request; the appliance verifies it.
JsonObject offerPayload = new() { ["appliance_id"] = applianceId, ["n_a"] = Random(32) };
var offer = new VerifiedOffer(offerPayload, applianceSig.PublicKey, applianceEnc.PublicKey,
    Base64Url.Encode(SHA256.HashData(StrictJson.EncodeUtf8(offerPayload))));
JsonObject facts = new()
{
    ["hostname"] = "web-01", ["fqdn"] = "web-01.example.net", ["os"] = "linux", ["os_version"] = "12",
    ["arch"] = "x86_64", ["machine_id"] = "", ["agent_version"] = "1.0.0", ["capabilities"] = new JsonArray(),
    ["install_destinations"] = new JsonArray { "cloud" },
    ["local_policy"] = new JsonObject { ["cloud_deny"] = false, ["cloud_opt_out"] = false },
};
string nG = Random(32);
string request = EnrolmentRequest.Build(offer, code, agentSig, agentEnc.PublicKey, agentId,
    Base64Url.Decode(nG), RandomNumberGenerator.GetBytes(16), facts, now);
var applianceEncKeys = new Dictionary<string, IProtocolAgreementKey> { [applianceEnc.PublicKey.Kid] = applianceEnc };
VerifiedRequest verifiedRequest = EnrolmentRequest.Verify(request, new ApplianceEnrolmentContext(applianceEncKeys,
    issued.RequestMacKey(), issued.Rid, applianceId, applianceSig.PublicKey.Kid,
    [(offer.Hash, offerPayload.Str("n_a"), applianceEnc.PublicKey.Kid)], null, null, null, false), now);
Console.WriteLine($"3. request from agent {verifiedRequest.Payload!.Str("agent_id")} verified, hash {verifiedRequest.Hash}");

// 4. The appliance approves with a config envelope inside the confirmation; the agent verifies it.
JsonObject Destination(string kind, string url) => new()
{
    ["kind"] = kind, ["url"] = url, ["boxes"] = new JsonObject { ["a2g"] = Random(16), ["g2a"] = Random(16) },
    ["admission"] = new JsonObject { ["current"] = Random(32), ["staged"] = null },
};
JsonObject direct = Destination("direct", "https://appliance.example.net:8443");
direct["tls_pins"] = new JsonArray();
JsonObject config = new()
{
    ["schema"] = ConfigPackage.SchemaVersion, ["config_version"] = 1, ["agent_id"] = agentId,
    ["destinations"] = new JsonArray { direct, Destination("cloud", DestinationUrl.CloudUrl) }, ["cloud_opt_out"] = false,
    ["checkin"] = new JsonObject { ["interval_s"] = 60, ["jitter_pct"] = 10, ["followup_s"] = 5 },
    ["backoff"] = new JsonObject { ["base_s"] = 30, ["factor_pct"] = 200, ["max_s"] = 3600 },
    ["failover"] = new JsonObject { ["after_failures"] = 3, ["primary_retry_s"] = 900 },
    ["timeouts"] = new JsonObject { ["connect_s"] = 5, ["request_s"] = 30, ["probe_s"] = 60 },
    ["log"] = new JsonObject { ["level"] = "info", ["debug_until"] = null }, ["push"] = new JsonObject { ["max_concurrency"] = 2 },
};
string configEnvelope = Envelope.Build(applianceSig, applianceEnc.PublicKey.Kid, agentEnc.PublicKey, applianceId, agentId,
    "config", Guid.NewGuid().ToString(), 1, now, now + 3600, null, config);
string confirmation = Confirmation.Build(applianceSig, agentEnc.PublicKey, "approved", null, code.Rid, applianceId, agentId,
    agentSig.PublicKey.Kid, offerPayload.Str("n_a"), nG, Random(32), verifiedRequest.Hash, configEnvelope, now, now + 3600);
VerifiedConfirmation confirmed = Confirmation.Verify(confirmation, new AgentEnrolmentContext(agentEnc, applianceSig.PublicKey,
    code.Rid, applianceId, agentId, agentSig.PublicKey.Kid, offerPayload.Str("n_a"), nG, verifiedRequest.Hash, "pending", false, false), now);
var permitted = confirmed.Accepted!.Permitted.Select(i => ((JsonObject)confirmed.Config!.Body.Arr("destinations")[i]).Str("url"));
Console.WriteLine($"4. confirmation {confirmed.Payload.Str("status")}, permitted destinations: {string.Join(", ", permitted)}");

// 5. The enrolled agent sends its first heartbeat; the appliance verifies it.
JsonObject heartbeat = new()
{
    ["agent_version"] = "1.0.0", ["uptime_s"] = 5, ["protocol_versions"] = new JsonArray { 1 }, ["config_schemas"] = new JsonArray { 1 },
    ["capabilities"] = new JsonArray(), ["config_version"] = 1,
    ["local_policy"] = new JsonObject { ["cloud_deny"] = false, ["cloud_opt_out"] = false },
    ["pinned_sig_kid"] = applianceSig.PublicKey.Kid, ["pinned_sig_seq"] = 0, ["enc_statements"] = new JsonArray(), ["last_seq_in"] = 1,
    ["target_generations"] = new JsonObject(), ["admission_in_use"] = new JsonArray(),
    ["push"] = new JsonObject { ["opt_in"] = false, ["allow"] = new JsonArray(), ["allow_egress"] = new JsonArray() }, ["activation"] = null,
};
string sent = Envelope.Build(agentSig, agentEnc.PublicKey.Kid, applianceEnc.PublicKey, agentId, applianceId, "heartbeat",
    Guid.NewGuid().ToString(), 1, now, now + 600, null, heartbeat);
VerifiedEnvelope received = Envelope.Verify(sent, new EnvelopeContext(PeerRole.Appliance, applianceId, applianceEncKeys, agentId,
    agentSig.PublicKey, true, null, false), now);
Console.WriteLine($"5. {received.Typ} verified: {string.Join(", ", received.Body.Select(member => member.Key))}");

/// <summary>The program's own P-256 signing key over the platform ECDsa, as a caller hands it in.</summary>
sealed class EcdsaSigningKey : IProtocolSigningKey
{
    private readonly ECDsa _ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Curve Curve => Curve.P256;

    public EcPublicKey PublicKey => EcPublicKey.FromParameters(_ecdsa.ExportParameters(false));

    public byte[] SignRaw(byte[] data) => _ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
}
