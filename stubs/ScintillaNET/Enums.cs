// Stand-in for ScintillaNET: the enums and event arguments of its Scintilla control,
// limited to the members PelvoTra uses.

namespace ScintillaNET;

/// <summary>The line ending that Enter inserts and that ConvertEols writes.</summary>
public enum Eol
{
    Crlf,
    Cr,
    Lf,
}

public enum WrapMode
{
    None,
    Word,
}

[Flags]
public enum SearchFlags
{
    None = 0,
    MatchCase = 1,
    WholeWord = 2,
    Regex = 4,
    /// <summary>Selects regex mode here just as Regex does; both use System.Text.RegularExpressions.</summary>
    Cxx11Regex = 8,
}

public enum Status
{
    Ok,
    /// <summary>The last SearchInTarget had a regex pattern that does not compile.</summary>
    RegexValidationError,
}

public enum BorderStyle
{
    None,
    FixedSingle,
    Fixed3D,
}

public enum Technology
{
    Default,
    DirectWrite,
}

[Flags]
public enum WrapVisualFlags
{
    None = 0,
}

public enum WrapIndentMode
{
    Fixed,
    Same,
}

public enum Layer
{
    Base,
}

public enum MarginType
{
    Symbol,
    Number,
}

public enum IndicatorStyle
{
    Plain,
    StraightBox,
}

/// <summary>Arguments of the Insert and Delete events: where the change happened and the text it added or removed.</summary>
public sealed class ModificationEventArgs(int position, string text) : EventArgs
{
    public int Position { get; } = position;
    public string Text { get; } = text;
}
