namespace PelvoTra.Services;

// Find and replace through Scintilla's native search, which supports regex, whole
// word and match case, and works on huge files.
internal static class EditorSearch
{
    // Caps the work on the UI thread: an empty-matching regex advances one character
    // per iteration, so a short needle over a multi-megabyte file would otherwise
    // produce millions of indicator operations.
    private const int MaxHighlights = 10000;

    // SearchInTarget reports -1 both for "no match" and for a pattern that does not
    // compile; only the editor's status tells them apart. Without this a half-typed
    // regex silently reads as zero matches.
    private const int InvalidRegex = -2;

    private static void Prepare(ScintillaNET.Scintilla editor, SearchQuery query)
    {
        ScintillaNET.SearchFlags flags = 0;
        if (query.MatchCase) flags |= ScintillaNET.SearchFlags.MatchCase;
        if (query.WholeWord) flags |= ScintillaNET.SearchFlags.WholeWord;
        // Cxx11Regex selects Scintilla's C++11 regex engine instead of its basic one.
        if (query.Regex) flags |= ScintillaNET.SearchFlags.Regex | ScintillaNET.SearchFlags.Cxx11Regex;
        editor.SearchFlags = flags;
    }

    private static int Search(
        ScintillaNET.Scintilla editor, SearchQuery query, int start, int end)
    {
        Prepare(editor, query);
        editor.TargetStart = start;
        editor.TargetEnd = end;
        // Status is reset first so a regex error left by an earlier search is not read as this
        // search's failure.
        editor.Status = ScintillaNET.Status.Ok;
        int position = editor.SearchInTarget(query.Text);
        if (position < 0 && editor.Status == ScintillaNET.Status.WarnRegex)
        {
            // Clear the warning so it does not linger into later searches.
            editor.Status = ScintillaNET.Status.Ok;
            return InvalidRegex;
        }

        return position;
    }

    private static int Replace(
        ScintillaNET.Scintilla editor, SearchQuery query, string replacement) =>
        query.Regex ? editor.ReplaceTargetRe(ToScintillaReplacement(replacement)) : editor.ReplaceTarget(replacement);

    // Scintilla's replacement syntax is its own (\1..\9, \0) and does not understand the
    // .NET/Notepad-style `$1` the user typed, so without this every `$` came out literally.
    // `$&` (whole match) maps to \0; `$$` is a literal dollar. Scoped to Regex queries:
    // a plain replacement has no backreferences.
    internal static string ToScintillaReplacement(string replacement)
    {
        System.Text.StringBuilder result = new(replacement.Length);
        for (int index = 0; index < replacement.Length; index++)
        {
            char current = replacement[index];
            // '\0' stands for "no next character", so a trailing '$' or '\' falls through to be
            // copied literally.
            char next = index + 1 < replacement.Length ? replacement[index + 1] : '\0';

            // Only one digit is taken: "$12" becomes "\1" followed by a literal "2".
            if (current == '$' && next is >= '0' and <= '9')
            {
                result.Append('\\').Append(next);
                index++;
            }
            else if (current == '$' && next == '&')
            {
                result.Append("\\0");
                index++;
            }
            else if (current == '$' && next == '$')
            {
                result.Append('$');
                index++;
            }
            else if (current == '\\')
            {
                // Preserve existing escapes (\\, \t, ...) untouched.
                result.Append(current);
                if (index + 1 < replacement.Length) { result.Append(next); index++; }
            }
            else
            {
                result.Append(current);
            }
        }

        return result.ToString();
    }

    // Wraps past the end, reporting whether anything was found at all.
    internal static bool FindNext(ScintillaNET.Scintilla editor, SearchQuery query, bool forward)
    {
        if (query.IsEmpty) return false;

        int length = editor.TextLength;
        int position;
        if (forward)
        {
            int start = editor.SelectionEnd;
            // With an empty selection that is itself an empty match, searching from the caret
            // would find the same spot forever; stepping one past it moves on.
            if (editor.SelectionStart == editor.SelectionEnd && IsEmptyMatchAt(editor, query, start))
                start = Math.Min(start + 1, length);
            position = Search(editor, query, start, length);
            // A forward miss searches the whole document again from the start.
            if (position == -1) position = Search(editor, query, 0, length); // wrap
        }
        else
        {
            // A start greater than the end makes Scintilla search backwards.
            position = Search(editor, query, editor.SelectionStart, 0);
            if (position == -1) position = Search(editor, query, length, 0); // wrap
        }

        // Covers both no match and an invalid regex.
        if (position < 0) return false;

        // After a successful search Scintilla sets the target to the matched range.
        int match = editor.TargetStart;
        int matchEnd = editor.TargetEnd;
        // The anchor goes at the end and the caret at the start.
        editor.SetSelection(matchEnd, match); // anchor..caret, so the match reads forward
        editor.ScrollRange(match, matchEnd);
        return true;
    }

    private static bool IsEmptyMatchAt(
        ScintillaNET.Scintilla editor, SearchQuery query, int position) =>
        Search(editor, query, position, editor.TextLength) == position && editor.TargetEnd == position;

    internal static MatchCount HighlightAll(ScintillaNET.Scintilla editor, SearchQuery query)
    {
        ClearHighlights(editor);
        if (query.IsEmpty) return new MatchCount(0, false);

        editor.IndicatorCurrent = EditorStyler.FindIndicator;
        int length = editor.TextLength;
        int position = 0;
        int total = 0;
        // Stops at MaxHighlights, so the count reported is at most 10000 even when there are more
        // matches.
        while (position <= length && total < MaxHighlights)
        {
            int match = Search(editor, query, position, length);
            if (match == InvalidRegex) return new MatchCount(0, true);
            if (match < 0) break;
            int matchEnd = editor.TargetEnd;
            // Empty matches are counted but have no width to paint.
            if (matchEnd > match) editor.IndicatorFillRange(match, matchEnd - match);
            total++;
            position = matchEnd > match ? matchEnd : matchEnd + 1; // a regex can match empty
        }

        return new MatchCount(total, false);
    }

    internal static void ClearHighlights(ScintillaNET.Scintilla editor)
    {
        editor.IndicatorCurrent = EditorStyler.FindIndicator;
        editor.IndicatorClearRange(0, editor.TextLength);
    }

    internal static int CurrentMatchNumber(ScintillaNET.Scintilla editor, SearchQuery query)
    {
        if (query.IsEmpty) return 0;
        int selectionStart = editor.SelectionStart;
        int selectionEnd = editor.SelectionEnd;
        int length = editor.TextLength;
        int position = 0;
        int ordinal = 0;
        while (position <= length && ordinal < MaxHighlights)
        {
            int match = Search(editor, query, position, length);
            // Any match starting past the selection means the selection is not one of the matches,
            // so the ordinal is 0.
            if (match < 0 || match > selectionStart) return 0;
            int matchEnd = editor.TargetEnd;
            ordinal++;
            // The ordinal is 1-based; for example, a selection on the third match gives 3.
            if (match == selectionStart && matchEnd == selectionEnd) return ordinal;
            position = matchEnd > match ? matchEnd : matchEnd + 1;
        }

        return 0;
    }

    // "Replace" only touches the selection if it is still the current match; otherwise
    // it just finds it.
    internal static void ReplaceCurrent(
        ScintillaNET.Scintilla editor, SearchQuery query, string replacement)
    {
        if (query.IsEmpty) return;

        int selectionStart = editor.SelectionStart;
        int selectionEnd = editor.SelectionEnd;
        // Searching only inside the selection and requiring the match to span it exactly checks
        // that the selection is still a whole match.
        bool selectionIsMatch = Search(editor, query, selectionStart, selectionEnd) == selectionStart
            && editor.TargetEnd == selectionEnd;
        if (selectionIsMatch)
        {
            int replacedLength = Replace(editor, query, replacement);
            // Replace returns the length of the inserted text, so this is the end of the
            // replacement.
            int end = selectionStart + replacedLength;
            editor.SetSelection(end, end); // continue searching after the replacement
        }

        FindNext(editor, query, forward: true);
    }

    internal static int ReplaceAll(
        ScintillaNET.Scintilla editor, SearchQuery query, string replacement)
    {
        if (query.IsEmpty) return 0;
        int replacedCount = 0;
        int position = 0;
        // Grouping all the replacements into one undo action lets a single Undo revert them
        // together.
        editor.BeginUndoAction();
        try
        {
            // TextLength is read again on every pass because each replacement changes the
            // document's length.
            while (position <= editor.TextLength)
            {
                int match = Search(editor, query, position, editor.TextLength);
                if (match < 0) break;
                bool emptyMatch = editor.TargetEnd == match;
                int replacedLength = Replace(editor, query, replacement);
                replacedCount++;
                // Resuming after the inserted text keeps a replacement from being matched again;
                // an empty match also moves on one character, so it cannot loop in place.
                position = match + replacedLength + (emptyMatch ? 1 : 0);
            }
        }
        finally { editor.EndUndoAction(); }

        return replacedCount;
    }
}
