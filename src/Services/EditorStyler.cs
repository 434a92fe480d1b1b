/*
 * Sets up a Scintilla editor's look and behavior in two steps. Configure sets theme-independent
 * behavior once per editor: tabs, selection, scrolling, margins and the find-highlight indicator.
 * Apply can run again whenever the language or theme changes. It resets all styles, loads the
 * language's lexer, properties and keyword sets, colors each lexer style through the chosen
 * palette, then sets margin, caret, selection and brace colors. The indicator slot FindIndicator
 * is shared with EditorSearch, which draws its match highlights into it.
 */
using ScintillaNET;

namespace PelvoTra.Services;

// Themes and highlights the editor from the chosen language's own Scintilla lexer,
// with a light and a dark palette.
internal static class EditorStyler
{
    /// <summary>
    /// Holds one theme's colors, with the syntax colors keyed by token kind rather than by lexer
    /// style number, so one palette serves every language.
    /// </summary>
    private sealed class Palette
    {
        public required Color Background { get; init; }
        public required Color Text { get; init; }
        public required Color LineNumber { get; init; }
        public required Color CaretLine { get; init; }
        public required Color Selection { get; init; }
        public required Color InactiveSelection { get; init; }
        public required Color BraceMatch { get; init; }
        public required Color FindMatch { get; init; }
        public required Dictionary<TokenKind, Color> Tokens { get; init; }

        /// <summary>
        /// A kind missing from Tokens falls back to the plain text color, so a palette need not
        /// list every kind.
        /// </summary>
        public Color ColorFor(TokenKind kind) =>
            Tokens.TryGetValue(kind, out Color color) ? color : Text;

        private static Color Hex(string hex) => ColorTranslator.FromHtml(hex);

        public static readonly Palette Light = new()
        {
            Background = Color.White,
            Text = Hex("#1f2328"),
            LineNumber = Hex("#8c959f"),
            CaretLine = Hex("#f6f8fa"),
            Selection = Hex("#b6d7ff"),
            InactiveSelection = Hex("#dde6f0"),
            BraceMatch = Hex("#dafbe1"),
            FindMatch = Hex("#f2cc60"),
            Tokens = new()
            {
                [TokenKind.Comment] = Hex("#6e7781"),
                [TokenKind.String] = Hex("#0a3069"),
                [TokenKind.Number] = Hex("#0550ae"),
                [TokenKind.Keyword] = Hex("#cf222e"),
                [TokenKind.Type] = Hex("#953800"),
                [TokenKind.Preprocessor] = Hex("#8250df"),
                [TokenKind.Tag] = Hex("#116329"),
                [TokenKind.Attribute] = Hex("#0550ae"),
                [TokenKind.Property] = Hex("#0550ae"),
                [TokenKind.Variable] = Hex("#953800"),
                [TokenKind.Function] = Hex("#8250df"),
                [TokenKind.Heading] = Hex("#0550ae"),
                [TokenKind.Emphasis] = Hex("#1f2328"),
                [TokenKind.Code] = Hex("#0a3069"),
                [TokenKind.Link] = Hex("#0969da"),
            },
        };

        public static readonly Palette Dark = new()
        {
            Background = ThemeColors.DarkDocument,
            Text = Hex("#c9d1d9"),
            LineNumber = Hex("#6e7681"),
            CaretLine = Hex("#161b22"),
            Selection = Hex("#264f78"),
            InactiveSelection = Hex("#2a3240"),
            BraceMatch = Hex("#2e4a33"),
            FindMatch = Hex("#9e6a03"),
            Tokens = new()
            {
                [TokenKind.Comment] = Hex("#8b949e"),
                [TokenKind.String] = Hex("#a5d6ff"),
                [TokenKind.Number] = Hex("#79c0ff"),
                [TokenKind.Keyword] = Hex("#ff7b72"),
                [TokenKind.Type] = Hex("#ffa657"),
                [TokenKind.Preprocessor] = Hex("#d2a8ff"),
                [TokenKind.Tag] = Hex("#7ee787"),
                [TokenKind.Attribute] = Hex("#79c0ff"),
                [TokenKind.Property] = Hex("#79c0ff"),
                [TokenKind.Variable] = Hex("#ffa657"),
                [TokenKind.Function] = Hex("#d2a8ff"),
                [TokenKind.Heading] = Hex("#79c0ff"),
                [TokenKind.Emphasis] = Hex("#c9d1d9"),
                [TokenKind.Code] = Hex("#a5d6ff"),
                [TokenKind.Link] = Hex("#58a6ff"),
            },
        };
    }

    // Listed best-first; the first present on the machine wins, with Courier New as
    // the last resort.
    internal static readonly Lazy<string> FontName = new(() =>
    {
        using System.Drawing.Text.InstalledFontCollection installed = new();
        // Compared case-insensitively, so a family reported with different casing still matches a
        // candidate.
        HashSet<string> families = installed.Families
            .Select(static family => family.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in new[] { "Cascadia Mono", "Consolas" })
        {
            if (families.Contains(candidate)) return candidate;
        }

        return "Courier New";
    });

    /// <summary>
    /// Indicator slot used for find highlights: Configure sets its shape, Apply its color, and
    /// EditorSearch selects it before filling or clearing ranges.
    /// </summary>
    internal const int FindIndicator = 8;
    /// <summary>
    /// Margin index that shows line numbers; every other margin stays at width zero.
    /// </summary>
    private const int LineNumberMargin = 0;
    internal const int FontSize = 10;

    /// <summary>
    /// Sets behavior only; no colors or fonts, which Apply handles.
    /// </summary>
    internal static void Configure(Scintilla editor)
    {
        editor.BorderStyle = ScintillaNET.BorderStyle.None;
        editor.Technology = Technology.DirectWrite;
        editor.TabWidth = 4;
        editor.IndentWidth = 4;
        editor.UseTabs = false;
        // Tab and Backspace inside indentation indent and unindent.
        editor.TabIndents = true;
        editor.BackspaceUnindents = true;
        editor.ScrollWidthTracking = true;
        editor.ScrollWidth = 1; // starts small; tracking widens it as needed
        editor.EndAtLastLine = false; // allow scrolling past the last line
        editor.MultipleSelection = true;
        editor.AdditionalSelectionTyping = true;
        editor.MouseSelectionRectangularSwitch = true;
        editor.PasteConvertEndings = true; // pasted line endings match the document's
        editor.WrapVisualFlags = WrapVisualFlags.None;
        editor.WrapIndentMode = WrapIndentMode.Same;
        editor.CaretWidth = 2;
        editor.CaretLineLayer = Layer.Base;
        editor.UsePopup(true); // the standard right-click menu

        // Every margin is hidden here, including the line-number one, which keeps width zero until
        // Apply calls UpdateLineNumberWidth.
        for (int index = 0; index < editor.Margins.Count; index++)
            editor.Margins[index].Width = 0;
        editor.Margins[LineNumberMargin].Type = MarginType.Number;

        Indicator highlight = editor.Indicators[FindIndicator];
        highlight.Style = IndicatorStyle.StraightBox;
        highlight.Under = true; // drawn under the text so it stays readable
        // Alpha runs 0 to 255, so the fill is fairly faint and the outline stronger.
        highlight.Alpha = 90;
        highlight.OutlineAlpha = 160;
    }

    internal static void Apply(Scintilla editor, SyntaxLanguage language, bool dark)
    {
        Palette palette = dark ? Palette.Dark : Palette.Light;

        // Resetting and then clearing from the new default wipes the previous language's token
        // colors, so restyles do not pile up. StyleClearAll must come after the default font and
        // colors are set, or the other styles copy stale values.
        editor.StyleResetDefault();
        Style style = editor.Styles[Style.Default];
        style.Font = FontName.Value;
        style.Size = FontSize;
        style.BackColor = palette.Background;
        style.ForeColor = palette.Text;
        editor.StyleClearAll(); // propagate the default style to every style number

        // Language-specific lexer configuration first; the margin/caret/selection/brace-match
        // colors below must win over anything a lexer sets in its own tables.
        editor.LexerName = language.Lexer ?? "null";
        foreach ((string key, string value) in language.Properties)
            editor.SetProperty(key, value);
        // The keyword set number is the array position: KeywordSets[0] goes to set 0, and so on.
        for (int set = 0; set < language.KeywordSets.Length; set++)
            editor.SetKeywords(set, language.KeywordSets[set]);

        // Only style ids listed by the language get token colors; any other id keeps the default
        // text color copied by StyleClearAll.
        foreach ((int styleId, TokenKind kind) in language.Styles)
        {
            Style tokenStyle = editor.Styles[styleId];
            tokenStyle.ForeColor = palette.ColorFor(kind);
            tokenStyle.Italic = kind == TokenKind.Comment;
            // Emphasis shares the plain text color in both palettes, so bold is what sets it
            // apart.
            tokenStyle.Bold = kind is TokenKind.Heading or TokenKind.Emphasis;
            tokenStyle.Underline = kind == TokenKind.Link;
        }

        // The line-number margin follows the palette.
        editor.Styles[Style.LineNumber].BackColor = palette.Background;
        editor.Styles[Style.LineNumber].ForeColor = palette.LineNumber;

        Style braceMatch = editor.Styles[Style.BraceLight];
        braceMatch.BackColor = palette.BraceMatch;
        braceMatch.Bold = true;

        editor.CaretForeColor = palette.Text;
        editor.CaretLineBackColor = palette.CaretLine;
        editor.SelectionBackColor = palette.Selection;
        editor.SelectionInactiveBackColor = palette.InactiveSelection;
        editor.WhitespaceTextColor = palette.LineNumber; // the (off by default) whitespace-visible dots
        editor.Indicators[FindIndicator].ForeColor = palette.FindMatch;

        UpdateLineNumberWidth(editor);
    }

    internal static void UpdateLineNumberWidth(Scintilla editor)
    {
        // At least three digits are measured, so the margin does not grow between 1 and 999 lines.
        // For 12,345 lines it measures "99999" in the line-number style and adds 16 pixels of
        // padding.
        int digits = Math.Max(3, editor.Lines.Count.ToString().Length);
        int width = editor.TextWidth(Style.LineNumber, new string('9', digits)) + 16;
        if (editor.Margins[LineNumberMargin].Width != width)
            editor.Margins[LineNumberMargin].Width = width;
    }
}
