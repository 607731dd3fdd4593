/*
 * Tests the protocol's token layers from the bottom up: base64url text, EC public keys read from
 * JWKs, and compact JWS signed with ECDSA or HMAC-SHA256. Every rejection is checked through
 * Refusal, so each test asserts the specific Reason a ProtocolException carries, not just that
 * something failed.
 */
using System.Security.Cryptography;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol.Tests;

/// <summary>Base64url, EC public keys and compact JWS, the layers every message is made of.</summary>
public class TokenTests
{
    // 1·G on P-256; its RFC 7638 thumbprint was computed apart from this library.
    private static JsonObject Generator() => new()
    {
        ["kty"] = "EC",
        ["crv"] = "P-256",
        ["x"] = "axfR8uEsQkf4vOblY6RA8ncDfYEt6zOg9KE5RdiYwpY",
        ["y"] = "T-NC4v4af5uO5-tKfA-eFivOM1drMV7Oy7ZAaDe_UfU",
    };

    /// <summary>
    /// Assert.Throws matches the exact exception type, so a different exception, or none, fails the
    /// test before Reason is read.
    /// </summary>
    private static Reason Refusal(Action action) => Assert.Throws<ProtocolException>(action).Reason;

    [Fact]
    public void Base64url_round_trips_and_refuses_every_other_spelling()
    {
        // Traced: fb ff 01 gives sextets 62 63 60 1, which are "-_8B", and 02 gives "Ag"; the
        // URL-safe alphabet and the missing padding both show in the expected text.
        byte[] bytes = [0xfb, 0xff, 0x01, 0x02];
        Assert.Equal("-_8BAg", Base64Url.Encode(bytes));
        Assert.Equal(bytes, Base64Url.Decode("-_8BAg"));

        // Rejected in turn: padding, the standard '+', a 5-character length no byte count
        // produces, and a final 'h' whose spare low bits are not zero.
        foreach (string bad in new[] { "-_8BAg==", "+_8BAg", "-_8BA", "-_8BAh" })
        {
            Assert.Equal(Reason.B64uInvalid, Refusal(() => Base64Url.Decode(bad)));
        }
    }

    [Fact]
    public void An_EC_key_round_trips_its_JWK_and_is_named_by_its_RFC7638_thumbprint()
    {
        EcPublicKey key = EcPublicKey.FromJwk(Generator(), [Curve.P256]);

        // The expected value was computed separately from this library, so a match checks the
        // thumbprint code itself.
        Assert.Equal("xx0BcA-wMohw8atYDJOe6peGModklG2wRHBlXHMvl0M", key.Kid);
        Assert.Equal(StrictJson.Encode(Generator()), StrictJson.Encode(key.Jwk()));
    }

    [Fact]
    public void A_JWK_with_another_member_a_point_off_the_curve_or_a_curve_not_allowed_is_refused()
    {
        JsonObject With(string member, JsonValue value)
        {
            JsonObject jwk = Generator();
            jwk[member] = value;
            return jwk;
        }
        // Flipping y's low bit leaves a point the test expects to fail the curve check.
        byte[] y = Base64Url.Decode(Generator().Str("y"));
        y[^1] ^= 1;

        Assert.Equal(Reason.JwkInvalid, Refusal(() => EcPublicKey.FromJwk(With("d", "AQ"), [Curve.P256])));
        Assert.Equal(Reason.JwkInvalid, Refusal(() => EcPublicKey.FromJwk(With("y", Base64Url.Encode(y)), [Curve.P256])));
        // A coordinate equal to the field prime is out of range even though it has the right
        // width.
        Assert.Equal(Reason.JwkInvalid, Refusal(() => EcPublicKey.FromJwk(With("x", Base64Url.Encode(Curve.P256.PrimeBytes)), [Curve.P256])));
        Assert.Equal(Reason.JwkCurveNotAllowed, Refusal(() => EcPublicKey.FromJwk(Generator(), [Curve.P384])));
    }

    [Fact]
    public void A_platform_key_on_a_named_curve_outside_the_profile_is_refused_whatever_its_width()
    {
        using ECDsa brainpool = ECDsa.Create(ECCurve.NamedCurves.brainpoolP256r1);

        // brainpoolP256r1 is as wide as P-256, so the refusal has to rest on which curve it is.
        Assert.Throws<CryptographicException>(() => Curve.FromParameters(brainpool.ExportParameters(false)));
    }

    [Theory]
    [InlineData("P-256")]
    [InlineData("P-384")]
    public void An_ES_JWS_verifies_only_untouched_and_with_its_own_key(string crv)
    {
        var key = new EcdsaSigningKey(Curve.FromJwkName(crv)!);
        string compact = Jws.SignEs(key, "sb-test", [1, 2, 3]);

        Jws jws = Jws.Parse(compact, ["ES256", "ES384"], ["sb-test"]);
        jws.VerifyEs(key.PublicKey);
        Assert.Equal([1, 2, 3], jws.Payload.ToArray());

        string[] parts = compact.Split('.');
        // Only the payload changes, so Parse still succeeds and the signature check has to catch
        // it.
        parts[1] = Base64Url.Encode([1, 2, 4]);
        Assert.Equal(Reason.SigInvalid, Refusal(() => Jws.Parse(string.Join('.', parts), ["ES256", "ES384"], ["sb-test"]).VerifyEs(key.PublicKey)));
        // A new key on the same curve is refused as HeaderKid rather than SigInvalid.
        Assert.Equal(Reason.HeaderKid, Refusal(() => jws.VerifyEs(new EcdsaSigningKey(key.Curve).PublicKey)));
    }

    [Fact]
    public void An_HS256_JWS_verifies_only_with_its_MAC_key()
    {
        byte[] macKey = RandomNumberGenerator.GetBytes(32);
        Jws jws = Jws.Parse(Jws.MacHs256(macKey, "rid", "sb-test", [1]), ["HS256"], ["sb-test"]);

        jws.VerifyHs256(macKey, "rid");
        Assert.Equal(Reason.MacInvalid, Refusal(() => jws.VerifyHs256(RandomNumberGenerator.GetBytes(32), "rid")));
    }
}
