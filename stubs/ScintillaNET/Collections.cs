// Stand-in for ScintillaNET: its styles, lines, margins and indicators. Apart from the
// default style, which the control shows, these are settings kept for a renderer.

namespace ScintillaNET;

public sealed class Style
{
    public const int Default = 32;
    public const int LineNumber = 33;
    public const int BraceLight = 34;

    private readonly Action? changed;
    private string font = "Courier New";
    private int size = 10;
    private Color backColor = Color.White;
    private Color foreColor = Color.Black;
    private bool bold, italic, underline;

    internal Style(Action? changed) => this.changed = changed;

    public string Font { get => font; set { font = value; changed?.Invoke(); } }
    public int Size { get => size; set { size = value; changed?.Invoke(); } }
    public Color BackColor { get => backColor; set { backColor = value; changed?.Invoke(); } }
    public Color ForeColor { get => foreColor; set { foreColor = value; changed?.Invoke(); } }
    public bool Bold { get => bold; set { bold = value; changed?.Invoke(); } }
    public bool Italic { get => italic; set { italic = value; changed?.Invoke(); } }
    public bool Underline { get => underline; set { underline = value; changed?.Invoke(); } }

    internal FontStyle FontStyle =>
        (bold ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0) | (underline ? FontStyle.Underline : 0);

    internal void CopyFrom(Style other)
    {
        (font, size, backColor, foreColor) = (other.font, other.size, other.backColor, other.foreColor);
        (bold, italic, underline) = (other.bold, other.italic, other.underline);
        changed?.Invoke();
    }
}

public sealed class StyleCollection
{
    private readonly Style[] styles = new Style[256];

    internal StyleCollection(Action defaultChanged)
    {
        for (int index = 0; index < styles.Length; index++)
            styles[index] = new Style(index == Style.Default ? defaultChanged : null);
    }

    public Style this[int index] => styles[index];
}

public sealed class Line
{
    private readonly Scintilla owner;
    private readonly int index;

    internal Line(Scintilla owner, int index) => (this.owner, this.index) = (owner, index);

    /// <summary>Puts the caret at the start of the line and scrolls it into view.</summary>
    public void Goto() => owner.GotoPosition(owner.LineStart(index));
}

public sealed class LineCollection
{
    private readonly Scintilla owner;

    internal LineCollection(Scintilla owner) => this.owner = owner;

    public int Count => owner.LineCount;

    public Line this[int index] =>
        index >= 0 && index < Count ? new Line(owner, index) : throw new ArgumentOutOfRangeException(nameof(index));
}

public sealed class Margin
{
    /// <summary>
    /// Setting Width here changes no layout, while in ScintillaNET it resizes the margin shown
    /// beside the text.
    /// </summary>
    public int Width { get; set; }
    public MarginType Type { get; set; }
}

public sealed class MarginCollection
{
    private readonly Margin[] margins = [new(), new(), new(), new(), new()];

    public int Count => margins.Length;
    public Margin this[int index] => margins[index];
}

public sealed class Indicator
{
    // The filled ranges, as start and end positions; not moved by later edits.
    internal readonly List<(int Start, int End)> Ranges = [];

    public IndicatorStyle Style { get; set; }
    public bool Under { get; set; }
    public int Alpha { get; set; }
    public int OutlineAlpha { get; set; }
    public Color ForeColor { get; set; }
}

public sealed class IndicatorCollection
{
    private readonly Indicator[] indicators = Enumerable.Range(0, 32).Select(static _ => new Indicator()).ToArray();

    public Indicator this[int index] => indicators[index];
}
