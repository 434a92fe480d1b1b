using ScintillaNET;

namespace PelvoTra.Services;

// Per-language Scintilla configuration: the lexer name, the file extensions it applies to,
// its keyword sets, the mapping of lexer styles to token kinds and extra lexer properties.
internal sealed class SyntaxLanguage
{
    public required string Name { get; init; }
    public string? Lexer { get; init; }
    public string[] Extensions { get; init; } = Array.Empty<string>();
    public string[] KeywordSets { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Keys are this lexer's Scintilla style numbers, each mapped to the token kind it is shown as.
    /// </summary>
    public Dictionary<int, TokenKind> Styles { get; init; } = new();
    public Dictionary<string, string> Properties { get; init; } = new();
}
