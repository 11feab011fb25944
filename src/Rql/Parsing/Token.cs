/*
 * Holds one lexed token: its kind, source text, offsets with End exclusive, and a decoded Value
 * for numbers and strings, plus helpers the parser uses for matching and for wording errors.
 */
using System;

namespace Rql.Parsing;

public readonly struct Token
{
    public Token(TokenKind kind, string text, int start, int end, object value = null, bool spaceBefore = false)
    {
        Kind = kind;
        Text = text;
        Start = start;
        End = end;
        Value = value;
        SpaceBefore = spaceBefore;
    }

    public TokenKind Kind { get; }
    public string Text { get; }
    public int Start { get; }
    public int End { get; }
    public object Value { get; }                     // decoded value for Number and String tokens
    public bool SpaceBefore { get; }                 // layout precedes this token, or it opens the input

    public TextSpan Span => new TextSpan(Start, End);

    /// <summary>
    /// Is compares punctuation exactly. IsWord ignores case but accepts only plain identifiers, so
    /// a backtick-quoted name never matches a keyword.
    /// </summary>
    public bool Is(string punct) => Kind == TokenKind.Punct && Text == punct;
    public bool IsWord(string word) => Kind == TokenKind.Ident &&
        string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// String tokens omit their contents, and End reads as "end of query".
    /// </summary>
    public string Describe() => Kind switch
    {
        TokenKind.End => "end of query",
        TokenKind.String => "string literal",
        TokenKind.Number => "number " + Text,
        TokenKind.Meta => "'$" + Text + "'",
        _ => "'" + Text + "'"
    };
}
