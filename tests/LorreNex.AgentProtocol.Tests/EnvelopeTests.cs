/*
 * Builds compact envelopes with the shared Fixture and passes them to Envelope.Verify, using one
 * side's view of the other as the context. Each test checks either the returned VerifiedEnvelope
 * or the Reason of the thrown ProtocolException. The cases cover which typ values each direction
 * and sender state admit, the signed-only form reconcile uses, and body and expiry refusals. They
 * also cover binding a task to its agent and how a key-chain message moves the pinned signing key.
 */
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol.Tests;

public class EnvelopeTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets freshly generated keys for both
    /// sides.
    /// </summary>
    private readonly Fixture _f = new();

    /// <summary>
    /// A heartbeat-ack body that passes its schema; enc_kid names the appliance's encryption key,
    /// which the round-trip test reads back from the verified body.
    /// </summary>
    private JsonObject HeartbeatAck() => new()
    {
        ["destination_index"] = 0,
        ["waiting"] = new JsonArray(),
        ["enc_kid"] = _f.ApplianceEnc.PublicKey.Kid,
    };

    [Fact]
    public void An_envelope_goes_round_from_appliance_to_agent()
    {
        // heartbeat-ack is built with an in-reply-to id; the refusal test shows it fails with
        // BodySchema when that id is left out.
        string compact = _f.ToAgent("heartbeat-ack", HeartbeatAck(), Fixture.NewId());

        VerifiedEnvelope verified = Envelope.Verify(compact, _f.AgentContext(), Fixture.Now);

        Assert.Equal("heartbeat-ack", verified.Typ);
        Assert.Equal(_f.ApplianceEnc.PublicKey.Kid, verified.Body.Str("enc_kid"));
        // EncKid is the kid of the recipient key the envelope was encrypted to, here the agent's,
        // unlike the appliance kid inside the body.
        Assert.Equal(_f.AgentEnc.PublicKey.Kid, verified.EncKid);
        Assert.Null(verified.Chain);
    }

    [Fact]
    public void An_appliance_takes_only_heartbeat_from_an_agent_that_is_not_active()
    {
        // An empty report still passes the task-result schema, so the first refusal comes only
        // from the inactive sender.
        JsonObject result = new() { ["task_id"] = Fixture.NewId(), ["attempt"] = 1, ["outcome"] = "success", ["report"] = "" };
        string taskResult = _f.ToAppliance("task-result", result);
        var refused = Assert.Throws<ProtocolException>(() => Envelope.Verify(taskResult, _f.ApplianceContext(agentActive: false), Fixture.Now));
        Assert.Equal(Reason.TypNotAllowed, refused.Reason);

        // The same compact string verifies once the agent counts as active, so the refusal
        // depended only on that flag.
        Assert.Equal("task-result", Envelope.Verify(taskResult, _f.ApplianceContext(agentActive: true), Fixture.Now).Typ);
        Assert.Equal("heartbeat", Envelope.Verify(_f.ToAppliance("heartbeat", _f.Heartbeat()), _f.ApplianceContext(agentActive: false), Fixture.Now).Typ);
    }

    [Fact]
    public void An_agent_takes_appliance_messages_whatever_SenderActive_says()
    {
        string compact = _f.ToAgent("heartbeat-ack", HeartbeatAck(), Fixture.NewId());

        // with copies the agent's context and turns SenderActive off; appliance messages still
        // pass on the agent side.
        var context = _f.AgentContext() with { SenderActive = false };

        Assert.Equal("heartbeat-ack", Envelope.Verify(compact, context, Fixture.Now).Typ);
    }

    [Fact]
    public void Reconcile_is_signed_only_and_nothing_else_is()
    {
        JsonObject body = new() { ["nonce"] = Fixture.Random(32), ["agent_sig_kid"] = _f.AgentSig.PublicKey.Kid, ["agent_enc_kid"] = _f.AgentEnc.PublicKey.Kid };
        // No recipient encryption key is passed to BuildSigned, and the verified result then has a
        // null EncKid.
        string Signed(string typ, JsonObject b) => Envelope.BuildSigned(_f.ApplianceSig, _f.ApplianceEnc.PublicKey.Kid, Fixture.ApplianceId, Fixture.AgentId,
            typ, Fixture.NewId(), 1, Fixture.Now, Fixture.Now + 600, null, b);

        VerifiedEnvelope verified = Envelope.Verify(Signed("reconcile", body), _f.AgentContext(), Fixture.Now);
        Assert.Equal("reconcile", verified.Typ);
        Assert.Null(verified.EncKid);

        // reconcile is refused through the encrypting builder and heartbeat-ack through the
        // signed-only one, so each typ is tied to one form.
        Assert.Equal(Reason.TypNotAllowed, Assert.Throws<ProtocolException>(() => Envelope.Verify(_f.ToAgent("reconcile", body), _f.AgentContext(), Fixture.Now)).Reason);
        Assert.Equal(Reason.TypNotAllowed, Assert.Throws<ProtocolException>(() => Envelope.Verify(Signed("heartbeat-ack", HeartbeatAck()), _f.AgentContext(), Fixture.Now)).Reason);
    }

    [Fact]
    public void Refuses_wrong_direction_unknown_body_member_and_expired_envelope()
    {
        var context = _f.AgentContext();
        // heartbeat goes from agent to appliance, so an agent refuses one addressed to itself.
        Assert.Equal(Reason.TypNotAllowed, Assert.Throws<ProtocolException>(() => Envelope.Verify(_f.ToAgent("heartbeat", _f.Heartbeat()), context, Fixture.Now)).Reason);

        JsonObject extra = HeartbeatAck();
        // An extra member is refused with BodySchema, so the heartbeat-ack body is a closed
        // object.
        extra["note"] = "x";
        Assert.Equal(Reason.BodySchema, Assert.Throws<ProtocolException>(() => Envelope.Verify(_f.ToAgent("heartbeat-ack", extra, Fixture.NewId()), context, Fixture.Now)).Reason);

        Assert.Equal(Reason.BodySchema, Assert.Throws<ProtocolException>(() => Envelope.Verify(_f.ToAgent("heartbeat-ack", HeartbeatAck()), context, Fixture.Now)).Reason);

        string fresh = _f.ToAgent("heartbeat-ack", HeartbeatAck(), Fixture.NewId());
        // The envelope expires at Now + 600, so checking at Now + 1000 is 400 seconds past expiry.
        Assert.Equal(Reason.TimeExpired, Assert.Throws<ProtocolException>(() => Envelope.Verify(fresh, context, Fixture.Now + 1000)).Reason);
    }

    [Fact]
    public void A_task_is_taken_only_by_the_agent_it_names()
    {
        JsonObject Task(string agentId) => new()
        {
            ["task_id"] = Fixture.NewId(),
            ["attempt"] = 1,
            ["agent_id"] = agentId,
            ["target_server_id"] = null,
            ["target_generation"] = null,
            ["kind"] = "inventory",
            ["issued"] = Fixture.Now,
            ["expires"] = Fixture.Now + 600,
            ["stages"] = new JsonArray { new JsonObject { ["id"] = "s1", ["type"] = "shell", ["scriptPath"] = "inventory.sh", ["timeout"] = 60, ["failAction"] = "abort" } },
            ["variables"] = new JsonObject(),
            ["package"] = "",
        };

        Assert.Equal("task", Envelope.Verify(_f.ToAgent("task", Task(Fixture.AgentId)), _f.AgentContext(), Fixture.Now).Typ);
        // A task naming a random id other than the context's agent id is refused as a binding
        // mismatch, not a schema fault.
        Assert.Equal(Reason.BindingMismatch, Assert.Throws<ProtocolException>(() =>
            Envelope.Verify(_f.ToAgent("task", Task(Fixture.NewId())), _f.AgentContext(), Fixture.Now)).Reason);
    }

    [Fact]
    public void A_key_chain_signed_by_the_key_it_establishes_advances_the_pinned_chain()
    {
        var next = new EcdsaSigningKey(Curve.P256);
        // Pinned state: the appliance id, its current signing key as head, sequence 0, and its
        // encryption key.
        var pinned = new ChainState(Fixture.ApplianceId, _f.ApplianceSig.PublicKey, 0, _f.ApplianceEnc.PublicKey);
        // A rotate statement signed by the current head, with p set to the head's kid and q = 1,
        // names next as the new head.
        string statement = KeyChainTests.Statement(_f.ApplianceSig, Fixture.ApplianceId, "rotate", _f.ApplianceSig.PublicKey.Kid, 1, next.PublicKey);
        JsonObject body = new() { ["sig_statements"] = new JsonArray { statement }, ["enc_statements"] = new JsonArray() };

        // The envelope is signed by next, and it verifies because the key-chain body it carries
        // moves the head to next.
        VerifiedEnvelope verified = Envelope.Verify(_f.ToAgent("key-chain", body, signer: next), _f.AgentContext(pinned), Fixture.Now);

        Assert.NotNull(verified.Chain);
        Assert.True(verified.Chain.Head.SameKey(next.PublicKey));
        Assert.Equal(1, verified.Chain.Seq);

        // A message of another typ signed by a key the pinned chain does not hold is refused.
        var refused = Assert.Throws<ProtocolException>(() =>
            Envelope.Verify(_f.ToAgent("heartbeat-ack", HeartbeatAck(), Fixture.NewId(), next), _f.AgentContext(pinned), Fixture.Now));
        // The pinned context passed in is the same as before, so next is not its head and the
        // header kid is refused.
        Assert.Equal(Reason.HeaderKid, refused.Reason);
    }
}
