namespace PelvoTra.Services;

// The languages the editor highlights. Between them every TokenKind is shown by some lexer
// style; the style numbers are those of Lexilla's lexers.
internal static class SyntaxLanguages
{
    public static readonly SyntaxLanguage PlainText = new() { Name = "Plain Text" };

    public static readonly SyntaxLanguage Json = new()
    {
        Name = "JSON",
        Lexer = "json",
        Extensions = [".json"],
        KeywordSets = ["false null true"],
        Styles = new()
        {
            [1] = TokenKind.Number,
            [2] = TokenKind.String,
            [3] = TokenKind.String, // unterminated string
            [4] = TokenKind.Property,
            [11] = TokenKind.Keyword,
        },
    };

    private static readonly SyntaxLanguage Markdown = new()
    {
        Name = "Markdown",
        Lexer = "markdown",
        Extensions = [".md", ".markdown"],
        Styles = new()
        {
            [2] = TokenKind.Emphasis, // **strong**
            [3] = TokenKind.Emphasis, // __strong__
            [4] = TokenKind.Emphasis, // *em*
            [5] = TokenKind.Emphasis, // _em_
            [6] = TokenKind.Heading,
            [7] = TokenKind.Heading,
            [8] = TokenKind.Heading,
            [9] = TokenKind.Heading,
            [10] = TokenKind.Heading,
            [11] = TokenKind.Heading,
            [18] = TokenKind.Link,
            [19] = TokenKind.Code, // `code`
            [20] = TokenKind.Code, // ``code``
            [21] = TokenKind.Code, // fenced or indented block
        },
    };

    // The hypertext lexer reads both; with no HTML keyword list its tags and attributes come out
    // as "unknown", which are shown the same as known ones.
    private static readonly SyntaxLanguage XmlHtml = new()
    {
        Name = "XML/HTML",
        Lexer = "hypertext",
        Extensions = [".xml", ".xsd", ".xsl", ".xaml", ".svg", ".config", ".csproj", ".html", ".htm"],
        Styles = new()
        {
            [1] = TokenKind.Tag,
            [2] = TokenKind.Tag, // unknown tag
            [3] = TokenKind.Attribute,
            [4] = TokenKind.Attribute, // unknown attribute
            [5] = TokenKind.Number,
            [6] = TokenKind.String,
            [7] = TokenKind.String,
            [9] = TokenKind.Comment,
            [11] = TokenKind.Tag, // "/>"
            [12] = TokenKind.Preprocessor, // "<?"
            [13] = TokenKind.Preprocessor, // "?>"
        },
    };

    private static readonly SyntaxLanguage CSharp = new()
    {
        Name = "C#",
        Lexer = "cpp",
        Extensions = [".cs", ".csx"],
        KeywordSets =
        [
            "abstract add and as async await base break case catch checked class const continue default delegate do " +
            "else enum event explicit extern false file finally fixed for foreach get global goto if implicit in init " +
            "interface internal is lock nameof namespace new not null operator or out override params partial private " +
            "protected public readonly record ref remove required return sealed set sizeof stackalloc static struct " +
            "switch this throw true try typeof unchecked unsafe using value var virtual volatile when where while with yield",
            "bool byte char decimal double dynamic float int long nint nuint object sbyte short string uint ulong ushort void",
        ],
        Styles = new()
        {
            [1] = TokenKind.Comment, // /* */
            [2] = TokenKind.Comment, // //
            [3] = TokenKind.Comment, // /** */
            [15] = TokenKind.Comment, // ///
            [4] = TokenKind.Number,
            [5] = TokenKind.Keyword,
            [6] = TokenKind.String,
            [7] = TokenKind.String, // character
            [12] = TokenKind.String, // unterminated string
            [13] = TokenKind.String, // @"verbatim"
            [9] = TokenKind.Preprocessor,
            [16] = TokenKind.Type, // second keyword set
        },
        // With tracking on, code under an undefined symbol (#if DEBUG) is drawn in the
        // lexer's inactive styles, which this map leaves uncoloured.
        Properties = new() { ["lexer.cpp.track.preprocessor"] = "0" },
    };

    // The PowerShell lexer compares words lowercased, so the lists are lowercase.
    private static readonly SyntaxLanguage PowerShell = new()
    {
        Name = "PowerShell",
        Lexer = "powershell",
        Extensions = [".ps1", ".psm1", ".psd1"],
        KeywordSets =
        [
            "begin break catch class continue data default do dynamicparam else elseif end enum exit filter finally " +
            "for foreach from function hidden if in param process return static switch throw trap try until using while",
            "add-content clear-host copy-item export-csv foreach-object format-list format-table get-childitem " +
            "get-command get-content get-date get-help get-item get-location get-member get-process get-service " +
            "import-csv import-module invoke-command invoke-expression invoke-restmethod invoke-webrequest join-path " +
            "measure-object move-item new-item new-object out-file out-null read-host remove-item rename-item " +
            "select-object select-string set-content set-item set-location sort-object split-path start-process " +
            "start-sleep test-path where-object write-error write-host write-output write-verbose write-warning",
            "cat cd cls copy cp del dir echo gc gci gcm gi gm gps iex iwr ls md mv popd ps pushd pwd rm sls",
            "mkdir more prompt",
        ],
        Styles = new()
        {
            [1] = TokenKind.Comment,
            [13] = TokenKind.Comment, // <# #>
            [2] = TokenKind.String,
            [3] = TokenKind.String, // 'single-quoted'
            [14] = TokenKind.String, // @" "@
            [15] = TokenKind.String, // @' '@
            [4] = TokenKind.Number,
            [5] = TokenKind.Variable,
            [8] = TokenKind.Keyword,
            [9] = TokenKind.Function, // cmdlet
            [10] = TokenKind.Function, // alias
            [11] = TokenKind.Function,
        },
    };

    public static readonly IReadOnlyList<SyntaxLanguage> All = [PlainText, Json, Markdown, XmlHtml, CSharp, PowerShell];

    // No path, no extension or an unknown one is plain text.
    public static SyntaxLanguage ForFile(string? path)
    {
        string extension = Path.GetExtension(path) ?? string.Empty;
        if (extension.Length == 0) return PlainText;
        return All.FirstOrDefault(language => language.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) ?? PlainText;
    }
}
