/*
 * Applies lists of signing-key and encryption-key statements to a pinned agent chain with
 * KeyChain.Apply. It checks the resulting head, encryption key and sequence, or the refusal
 * reason. Statement signs each statement. The pinned state is at sequence 4, so the first
 * statement carries q = 5 and the next one q = 6, counted across both lists.
 */
using System.Numerics;
using LorreNex.AgentProtocol.Json;
using LorreNex.AgentProtocol.Keys;

namespace LorreNex.AgentProtocol.Tests;

public class KeyChainTests
{
    private readonly Fixture _f = new();

    /// <summary>A key statement by <paramref name="signer"/>; a null key makes a revoke's null jwk and fp.</summary>
    internal static string Statement(IProtocolSigningKey signer, string owner, string subtype, string p, long q, EcPublicKey? key,
        long iat = Fixture.Now, string? fp = null)
    {
        // fp defaults to the new key's kid and jwk to its public form; both are null for a revoke,
        // and a caller-given fp lets a test make them disagree.
        JsonObject payload = new()
        {
            ["v"] = 1,
            ["o"] = owner,
            ["subtype"] = subtype,
            ["p"] = p,
            ["q"] = q,
            ["fp"] = fp ?? key?.Kid,
            ["jwk"] = key?.Jwk(),
            ["iat"] = iat,
        };
        return Jws.SignEs(signer, "sb-keystmt", StrictJson.EncodeUtf8(payload));
    }

    /// <summary>
    /// A new state on each read: the agent as owner, its signing key as head at sequence 4, and its
    /// agreement key.
    /// </summary>
    private ChainState Pinned => new(Fixture.AgentId, _f.AgentSig.PublicKey, 4, _f.AgentEnc.PublicKey);

    private ChainState Apply(string[] sig, string[] enc, bool allowTestKeys = false) =>
        KeyChain.Apply(sig.Select(s => (JsonValue)s), enc.Select(s => (JsonValue)s), Pinned, Fixture.Now, allowTestKeys);

    [Fact]
    public void Applies_a_sig_rotation_then_an_enc_rotation_signed_by_the_new_head()
    {
        var nextSig = new EcdsaSigningKey(Curve.P384);
        using var nextEnc = EcdhAgreementKey.Generate(Curve.P256);
        string sig = Statement(_f.AgentSig, Fixture.AgentId, "rotate", _f.AgentSig.PublicKey.Kid, 5, nextSig.PublicKey);
        // The enc rotation names the old encryption kid as predecessor but is signed by nextSig,
        // which became head through the sig statement, so sig statements take effect first.
        string enc = Statement(nextSig, Fixture.AgentId, "rotate", _f.AgentEnc.PublicKey.Kid, 6, nextEnc.PublicKey);

        ChainState state = Apply([sig], [enc]);

        Assert.True(state.Head.SameKey(nextSig.PublicKey));
        Assert.True(state.EncKey!.SameKey(nextEnc.PublicKey));
        Assert.Equal(6, state.Seq);
    }

    [Fact]
    public void An_enc_revoke_withdraws_the_key_and_a_sig_revoke_is_refused()
    {
        string revoke = Statement(_f.AgentSig, Fixture.AgentId, "revoke", _f.AgentEnc.PublicKey.Kid, 5, null);
        Assert.Null(Apply([], [revoke]).EncKey);

        string sigRevoke = Statement(_f.AgentSig, Fixture.AgentId, "revoke", _f.AgentSig.PublicKey.Kid, 5, null);
        // Revoke is accepted for the encryption key, but a revoke of the signing head is refused
        // as a subtype fault.
        Assert.Equal(Reason.KeystmtSubtype, Assert.Throws<ProtocolException>(() => Apply([sigRevoke], [])).Reason);

        // With the encryption key withdrawn, a further enc statement has no predecessor.
        string again = Statement(_f.AgentSig, Fixture.AgentId, "revoke", _f.AgentEnc.PublicKey.Kid, 6, null);
        // The q = 5 revoke clears the encryption key, so the q = 6 revoke has no current key to
        // name as predecessor.
        Assert.Equal(Reason.KeystmtPredecessor, Assert.Throws<ProtocolException>(() => Apply([], [revoke, again])).Reason);
    }

    [Fact]
    public void Refuses_a_statement_that_breaks_a_chain_rule()
    {
        var next = new EcdsaSigningKey(Curve.P256).PublicKey;
        var other = new EcdsaSigningKey(Curve.P256);
        // Each case changes one thing from a valid rotate at q = 5. The changes are: the appliance
        // as owner, q = 6, an iat 301 seconds ahead, the encryption kid as predecessor, the head's
        // kid as fp, the head's key or the agent's encryption key as the new key, an unknown
        // subtype, or a signer other than the head.
        string head = _f.AgentSig.PublicKey.Kid;
        (string Statement, Reason Reason)[] cases =
        [
            (Statement(_f.AgentSig, Fixture.ApplianceId, "rotate", head, 5, next), Reason.KeystmtOwner),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", head, 6, next), Reason.KeystmtSeq),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", head, 5, next, iat: Fixture.Now + 301), Reason.TimeNotYetValid),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", _f.AgentEnc.PublicKey.Kid, 5, next), Reason.KeystmtPredecessor),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", head, 5, next, fp: head), Reason.FpMismatch),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", head, 5, _f.AgentSig.PublicKey), Reason.KeystmtSameKey),
            (Statement(_f.AgentSig, Fixture.AgentId, "rotate", head, 5, _f.AgentEnc.PublicKey), Reason.EncKeyEqualsSigKey),
            (Statement(_f.AgentSig, Fixture.AgentId, "retire", head, 5, next), Reason.KeystmtSubtype),
            (Statement(other, Fixture.AgentId, "rotate", head, 5, next), Reason.HeaderKid),
        ];
        foreach (var (statement, reason) in cases)
        {
            // Each case runs alone against a new pinned state, so one case cannot change the next.
            Assert.Equal(reason, Assert.Throws<ProtocolException>(() => Apply([statement], [])).Reason);
        }
    }

    [Fact]
    public void A_test_key_k_times_G_is_refused_unless_allowed()
    {
        // 16 times the P-256 base point gives a key with a small private scalar; such a key is
        // refused unless allowTestKeys is set.
        var (x, y) = EcMath.MultiplyBase(Curve.P256, new BigInteger(16))!.Value;
        EcPublicKey testKey = EcPublicKey.FromCoordinates(Curve.P256, Curve.P256.ToFixed(x), Curve.P256.ToFixed(y));
        string statement = Statement(_f.AgentSig, Fixture.AgentId, "rotate", _f.AgentSig.PublicKey.Kid, 5, testKey);

        Assert.Equal(Reason.TestKeyRefused, Assert.Throws<ProtocolException>(() => Apply([statement], [])).Reason);
        Assert.True(Apply([statement], [], allowTestKeys: true).Head.SameKey(testKey));
    }
}
