using System.Security.Cryptography;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol.Tests;

public class EnrolmentTests
{
    private readonly Fixture _f = new();
    private readonly InstallCode _code;
    private readonly VerifiedOffer _offer;

    public EnrolmentTests()
    {
        _code = InstallCode.Issue(_f.ApplianceSig.PublicKey);
        JsonObject offerPayload = new() { ["appliance_id"] = Fixture.ApplianceId, ["n_a"] = Fixture.Random(32) };
        _offer = new VerifiedOffer(offerPayload, _f.ApplianceSig.PublicKey, _f.ApplianceEnc.PublicKey,
            Base64Url.Encode(SHA256.HashData(StrictJson.EncodeUtf8(offerPayload))));
    }

    private static JsonObject Facts() => new()
    {
        ["hostname"] = "web-01",
        ["fqdn"] = "web-01.example.net",
        ["os"] = "linux",
        ["os_version"] = "12",
        ["arch"] = "x86_64",
        ["machine_id"] = "",
        ["agent_version"] = "1.0.0",
        ["capabilities"] = new JsonArray { "deploy", "scan" },
        ["install_destinations"] = new JsonArray { "cloud", "https://appliance.example.net" },
        ["local_policy"] = new JsonObject { ["cloud_deny"] = false, ["cloud_opt_out"] = false },
    };

    private string Request(string agentId = Fixture.AgentId, JsonObject? facts = null, EcPublicKey? encKey = null) =>
        EnrolmentRequest.Build(_offer, InstallCode.Parse(_code.Text), _f.AgentSig, encKey ?? _f.AgentEnc.PublicKey, agentId,
            RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16), facts ?? Facts(), Fixture.Now);

    private ApplianceEnrolmentContext Context(string? storedHash = null, string[]? knownIds = null) =>
        new(Fixture.Keys(_f.ApplianceEnc), _code.RequestMacKey(), _code.Rid, Fixture.ApplianceId, _f.ApplianceSig.PublicKey.Kid,
            [(_offer.Hash, _offer.Payload.Str("n_a"), _f.ApplianceEnc.PublicKey.Kid)], storedHash, knownIds, null, false);

    [Fact]
    public void The_agent_parses_the_install_code_and_pins_the_appliance_key()
    {
        InstallCode parsed = InstallCode.Parse(_code.Text);

        Assert.Equal(69, _code.Text.Length);
        Assert.True(parsed.Pins(_f.ApplianceSig.PublicKey));
        Assert.False(parsed.Pins(_f.AgentSig.PublicKey));
        Assert.Equal(_code.Rid, parsed.Rid);
        Assert.Equal(_code.OfferMacKey(), parsed.OfferMacKey());
        Assert.Equal(_code.RequestMacKey(), parsed.RequestMacKey());
    }

    [Fact]
    public void The_appliance_verifies_a_request_and_recognises_its_retransmission()
    {
        string request = Request();

        VerifiedRequest verified = EnrolmentRequest.Verify(request, Context(), Fixture.Now);

        Assert.False(verified.Retransmission);
        Assert.Equal(Fixture.AgentId, verified.Payload!.Str("agent_id"));
        Assert.True(verified.AgentSigKey!.SameKey(_f.AgentSig.PublicKey));
        Assert.True(verified.AgentEncKey!.SameKey(_f.AgentEnc.PublicKey));
        Assert.True(EnrolmentRequest.Verify(request, Context(storedHash: verified.Hash), Fixture.Now).Retransmission);
    }

    [Fact]
    public void The_appliance_refuses_a_request_it_cannot_bind_or_has_seen()
    {
        Assert.Equal(Reason.AgentKnown, Assert.Throws<ProtocolException>(() =>
            EnrolmentRequest.Verify(Request(), Context(knownIds: [Fixture.AgentId]), Fixture.Now)).Reason);

        var otherCode = InstallCode.Issue(_f.ApplianceSig.PublicKey);
        Assert.Equal(Reason.MacInvalid, Assert.Throws<ProtocolException>(() =>
            EnrolmentRequest.Verify(Request(), Context() with { RequestMacKey = otherCode.RequestMacKey() }, Fixture.Now)).Reason);

        Assert.Equal(Reason.BindingMismatch, Assert.Throws<ProtocolException>(() =>
            EnrolmentRequest.Verify(Request(), Context() with { IssuedOffers = [] }, Fixture.Now)).Reason);

        // agent_id is lowercase on the agent's side.
        Assert.Equal(Reason.PayloadSchema, Assert.Throws<ProtocolException>(() =>
            EnrolmentRequest.Verify(Request(Fixture.AgentId.ToUpperInvariant()), Context(), Fixture.Now)).Reason);

        JsonObject unsorted = Facts();
        unsorted["capabilities"] = new JsonArray { "scan", "deploy" };
        Assert.Equal(Reason.PayloadSchema, Assert.Throws<ProtocolException>(() =>
            EnrolmentRequest.Verify(Request(facts: unsorted), Context(), Fixture.Now)).Reason);
    }

    [Fact]
    public void An_agent_key_equal_to_1G_is_refused_unless_test_keys_are_allowed()
    {
        EcPublicKey generator = EcPublicKey.FromCoordinates(Curve.P256, Curve.P256.ToFixed(Curve.P256.Gx), Curve.P256.ToFixed(Curve.P256.Gy));
        string request = Request(encKey: generator);

        Assert.Equal(Reason.TestKeyRefused, Assert.Throws<ProtocolException>(() => EnrolmentRequest.Verify(request, Context(), Fixture.Now)).Reason);
        Assert.True(EnrolmentRequest.Verify(request, Context() with { AllowTestKeys = true }, Fixture.Now).AgentEncKey!.SameKey(generator));
    }

    private string Confirm(string status, string? reason, string requestHash, string? config, string nG) =>
        Confirmation.Build(_f.ApplianceSig, _f.AgentEnc.PublicKey, status, reason, _code.Rid, Fixture.ApplianceId, Fixture.AgentId,
            _f.AgentSig.PublicKey.Kid, _offer.Payload.Str("n_a"), nG, status == "approved" ? Fixture.Random(32) : null,
            requestHash, config, Fixture.Now, Fixture.Now + 3600);

    private AgentEnrolmentContext AgentContext(string requestHash, string nG, bool cloudDeny = false, string status = "pending") =>
        new(_f.AgentEnc, _f.ApplianceSig.PublicKey, _code.Rid, Fixture.ApplianceId, Fixture.AgentId, _f.AgentSig.PublicKey.Kid,
            _offer.Payload.Str("n_a"), nG, requestHash, status, cloudDeny, false);

    [Fact]
    public void An_approval_signed_by_a_P256_appliance_key_carries_a_verified_config()
    {
        VerifiedRequest request = EnrolmentRequest.Verify(Request(), Context(), Fixture.Now);
        string nG = request.Payload!.Str("n_g");
        string config = _f.ToAgent("config", Fixture.Config(Fixture.AgentId));

        VerifiedConfirmation confirmed = Confirmation.Verify(Confirm("approved", null, request.Hash, config, nG),
            AgentContext(request.Hash, nG, cloudDeny: true), Fixture.Now);

        Assert.Equal("approved", confirmed.Payload.Str("status"));
        Assert.Equal("config", confirmed.Config!.Typ);
        Assert.Equal([0], confirmed.Accepted!.Permitted);
        Assert.Equal([1], confirmed.Accepted.Dropped);

        VerifiedConfirmation again = Confirmation.Verify(Confirm("approved", null, request.Hash, config, nG),
            AgentContext(request.Hash, nG, status: "approved"), Fixture.Now);
        Assert.True(again.AlreadyFinal);
        Assert.Null(again.Config);
    }

    [Theory]
    [InlineData("pending", null)]
    [InlineData("rejected", "operator-rejected")]
    public void Pending_and_rejected_confirmations_carry_no_config(string status, string? reason)
    {
        string hash = Fixture.Random(32);
        string nG = Fixture.Random(32);

        VerifiedConfirmation confirmed = Confirmation.Verify(Confirm(status, reason, hash, null, nG), AgentContext(hash, nG), Fixture.Now);

        Assert.Equal(status, confirmed.Payload.Str("status"));
        Assert.False(confirmed.AlreadyFinal);
        Assert.Null(confirmed.Config);
    }

    [Fact]
    public void A_confirmation_is_refused_when_it_answers_another_request_or_its_fields_do_not_fit_the_status()
    {
        string hash = Fixture.Random(32);
        string nG = Fixture.Random(32);

        Assert.Equal(Reason.BindingMismatch, Assert.Throws<ProtocolException>(() =>
            Confirmation.Verify(Confirm("pending", null, hash, null, nG), AgentContext(Fixture.Random(32), nG), Fixture.Now)).Reason);
        Assert.Equal(Reason.PayloadSchema, Assert.Throws<ProtocolException>(() =>
            Confirmation.Verify(Confirm("rejected", "time-expired", hash, null, nG), AgentContext(hash, nG), Fixture.Now)).Reason);
        Assert.Equal("retry", Confirmation.Verify(Confirm("retry", "time-expired", hash, null, nG), AgentContext(hash, nG), Fixture.Now).Payload.Str("status"));
    }
}
