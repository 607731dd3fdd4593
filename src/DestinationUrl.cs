using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorreNex.AgentProtocol;

/// <summary>
/// A destination URL that passed the egress policy's grammar gate, with the
/// parts the caller pins. Construct one through <see cref="Parse"/>, which
/// is the only way to obtain the value; a URL the gate refused has no such
/// value to act on.
/// </summary>
public sealed class DestinationUrl
{
    /// <summary>The default cloud URL.</summary>
    public const string CloudUrl = "https://cloud.lorrenex.com";

    /// <summary>The cloud host names.</summary>
    public static readonly IReadOnlyList<string> CloudHosts = ["cloud.lorrenex.com"];

    private DestinationUrl(string url, string host, bool isIpLiteral)
    {
        Url = url;
        Host = host;
        IsIpLiteral = isIpLiteral;
    }

    /// <summary>The accepted URL, exactly as submitted, for display.</summary>
    public string Url { get; }

    /// <summary>The ASCII-lowercased host, with brackets for an IPv6 literal.</summary>
    public string Host { get; }

    /// <summary>True when the host is an IPv4 or bracketed IPv6 literal.</summary>
    public bool IsIpLiteral { get; }

    /// <summary>True when the host is a cloud host or a subdomain of one.</summary>
    public bool IsCloudHost => CloudHosts.Any(cloud => Host == cloud || Host.EndsWith("." + cloud, StringComparison.Ordinal));

    /// <summary>
    /// Only https is accepted, with no query and no fragment; the path allows unreserved characters
    /// and percent escapes.
    /// </summary>
    private static readonly Regex Grammar = new(
        @"^https://(?<host>\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.\-]+)(?::(?<port>[1-9][0-9]{0,4}))?(?<path>/(?:[A-Za-z0-9\-._~/]|%[0-9A-Fa-f]{2})*)?\z",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

    private static readonly Regex AllDigits = new("^[0-9]+\\z", RegexOptions.CultureInvariant);
    private static readonly Regex Ipv4 = new(
        @"^(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])){3}\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex Label = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Validate a destination URL against the egress gate grammar. A URL the
    /// gate refuses throws <see cref="ProtocolException"/> with the given
    /// reason, <see cref="Reason.ConfigDestination"/> by default.
    /// </summary>
    public static DestinationUrl Parse(string url, Reason reason = Reason.ConfigDestination)
    {
        // The '@' check runs before the grammar, so any userinfo is refused even where the grammar
        // alone might match it.
        if (Bytes.Utf8Length(url) > 2048 || url.Contains('@'))
        {
            throw ProtocolException.Because(reason, "URL too long or carries userinfo");
        }

        Match match = Grammar.Match(url);
        if (!match.Success)
        {
            throw ProtocolException.Because(reason, "URL outside the destination grammar");
        }

        Group port = match.Groups["port"];
        // The grammar allows up to five digits with no leading zero, so 65536 to 99999 can still
        // match and are refused here.
        if (port.Success && port.Value.Length > 0
            && int.Parse(port.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture) > 65_535)
        {
            throw ProtocolException.Because(reason, "port");
        }

        // Host names compare case-insensitively; lowercasing first lets IsCloudHost and the label
        // pattern use ordinal checks.
        string host = match.Groups["host"].Value.ToLowerInvariant();
        if (host.StartsWith('['))
        {
            // The bracket characters are removed before the IPv6 check; the stored Host keeps
            // them.
            string inner = host[1..^1];
            if (!PhpIpFilter.IsValidIpv6(inner))
            {
                throw ProtocolException.Because(reason, "IPv6 literal");
            }
            return new DestinationUrl(url, host, true);
        }

        string[] labels = host.Split('.');
        // A host whose last label is all digits is treated as an IPv4 literal, so "host.123" is
        // refused rather than checked as a name.
        if (AllDigits.IsMatch(labels[^1]))
        {
            if (!Ipv4.IsMatch(host))
            {
                throw ProtocolException.Because(reason, "IPv4 literal");
            }
            return new DestinationUrl(url, host, true);
        }

        // 253 characters is the DNS limit for a name written without a trailing dot.
        if (host.Length > 253)
        {
            throw ProtocolException.Because(reason, "host name too long");
        }
        foreach (string dnsLabel in labels)
        {
            if (!Label.IsMatch(dnsLabel))
            {
                throw ProtocolException.Because(reason, "host label");
            }
        }
        return new DestinationUrl(url, host, false);
    }
}

/// <summary>
/// PHP's IPv6 address check (php_str_is_valid_ipv6) in C#, so IPv6-literal
/// classification matches PHP's.
/// </summary>
static class PhpIpFilter
{
    /// <summary>Does this parser accept the text as an IPv6 literal (brackets stripped)?</summary>
    public static bool IsValidIpv6(string text)
    {
        if (!text.Contains(':'))
        {
            return false;
        }

        int i = 0;
        int end = text.Length;
        int nodes = 0;
        int elision = -1;
        int dot = text.IndexOf('.');
        if (dot >= 0)
        {
            // The loop steps back from the first dot to the colon before it, so the IPv4 check
            // covers the whole dotted tail.
            while (dot > 0 && text[dot - 1] != ':')
            {
                dot--;
            }
            if (!IsValidIpv4(text.AsSpan(dot)))
            {
                return false;
            }
            end = dot;
            if (end < 2)
            {
                return false;
            }
            // A single ':' before the IPv4 part is left out of the hex groups.
            if (text[dot - 2] != ':')
            {
                end--;
            }
            // The dotted IPv4 tail counts as two 16-bit groups.
            nodes = 2;
        }

        while (i < end)
        {
            if (text[i] == ':')
            {
                if (++i >= end)
                {
                    return false;
                }
                if (text[i] == ':')
                {
                    if (elision >= 0)
                    {
                        return false;
                    }
                    // Each "::" is recorded once, and a second one is refused.
                    elision = nodes++;
                    if (++i == end)
                    {
                        // A text ending in "::" is complete at this point.
                        return nodes <= 8;
                    }
                }
                else if (i - 1 == 0)
                {
                    return false;
                }
            }
            int digits = 0;
            while (i < end && Uri.IsHexDigit(text[i]))
            {
                i++;
                digits++;
            }
            if (digits < 1 || digits > 4)
            {
                return false;
            }
            if (++nodes > 8)
            {
                return false;
            }
        }
        // Without "::" exactly eight groups are required; with it, fewer are allowed.
        return (elision >= 0 && nodes <= 8) || nodes == 8;
    }

    /// <summary>
    /// Strict dotted quad: four decimal octets up to 255, with no leading
    /// zeros.
    /// </summary>
    private static bool IsValidIpv4(ReadOnlySpan<char> text)
    {
        int i = 0;
        int quads = 0;
        while (i < text.Length)
        {
            if (text[i] < '0' || text[i] > '9')
            {
                return false;
            }
            bool leadingZero = text[i] == '0';
            int octetLength = 1;
            int octet = text[i++] - '0';
            while (i < text.Length && text[i] is >= '0' and <= '9')
            {
                octet = octet * 10 + (text[i++] - '0');
                if (octet > 255 || ++octetLength > 3)
                {
                    return false;
                }
            }
            // A leading zero is allowed only for an octet that is exactly "0", so "01" and "00"
            // are refused.
            if (leadingZero && (octet != 0 || octetLength > 1))
            {
                return false;
            }
            if (++quads == 4)
            {
                // A fourth octet must end the text; any trailing character fails.
                return i == text.Length;
            }
            if (i >= text.Length || text[i++] != '.')
            {
                return false;
            }
        }
        return false;
    }
}
