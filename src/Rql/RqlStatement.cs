namespace Rql;

/// <summary>A statement's text and where it came from.</summary>
public readonly struct RqlStatement(string text, TextSpan span)
{
    /// <summary>
    /// Both values are fixed at construction, so a statement never changes after it is made.
    /// </summary>
    public string Text { get; } = text;

    public TextSpan Span { get; } = span;
}
