using System.Text;
using System.Text.Json;

namespace PelvoTra.Services;

// Structural JSON model for the tree view. Nodes keep the UTF-8 byte offsets reported by the
// parser, so a node can be mapped back to its place in the source document.
internal sealed class JsonNode
{
    public string Name { get; init; }                // key in the parent, "[n]" for array elements, null for the root
    public JsonNodeKind Kind { get; init; }
    public string Value { get; set; }                // leaf content: string, number or true/false/null token
    public int Start { get; init; }                  // byte offset of the node's start (its member name inside an object)
    public int End { get; set; }                     // open nodes aren't closed yet while the parse is running
    public List<JsonNode> Children { get; } = new();
}

internal static class JsonTree
{
    // Builds the tree from a UTF-8 document, tracking byte positions; a malformed document
    // yields no tree but an error that names the position in 1-based line/column form.
    internal static JsonNode Parse(string text, out string error)
        => Parse(Encoding.UTF8.GetBytes(text), out error);
    /// <summary>
    /// On a malformed document this returns null with error set. Otherwise it returns the root, and
    /// error stays null.
    /// </summary>
    internal static JsonNode Parse(byte[] utf8, out string error)
    {
        error = null;
        // Nesting deeper than 256 levels is reported as a JsonException like any other syntax
        // error.
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,  // comments don't show up in the tree
            AllowTrailingCommas = true,
            MaxDepth = 256
        });
        try
        {
            var stack = new Stack<JsonNode>();
            JsonNode root = null;
            // These hold the pending member name and where it started, and the value token that
            // follows consumes them.
            string memberName = null;
            int memberStart = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    memberName = reader.GetString();
                    // An object member's node starts at its name, so its range covers both the
                    // "key" and the value.
                    memberStart = (int)reader.TokenStartIndex;
                    continue;
                }
                if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray)
                {
                    // The reader rejects unbalanced closers before this runs, so the matching
                    // container is always on top of the stack. BytesConsumed is the offset just
                    // past the closer.
                    stack.Pop().End = (int)reader.BytesConsumed;
                    continue;
                }

                // The parent is null only for the top-level value.
                JsonNode parent = stack.Count > 0 ? stack.Peek() : null;
                string name = null;
                int start = (int)reader.TokenStartIndex;
                // Array elements are named by index, so the third element is "[2]".
                if (parent?.Kind == JsonNodeKind.Object) { name = memberName; start = memberStart; }
                else if (parent?.Kind == JsonNodeKind.Array) { name = $"[{parent.Children.Count}]"; }

                var node = new JsonNode { Name = name, Kind = KindOf(reader.TokenType), Start = start };
                if (node.Kind is JsonNodeKind.Object or JsonNodeKind.Array)
                {
                    stack.Push(node);
                }
                else
                {
                    // ValueSpan holds the token without quotes and with escapes undecoded. A
                    // number like 1e3 therefore stays "1e3".
                    node.Value = Encoding.UTF8.GetString(reader.ValueSpan);
                    // Strings are shown with their escapes decoded; other leaves keep their raw token.
                    if (node.Kind == JsonNodeKind.String)
                        node.Value = reader.GetString();
                    node.End = (int)reader.BytesConsumed;
                }
                // Only one top-level value reaches this point, since the reader rejects a second
                // one.
                if (parent is not null) parent.Children.Add(node); else root = node;
            }
            if (root is null) error = "The document is empty.";
            return root;
        }
        catch (JsonException ex)
        {
            // e.g. "0123", which the lenient reader options still refuse.
            string message = ex.Message;
            int at = message.IndexOf(" LineNumber:", StringComparison.Ordinal);
            if (at > 0) message = message[..at]; // drop the reader's own position suffix; ours is added below
            // The exception's line and column are 0-based. LineNumber 0 with BytePositionInLine 4
            // becomes "Line 1, column 5", and the column counts bytes, not characters.
            error = $"Line {ex.LineNumber + 1}, column {ex.BytePositionInLine + 1}: {message}";
            return null;
        }
    }

    static JsonNodeKind KindOf(JsonTokenType token) => token switch
    {
        JsonTokenType.StartObject => JsonNodeKind.Object,
        JsonTokenType.StartArray => JsonNodeKind.Array,
        JsonTokenType.String => JsonNodeKind.String,
        JsonTokenType.Number => JsonNodeKind.Number,
        JsonTokenType.True or JsonTokenType.False => JsonNodeKind.Boolean,
        _ => JsonNodeKind.Null
    };

    // Tree row text: leaves show their value, containers show their size.
    internal static string Label(JsonNode node)
    {
        string name = node.Name ?? "root";
        // An object named "a" with three members reads "a {3}", and the tripled braces are escaped
        // literal braces.
        return node.Kind switch
        {
            JsonNodeKind.Object => $"{name} {{{node.Children.Count}}}",
            JsonNodeKind.Array => $"{name} [{node.Children.Count}]",
            JsonNodeKind.String => $"{name}: {StringPreview(node.Value)}",
            _ => $"{name}: {node.Value}"
        };
    }

    private static string StringPreview(string value)
    {
        // The value is split on \n and a trailing \r is trimmed, so "ab\r\ncd" shows as "ab…" (2
        // lines).
        string[] lines = value.Split('\n');
        string first = lines[0].TrimEnd('\r');
        // A first line longer than 120 characters is cut to 120 plus an ellipsis, and the ellipsis
        // is never added twice.
        if (first.Length > 120) first = first[..120] + "…";
        else if (lines.Length > 1) first += "…"; // hint that there's more past the first line
        return lines.Length == 1 ? $"\"{first}\"" : $"\"{first}\" ({lines.Length} lines)";
    }
}
