using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlneRio.Core.Domain;

/// <summary>
/// A source-root-relative path made of child-local names joined by '/', never a resolved absolute
/// string. The root is the empty path. Each component is a name as enumerated on the source
/// volume, preserved byte-exactly. Construction rejects anything that could escape a root or
/// alias "this directory": separators, empty names, "." and "..".
/// </summary>
[JsonConverter(typeof(RelativePathJsonConverter))]
public readonly struct RelativePath : IEquatable<RelativePath>, IComparable<RelativePath>
{
    /// <summary>
    /// null in default(RelativePath); Value maps it to "", so the default value is the root and
    /// every member works on it.
    /// </summary>
    private readonly string? _value;

    private RelativePath(string value) => _value = value;

    public string Value => _value ?? "";

    public static RelativePath Root => default;

    /// <summary>
    /// One invalid component makes the whole result null; an empty sequence yields the root.
    /// </summary>
    public static RelativePath? FromComponents(IEnumerable<string> components)
    {
        var collected = components.ToList();
        foreach (var c in collected)
            if (!IsValidComponent(c)) return null;
        return new RelativePath(string.Join('/', collected));
    }

    /// <summary>Parse a path written with '/' separators.</summary>
    public static RelativePath? Parse(string raw)
    {
        // Split keeps empty parts, so "a//b" and a trailing "a/" fail on the empty component.
        if (raw.Length == 0) return Root;
        if (raw.StartsWith('/')) return null;
        foreach (var part in raw.Split('/'))
            if (!IsValidComponent(part)) return null;
        return new RelativePath(raw);
    }

    public static RelativePath ParseOrThrow(string raw) =>
        Parse(raw) ?? throw new ArgumentException($"Invalid relative path: {raw}", nameof(raw));

    /// <summary>
    /// Also rejects the platform's own separator, so on Windows a backslash inside a name is
    /// invalid.
    /// </summary>
    public static bool IsValidComponent(string component) =>
        component.Length > 0
        && component is not "." and not ".."
        && component.IndexOf('/') < 0
        && component.IndexOf(Path.DirectorySeparatorChar) < 0
        && component.IndexOf('\0') < 0;

    public bool IsRoot => Value.Length == 0;
    public string[] Components => IsRoot ? Array.Empty<string>() : Value.Split('/');
    /// <summary>
    /// Number of components: "a/b/c" gives 3, the root gives 0.
    /// </summary>
    public int Depth => IsRoot ? 0 : Value.Count(c => c == '/') + 1;
    public string LastComponent
    {
        get
        {
            var at = Value.LastIndexOf('/');
            return at < 0 ? Value : Value[(at + 1)..];
        }
    }

    /// <summary>Extension of the last component (text after its final '.'), "" when none.</summary>
    public string Extension
    {
        get
        {
            var name = LastComponent;
            var at = name.LastIndexOf('.');
            // A leading dot is not an extension: ".bashrc" gives "", "a.tar.gz" gives "gz", "a."
            // gives "".
            return at > 0 ? name[(at + 1)..] : "";
        }
    }

    public RelativePath? Parent
    {
        get
        {
            // The root has no parent; a top-level item's parent is the root.
            if (Value.Length == 0) return null;
            var at = Value.LastIndexOf('/');
            return at < 0 ? Root : new RelativePath(Value[..at]);
        }
    }

    /// <summary>Every ancestor from the root down to the direct parent; empty for a top-level item.</summary>
    public IReadOnlyList<RelativePath> Ancestors
    {
        get
        {
            var chain = new List<RelativePath>();
            // The root is left out: "a/b/c" gives ["a", "a/b"].
            for (var current = Parent; current is { IsRoot: false } path; current = path.Parent)
                chain.Add(path);
            chain.Reverse();
            return chain;
        }
    }

    public RelativePath? Appending(string component) =>
        IsValidComponent(component)
            ? new RelativePath(IsRoot ? component : Value + "/" + component)
            : null;

    /// <summary>A reserved hidden name beginning with ".".</summary>
    public bool IsDotName => LastComponent.StartsWith('.');

    /// <summary>
    /// The added "/" keeps "ab" from counting as under "a"; every path, the root included, is under
    /// the root.
    /// </summary>
    public bool IsSelfOrDescendant(RelativePath other) =>
        other.IsRoot || Value == other.Value || Value.StartsWith(other.Value + "/", StringComparison.Ordinal);

    public string ToFullPath(string root) => IsRoot ? root : Path.Join(root, Value);

    /// <summary>
    /// The key used when matching this path against another listing's paths. Keys are
    /// Unicode-normalized (form C); case-insensitive keys are also upper-cased.
    /// </summary>
    public string MatchKey(bool caseSensitive)
    {
        string normalized;
        // Already-normalized values are reused without a new string; a composed and a decomposed
        // accented name give the same key.
        if (Value.IsNormalized(NormalizationForm.FormC))
            normalized = Value;
        else
            normalized = Value.Normalize(NormalizationForm.FormC);
        return caseSensitive ? normalized : normalized.ToUpperInvariant();
    }

    public string DisplayText => IsRoot ? "/" : Value;
    public override string ToString() => DisplayText;

    /// <summary>
    /// Equality, hashing and ordering use the raw text without normalization, so two paths with the
    /// same MatchKey can still be unequal.
    /// </summary>
    public bool Equals(RelativePath other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is RelativePath other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    /// <summary>
    /// Ordinal: "B" sorts before "a".
    /// </summary>
    public int CompareTo(RelativePath other) => string.CompareOrdinal(Value, other.Value);

    public static bool operator ==(RelativePath left, RelativePath right) => left.Equals(right);
    public static bool operator !=(RelativePath left, RelativePath right) => !left.Equals(right);
    public static bool operator <(RelativePath left, RelativePath right) => left.CompareTo(right) < 0;
    public static bool operator >(RelativePath left, RelativePath right) => left.CompareTo(right) > 0;
}

public sealed class RelativePathJsonConverter : JsonConverter<RelativePath>
{
    public override RelativePath Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reads as the root.
        var raw = reader.GetString() ?? "";
        return RelativePath.Parse(raw) ?? throw new JsonException($"Invalid relative path: {raw}");
    }

    public override void Write(Utf8JsonWriter writer, RelativePath value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}
