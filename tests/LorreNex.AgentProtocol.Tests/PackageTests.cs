/*
 * Tests ConfigPackage.CheckShape and Accept, destination URL parsing and host classes, install
 * code parsing, and Jwe encryption. Most cases take a valid input from Fixture, change one thing,
 * and compare the Reason of the thrown ProtocolException.
 */
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol.Tests;

/// <summary>Config packages, destination URLs, install codes and the JWE layer.</summary>
public class PackageTests
{
    /// <summary>
    /// Applies one change to a fresh valid config and returns the reason CheckShape refuses it
    /// with; the test fails if nothing is thrown.
    /// </summary>
    private static Reason ShapeFault(Action<JsonObject> change)
    {
        JsonObject config = Fixture.Config(Fixture.AgentId);
        change(config);
        return Assert.Throws<ProtocolException>(() => ConfigPackage.CheckShape(config, Fixture.Now)).Reason;
    }

    [Fact]
    public void A_config_is_refused_for_its_bounds_cross_fields_and_destinations()
    {
        // The unchanged config passes, so each refusal below comes from its one change.
        ConfigPackage.CheckShape(Fixture.Config(Fixture.AgentId), Fixture.Now);

        Assert.Equal(Reason.ConfigSchema, ShapeFault(c => c["schema"] = 2));
        Assert.Equal(Reason.ConfigBounds, ShapeFault(c => c.Obj("checkin")["interval_s"] = 10));
        // connect_s raised from 5 to 30 equals request_s, and the refusal is cross-field rather
        // than bounds.
        Assert.Equal(Reason.ConfigCrossField, ShapeFault(c => c.Obj("timeouts")["connect_s"] = 30));
        // Setting the level to debug while debug_until stays null is refused as cross-field.
        Assert.Equal(Reason.ConfigCrossField, ShapeFault(c => c.Obj("log")["level"] = "debug"));
        // A cloud URL with an added path in the direct slot, and a non-cloud host in the cloud
        // slot, both break the destination rules.
        Assert.Equal(Reason.ConfigDestination, ShapeFault(c => ((JsonObject)c.Arr("destinations")[0])["url"] = DestinationUrl.CloudUrl + "/x"));
        Assert.Equal(Reason.ConfigDestination, ShapeFault(c => ((JsonObject)c.Arr("destinations")[1])["url"] = "https://example.net"));
    }

    [Fact]
    public void Accept_splits_destinations_by_the_cloud_policy()
    {
        JsonObject config = Fixture.Config(Fixture.AgentId);

        // The third argument is the version already held; config_version 1 passes over 0, and
        // ConfigVersion is thrown when 1 is given.
        AcceptedConfig asking = ConfigPackage.Accept(config, Fixture.AgentId, 0, cloudDeny: false, optOutFlag: true, fromConfirmation: false);
        // With opt-out set but not yet confirmed, both destinations stay permitted and
        // confirmation is requested.
        Assert.True(asking.NeedsConfirmation);
        Assert.Equal([0, 1], asking.Permitted);

        AcceptedConfig optedOut = ConfigPackage.Accept(config, Fixture.AgentId, 0, cloudDeny: false, optOutFlag: true, fromConfirmation: true);
        Assert.False(optedOut.NeedsConfirmation);
        Assert.Equal([1], optedOut.Dropped);

        // cloudDeny drops the cloud destination without asking and keeps the direct one.
        AcceptedConfig denied = ConfigPackage.Accept(config, Fixture.AgentId, 0, cloudDeny: true, optOutFlag: false, fromConfirmation: false);
        Assert.Equal([0], denied.Permitted);
        Assert.Equal([1], denied.Dropped);

        Assert.Equal(Reason.ConfigVersion, Assert.Throws<ProtocolException>(() => ConfigPackage.Accept(config, Fixture.AgentId, 1, false, false, false)).Reason);
        Assert.Equal(Reason.ConfigAgentId, Assert.Throws<ProtocolException>(() => ConfigPackage.Accept(config, Fixture.NewId(), 0, false, false, false)).Reason);

        // With only the cloud destination left, cloudDeny leaves no permitted destination.
        config["destinations"] = new JsonArray { config.Arr("destinations")[1] };
        Assert.Equal(Reason.ConfigNoPermittedDestination, Assert.Throws<ProtocolException>(() => ConfigPackage.Accept(config, Fixture.AgentId, 0, true, false, false)).Reason);
    }

    [Theory]
    [InlineData("https://user@appliance.example.net")]
    [InlineData("http://appliance.example.net")]
    [InlineData("https://appliance.example.net:65536")]
    [InlineData("https://host.123")]
    [InlineData("https://[1::2::3]")]
    [InlineData("https://-bad.example.net")]
    [InlineData("https://app_01.example.net")]
    public void Destination_urls_outside_the_grammar_are_refused(string url)
    {
        // The cases are: userinfo, an http scheme, port 65536, an all-digit last label, a
        // malformed IPv6 literal, a leading hyphen, and an underscore. The reason passed in is the
        // one thrown.
        Assert.Equal(Reason.BodySchema, Assert.Throws<ProtocolException>(() => DestinationUrl.Parse(url, Reason.BodySchema)).Reason);
    }

    [Fact]
    public void Destination_urls_the_gate_passes_classify_their_host()
    {
        // IPv4-mapped IPv6 and plain IPv4 count as IP literals, and port 65535 is accepted.
        Assert.True(DestinationUrl.Parse("https://[::ffff:192.0.2.1]:443/a").IsIpLiteral);
        Assert.True(DestinationUrl.Parse("https://192.0.2.1:65535").IsIpLiteral);
        Assert.False(DestinationUrl.Parse("https://appliance.example.net/agent").IsIpLiteral);
        Assert.True(DestinationUrl.Parse("https://eu.cloud.lorrenex.com").IsCloudHost);
        // A host sharing the trailing characters without a dot boundary is not a cloud host.
        Assert.False(DestinationUrl.Parse("https://notcloud.lorrenex.com").IsCloudHost);
    }

    [Fact]
    public void An_install_code_of_the_wrong_form_is_refused()
    {
        string text = InstallCode.Issue(new Fixture().ApplianceSig.PublicKey).Text;
        // The bad forms are the valid code with its last character cut, with its first four
        // characters replaced, and with a plus as its last character.
        foreach (string bad in new[] { text[..^1], "sbi2" + text[4..], text[..^1] + "+" })
        {
            Assert.Equal(Reason.CodeInvalid, Assert.Throws<ProtocolException>(() => InstallCode.Parse(bad)).Reason);
        }
    }

    [Fact]
    public void A_JWE_opens_only_for_its_recipient_and_untouched()
    {
        var f = new Fixture();
        string compact = Jwe.Encrypt(f.AgentEnc.PublicKey, "sb-test", [1, 2, 3]);
        Assert.Equal([1, 2, 3], Jwe.Decrypt(compact, "sb-test", Fixture.Keys(f.AgentEnc)).Plaintext);

        Assert.Equal(Reason.KeyUnknown, Assert.Throws<ProtocolException>(() => Jwe.Decrypt(compact, "sb-test", Fixture.Keys(f.ApplianceEnc))).Reason);
        // sb-other does not match the sb-test typ the message was encrypted under.
        Assert.Equal(Reason.HeaderTyp, Assert.Throws<ProtocolException>(() => Jwe.Decrypt(compact, "sb-other", Fixture.Keys(f.AgentEnc))).Reason);
        string[] parts = compact.Split('.');
        // In compact JWE the fourth segment is the ciphertext, so replacing it makes authenticated
        // decryption fail.
        parts[3] = Base64Url.Encode([9, 9, 9]);
        Assert.Equal(Reason.DecryptFailed, Assert.Throws<ProtocolException>(() => Jwe.Decrypt(string.Join('.', parts), "sb-test", Fixture.Keys(f.AgentEnc))).Reason);
        parts = compact.Split('.');
        // The second segment is the encrypted key; a short value put there is refused with
        // JweEncryptedKey.
        parts[1] = "AQ";
        Assert.Equal(Reason.JweEncryptedKey, Assert.Throws<ProtocolException>(() => Jwe.Decrypt(string.Join('.', parts), "sb-test", Fixture.Keys(f.AgentEnc))).Reason);
    }
}
