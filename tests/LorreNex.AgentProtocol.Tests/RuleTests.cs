/*
 * Calls the Schema rule builders, Times.Check and StrictJson directly. Each Rule takes a value and
 * the Reason to throw. Cases pair an accepted value with near misses to pin each boundary.
 */
using System.Text.RegularExpressions;
using LorreNex.AgentProtocol.Json;

namespace LorreNex.AgentProtocol.Tests;

/// <summary>The schema, time and strict-JSON rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Passes ConfigBounds and expects it back, so a rule throws the reason its caller gives.
    /// </summary>
    private static void Refused(Rule rule, JsonValue value) =>
        Assert.Equal(Reason.ConfigBounds, Assert.Throws<ProtocolException>(() => rule(value, Reason.ConfigBounds)).Reason);

    private static JsonArray Array(params JsonValue[] items)
    {
        JsonArray array = [];
        foreach (JsonValue item in items)
        {
            array.Add(item);
        }
        return array;
    }

    [Fact]
    public void A_closed_object_takes_exactly_its_members_and_an_open_one_more()
    {
        var members = new (string, Rule)[] { ("a", Schema.Int(0, 9)), ("b", Schema.Nullable(Schema.Bool())) };
        // Nullable lets b be null, but b must still be present; the case below that omits it is
        // refused.
        Schema.Object(members)(new JsonObject { ["a"] = 1, ["b"] = null }, Reason.ConfigBounds);

        Refused(Schema.Object(members), new JsonObject { ["a"] = 1, ["b"] = true, ["c"] = 0 });
        Refused(Schema.Object(members), new JsonObject { ["a"] = 1, ["c"] = 0 });
        Refused(Schema.Object(members), new JsonObject { ["a"] = 10, ["b"] = true });
        // ObjectAllowingExtra still checks a and b but lets c through.
        Schema.ObjectAllowingExtra(members)(new JsonObject { ["a"] = 1, ["b"] = true, ["c"] = 0 }, Reason.ConfigBounds);
    }

    [Fact]
    public void Lists_check_their_bounds_order_and_duplicates()
    {
        Rule sorted = Schema.List(Schema.String(8), 1, 3, sortedUnique: true);
        // B before a is in order, so strings compare by code unit, with uppercase first.
        sorted(Array("B", "a"), Reason.ConfigBounds);
        Refused(sorted, Array("a", "B"));
        Refused(sorted, Array("a", "a"));
        Refused(sorted, Array());
        // 10 before 9 is refused, so integers compare by value, not as text.
        Refused(Schema.List(Schema.Int(0, 99), 0, 3, sortedUnique: true), Array(10, 9));

        // distinct forbids repeats but, unlike sortedUnique, accepts any order.
        Rule distinct = Schema.List(Schema.Int(0, 99), 0, 3, distinct: true);
        distinct(Array(2, 1), Reason.ConfigBounds);
        Refused(distinct, Array(1, 2, 1));
    }

    [Fact]
    public void Strings_are_measured_in_UTF8_bytes_and_matched_whole()
    {
        // Each é is two UTF-8 bytes: two of them make 4 bytes and fit, while three make 6 bytes
        // and exceed the limit.
        Schema.String(4, minLength: 1)("éé", Reason.ConfigBounds);
        Refused(Schema.String(4), "ééé");
        Refused(Schema.String(4, minLength: 1), "");
        Refused(Schema.String(8, new Regex("^[a-z]+\\z")), "ab1");

        // Uppercase hex passes by default but is refused when lowercase is set, and the hyphens
        // are required.
        Schema.Uuid()("0B9F4C1E-2A6D-4E8F-9C3B-5D7A1E2F3C4D", Reason.ConfigBounds);
        Refused(Schema.Uuid(lowercase: true), "0B9F4C1E-2A6D-4E8F-9C3B-5D7A1E2F3C4D");
        Refused(Schema.Uuid(), "0b9f4c1e2a6d4e8f9c3b5d7a1e2f3c4d");

        // Keys must match the pattern and be at most 3 long, values follow Int(0, 1), and there
        // are at most 2 entries.
        Rule map = Schema.Map(new Regex("^[a-z]+\\z"), 3, Schema.Int(0, 1), 2);
        map(new JsonObject { ["ab"] = 1 }, Reason.ConfigBounds);
        Refused(map, new JsonObject { ["abcd"] = 1 });
        Refused(map, new JsonObject { ["a"] = 0, ["b"] = 0, ["c"] = 0 });
    }

    [Fact]
    public void Binary_fields_are_canonical_base64url_of_their_width()
    {
        // AAE is three characters for exactly two bytes. AA holds one byte. AAF has non-zero spare
        // bits, so it is not canonical.
        Schema.Bytes(2)("AAE", Reason.ConfigBounds);
        Refused(Schema.Bytes(2), "AA");
        Refused(Schema.Bytes(2), "AAF");
        Refused(Schema.Kid(), Base64Url.Encode(new byte[31]));
        // Blob sets a maximum: 3 bytes pass Blob(3) and fail Blob(2).
        Schema.Blob(3)("AQID", Reason.ConfigBounds);
        Refused(Schema.Blob(2), "AQID");

        // Base64url characters and dots pass, including empty segments; a plus is refused, and the
        // dots count toward the length.
        Schema.Compact(16)("ab..c-d.e_f", Reason.ConfigBounds);
        Refused(Schema.Compact(16), "ab.c+d");
        Refused(Schema.Compact(4), "ab.cd");
    }

    [Theory]
    [InlineData(1000, 1600, 699, Reason.TimeNotYetValid)]
    [InlineData(1000, 87401, 1000, Reason.LifetimeExceeded)]
    [InlineData(1000, 1000, 1000, Reason.LifetimeExceeded)]
    [InlineData(1000, 1600, 1901, Reason.TimeExpired)]
    public void Times_refuse_outside_the_window(long iat, long exp, long now, Reason reason)
    {
        // The lifetime cap is 86400. The cases are: now 699 is 301 before iat, exp 87401 gives a
        // lifetime of 86401, iat equal to exp gives a zero lifetime, and now 1901 is 301 past exp.
        Assert.Equal(reason, Assert.Throws<ProtocolException>(() => Times.Check(iat, exp, now, 86400, strictWindows: true)).Reason);
    }

    [Fact]
    public void Times_take_the_skew_and_a_zero_lifetime_when_not_strict()
    {
        // Exactly 300 seconds before iat or after exp passes, and a zero lifetime passes when
        // strictWindows is off.
        Times.Check(1000, 1600, 700, 86400, strictWindows: true);
        Times.Check(1000, 1600, 1900, 86400, strictWindows: true);
        Times.Check(1000, 1000, 1000, 86400, strictWindows: false);
    }

    [Fact]
    public void Strict_JSON_keeps_member_order_and_refuses_what_the_profile_forbids()
    {
        const string text = "{\"z\":[1,-9007199254740991,true,null],\"a\":{\"s\":\"\\u2028\\\"\"}}";
        Assert.Equal(text, StrictJson.Encode(StrictJson.DecodeObject(System.Text.Encoding.UTF8.GetBytes(text))));
        // An object holding 15 nested arrays, 16 levels in all, is within the depth limit.
        StrictJson.DecodeObject(System.Text.Encoding.UTF8.GetBytes("{\"a\":" + new string('[', 15) + new string(']', 15) + "}"));

        (string Json, Reason Reason)[] cases =
        [
            ("{\"a\":1,\"a\":2}", Reason.JsonDuplicateKey),
            ("{\"a\":1.5}", Reason.JsonNumberInvalid),
            ("{\"a\":1e2}", Reason.JsonNumberInvalid),
            ("{\"a\":-0}", Reason.JsonNumberInvalid),
            ("\uFEFF{}", Reason.JsonInvalid),
            ("{\"a\":9007199254740992}", Reason.JsonNumberInvalid),
            ("{\"a\":1,}", Reason.JsonInvalid),
            ("{\"a\":\"\\ud800\"}", Reason.JsonInvalid),
            (new string('[', 16).Insert(0, "{\"a\":") + new string(']', 16) + "}", Reason.JsonLimits),
            (string.Concat(Enumerable.Repeat("{\"a\":", 16)) + "{}" + new string('}', 16), Reason.JsonLimits),
        ];
        // The cases are: a repeated key, a fraction, an exponent, negative zero, a byte-order
        // mark, 2^53, a trailing comma, a lone surrogate, and 17 levels of nesting through arrays
        // or through objects.
        foreach (var (json, reason) in cases)
        {
            Assert.Equal(reason, Assert.Throws<ProtocolException>(() => StrictJson.DecodeObject(System.Text.Encoding.UTF8.GetBytes(json))).Reason);
        }
    }
}
