using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace LorreNex.AgentProtocol.Json;

/// <summary>
/// One strict-JSON value: null, a boolean, a safe integer, a string, an array or an object.
/// There is no fractional number, as the strict profile has none.
/// </summary>
public abstract class JsonValue
{
    /// <summary>A string, or JsonNull for null.</summary>
    public static implicit operator JsonValue(string? value) => value is null ? JsonNull.Instance : new JsonString(value);

    /// <summary>An integer.</summary>
    public static implicit operator JsonValue(long value) => new JsonNumber(value);

    /// <summary>A boolean.</summary>
    public static implicit operator JsonValue(bool value) => value ? JsonBool.True : JsonBool.False;
}

/// <summary>The JSON null.</summary>
public sealed class JsonNull : JsonValue
{
    private JsonNull()
    {
    }

    /// <summary>The one null value.</summary>
    public static JsonNull Instance { get; } = new();
}

/// <summary>A JSON true or false.</summary>
public sealed class JsonBool : JsonValue
{
    private JsonBool(bool value) => Value = value;

    /// <summary>JSON true.</summary>
    public static JsonBool True { get; } = new(true);

    /// <summary>JSON false.</summary>
    public static JsonBool False { get; } = new(false);

    /// <summary>The boolean.</summary>
    public bool Value { get; }
}

/// <summary>A JSON integer.</summary>
public sealed class JsonNumber(long value) : JsonValue
{
    /// <summary>The integer.</summary>
    public long Value { get; } = value;
}

/// <summary>A JSON string.</summary>
public sealed class JsonString(string value) : JsonValue
{
    /// <summary>The string.</summary>
    public string Value { get; } = value;
}

/// <summary>A JSON array, in element order.</summary>
public sealed class JsonArray : JsonValue, IEnumerable<JsonValue>
{
    private readonly List<JsonValue> _items = [];

    /// <summary>The number of elements.</summary>
    public int Count => _items.Count;

    /// <summary>The element at <paramref name="index"/>.</summary>
    public JsonValue this[int index] => _items[index];

    /// <summary>Append an element.</summary>
    public void Add(JsonValue item) => _items.Add(item);

    /// <inheritdoc />
    public IEnumerator<JsonValue> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A JSON object. Members keep their insertion order, which is the order they are written in.
/// The typed accessors are for members a schema has already checked: a missing member or one of
/// another type throws.
/// </summary>
public sealed class JsonObject : JsonValue, IEnumerable<KeyValuePair<string, JsonValue>>
{
    private readonly OrderedDictionary<string, JsonValue> _members = new(StringComparer.Ordinal);

    /// <summary>The member <paramref name="name"/>; setting null stores JSON null.</summary>
    [AllowNull]
    public JsonValue this[string name]
    {
        get => _members[name];
        set => _members[name] = value ?? JsonNull.Instance;
    }

    /// <summary>The number of members.</summary>
    public int Count => _members.Count;

    /// <summary>True when the object has a member <paramref name="name"/>.</summary>
    public bool Contains(string name) => _members.ContainsKey(name);

    /// <summary>Add a member unless one of that name exists.</summary>
    public bool TryAdd(string name, JsonValue value) => _members.TryAdd(name, value);

    /// <summary>The member <paramref name="name"/>, or null when absent.</summary>
    public JsonValue? Get(string name) => _members.GetValueOrDefault(name);

    /// <summary>A string member.</summary>
    public string Str(string name) => ((JsonString)this[name]).Value;

    /// <summary>An integer member.</summary>
    public long Int(string name) => ((JsonNumber)this[name]).Value;

    /// <summary>A boolean member.</summary>
    public bool Bool(string name) => ((JsonBool)this[name]).Value;

    /// <summary>An object member.</summary>
    public JsonObject Obj(string name) => (JsonObject)this[name];

    /// <summary>An array member.</summary>
    public JsonArray Arr(string name) => (JsonArray)this[name];

    /// <summary>A string member that may be null.</summary>
    public string? StrOrNull(string name) => this[name] is JsonNull ? null : Str(name);

    /// <summary>An integer member that may be null.</summary>
    public long? IntOrNull(string name) => this[name] is JsonNull ? null : Int(name);

    /// <inheritdoc />
    public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => _members.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
