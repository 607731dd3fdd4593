using System.Security.Cryptography;
using System.Text;

namespace LorreNex.AgentProtocol;

/// <summary>
/// The 69-character install code "sbi1." + base64url(T || fp), where T is the
/// 32-byte pairing secret and fp is the appliance signing key's thumbprint
/// truncated to 16 bytes. LAD-014.
/// </summary>
public sealed class InstallCode
{
    /// <summary>
    /// The code text is this prefix followed by 64 base64url characters for 48 bytes (32 + 16), so
    /// 5 + 64 = 69.
    /// </summary>
    public const string Prefix = "sbi1.";
    /// <summary>
    /// Used as the HKDF salt for every derived key, so changing it changes the routing id and both
    /// MAC keys for codes already issued.
    /// </summary>
    public const string Salt = "lorrenex-agent-enroll-v1";

    private readonly byte[] _secret;
    private readonly byte[] _fingerprint;

    public InstallCode(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> fingerprint)
    {
        // Parse depends on these exact lengths when it slices the decoded 48 bytes into secret and
        // fingerprint.
        if (secret.Length != 32 || fingerprint.Length != 16)
        {
            throw new ArgumentException("T is 32 bytes and fp 16 bytes");
        }
        // Copied so later changes to the caller's buffers cannot alter the derived keys or the
        // pin.
        _secret = secret.ToArray();
        _fingerprint = fingerprint.ToArray();
    }

    public ReadOnlySpan<byte> Fingerprint => _fingerprint;
    /// <summary>
    /// The routing id is derived from the secret, so a peer can route by it without learning the
    /// secret.
    /// </summary>
    public string Rid => Base64Url.Encode(RoutingId());
    public string Text => Prefix + Base64Url.Encode(_secret.Concat(_fingerprint).ToArray());

    /// <summary>Issue a fresh pairing secret against the appliance's signing key.</summary>
    public static InstallCode Issue(EcPublicKey applianceSigKey) =>
        new(RandomNumberGenerator.GetBytes(32), applianceSigKey.Thumbprint.Slice(0, 16));

    public static InstallCode Parse(string code)
    {
        // The length is checked first, so after decoding the slices at 0..32 and 32..48 cannot run
        // past the end.
        if (Bytes.Utf8Length(code) != 69 || !code.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw ProtocolException.Because(Reason.CodeInvalid, "an install code is \"sbi1.\" and 64 base64url characters");
        }
        byte[] rest;
        try
        {
            rest = Base64Url.Decode(code[Prefix.Length..]);
        }
        catch (ProtocolException)
        {
            // Decode errors are re-raised as CodeInvalid so callers see a single reason for any
            // bad code.
            throw ProtocolException.Because(Reason.CodeInvalid, "install code is not base64url");
        }
        return new InstallCode(rest.AsSpan(0, 32), rest.AsSpan(32, 16));
    }

    public byte[] RoutingId() => Expand("routing-id");
    public byte[] OfferMacKey() => Expand("appliance-offer-mac");
    public byte[] RequestMacKey() => Expand("agent-request-mac");

    /// <summary>Check a presented public key against the code's fingerprint.</summary>
    public bool Pins(EcPublicKey applianceSigKey) =>
        CryptographicOperations.FixedTimeEquals(_fingerprint, applianceSigKey.Thumbprint.Slice(0, 16));

    /// <summary>
    /// Each label gives an independent 32-byte key from the same secret and salt, so the routing id
    /// and the two MAC keys never share a key.
    /// </summary>
    private byte[] Expand(string label) => HKDF.DeriveKey(HashAlgorithmName.SHA256, _secret, 32, Encoding.ASCII.GetBytes(Salt), Encoding.ASCII.GetBytes(label));
}
