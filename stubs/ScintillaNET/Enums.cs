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
    WarnRegex,
}

public enum BorderStyle
{
    None,
}

public enum Technology
{
    DirectWrite,
}

[Flags]
public enum WrapVisualFlags
{
    None = 0,
}

public enum WrapIndentMode
{
    Same,
}

public enum Layer
{
    Base,
}

public enum MarginType
{
    Number,
}

public enum IndicatorStyle
{
    StraightBox,
}

/// <summary>Arguments of the Insert and Delete events, which PelvoTra's handlers do not read.</summary>
public sealed class ModificationEventArgs : EventArgs;
