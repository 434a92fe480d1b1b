namespace PelvoTra.Services;

/// <summary>
/// The kinds of value a JSON document can hold, one per JSON type.
/// </summary>
internal enum JsonNodeKind
{
    Object,
    Array,
    String,
    Number,
    Boolean,
    Null,
}
