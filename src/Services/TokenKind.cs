namespace PelvoTra.Services;

// What a lexer style is shown as; EditorStyler's palettes give each kind its colour.
internal enum TokenKind
{
    Comment,
    String,
    Number,
    Keyword,
    Type,
    Preprocessor,
    Tag,
    Attribute,
    Property,
    Variable,
    Function,
    Heading,
    Emphasis,
    Code,
    Link,
}
