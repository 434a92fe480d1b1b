namespace PelvoTra.Services;

// What the find bar asks for; FindReplaceBar.Query builds a fresh one on every read.
internal sealed record SearchQuery(string Text, bool MatchCase, bool WholeWord, bool Regex)
{
    public bool IsEmpty => Text.Length == 0;
}

// The result of highlighting every match: how many, or that the pattern does not compile.
internal readonly record struct MatchCount(int Count, bool InvalidPattern);
