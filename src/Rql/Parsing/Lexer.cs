/*
 * Scans query text once, left to right, into tokens that record their kind, source text, start and
 * end offsets, a decoded value for numbers and strings, and whether whitespace came before them.
 * Tokenize skips whitespace, then picks a reader by the first character. Each reader returns the
 * index just past what it consumed, and the loop resumes there. A successful scan ends with one
 * End token. Malformed input throws a syntax-error exception spanning the fault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rql.Parsing;

/// <summary>The lexer — RQL's first pass. Turns the query text into a flat list of tokens, or fails
/// with a positioned error.</summary>
public static class Lexer
{
    public static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        int i = 0;
        int n = text.Length;

        while (true)
        {
            int wsStart = i;                                  // start of the layout run we are about to skip
            while (i < n && char.IsWhiteSpace(text[i])) i++;
            // The first token counts as spaced even without leading whitespace. In "a b" both
            // tokens have SpaceBefore true, while in "a.b" the '.' and 'b' do not.
            bool spaceBefore = i > wsStart || i == 0;         // layout came before this token — or it opens the input
            if (i >= n)
            {
                // The End token has empty text and a zero-width span at the text length.
                tokens.Add(new Token(TokenKind.End, "", n, n, null, spaceBefore));
                return tokens;
            }

            char c = text[i];
            int start = i;

            if (IsIdentStart(c))
            {
                i = ReadIdent(text, i);                                   // letters, digits, _, and — in a run — '-'
                tokens.Add(new Token(TokenKind.Ident, text[start..i], start, i, null, spaceBefore));
            }
            else if (c == '$')
            {
                i++;
                // Text drops the '$', so "$foo" gives Meta text "foo". A bare '$' still yields a
                // Meta token, with empty text.
                if (i < n && IsIdentStart(text[i])) i = ReadIdent(text, i);
                tokens.Add(new Token(TokenKind.Meta, text[(start + 1)..i], start, i, null, spaceBefore));
            }
            else if (c == '`')
            {
                // Backticks have no escapes: the next backtick closes, and Text excludes both.
                int close = text.IndexOf('`', i + 1);
                if (close < 0) throw Error("unterminated quoted identifier", start, n);
                if (close == i + 1) throw Error("empty quoted identifier", start, close + 1);
                tokens.Add(new Token(TokenKind.QuotedIdent, text[(i + 1)..close], start, close + 1, null, spaceBefore));
                i = close + 1;
            }
            else if (IsDigit(c))
            {
                i = ReadNumber(text, i, out double value);
                tokens.Add(new Token(TokenKind.Number, text[start..i], start, i, value, spaceBefore));
            }
            else if (c == '"' || c == '\'')
            {
                i = ReadString(text, i, out string str);
                // Text keeps the raw source, including quotes and escapes. Value holds the decoded
                // string.
                tokens.Add(new Token(TokenKind.String, text[start..i], start, i, str, spaceBefore));
            }
            else
            {
                string punct = null;
                // The first match in array order wins, so each two-character operator must stay
                // ahead of its one-character prefix, as "<=" is ahead of "<".
                foreach (string p in Puncts)
                    if (string.CompareOrdinal(text, i, p, 0, p.Length) == 0) { punct = p; break; }

                if (punct == null) throw Error($"unexpected character '{c}'", start, start + 1);
                i += punct.Length;
                tokens.Add(new Token(TokenKind.Punct, punct, start, i, null, spaceBefore));
            }
        }
    }

    private static RqlException Error(string message, int start, int end) =>
        new("syntax-error", message + " at " + start.ToString(), new TextSpan(start, end));

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    /// <summary>
    /// Only ASCII letters and '_' start identifiers. Other letters reach the punctuation match and
    /// fail as unexpected characters.
    /// </summary>
    public static bool IsIdentStart(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
    private static bool IsIdentPart(char c) => IsIdentStart(c) || IsDigit(c);

    // One identifier word. A '-' joins only inside a run — `my-projector` is one token, but a '-' with
    // space around it stays a separate token.
    private static int ReadIdent(string text, int i)
    {
        int n = text.Length;
        while (i < n && IsIdentPart(text[i])) i++;
        // A hyphen joins only when a letter or '_' follows it, so "a-b-c" is one token, while
        // "a-1" and "a-" stop before the '-'.
        while (i + 1 < n && text[i] == '-' && IsIdentStart(text[i + 1]))
            for (i += 2; i < n && IsIdentPart(text[i]); i++) ;
        return i;
    }

    private static int ReadNumber(string text, int i, out double value)
    {
        int start = i;
        int n = text.Length;
        while (i < n && IsDigit(text[i])) i++;
        // "1..5" lexes as 1, '.', '.', 5.
        if (i + 1 < n && text[i] == '.' && IsDigit(text[i + 1]))                         // guard: keep `1..` apart
        {
            i++;
            while (i < n && IsDigit(text[i])) i++;
        }
        if (i < n && (text[i] == 'e' || text[i] == 'E'))                                 // guard likewise: an exponent needs a digit
        {
            int j = i + 1;
            if (j < n && (text[j] == '+' || text[j] == '-')) j++;
            // Without a digit, the index stays on the 'e' and the check below rejects it, so "1e+"
            // fails as invalid number '1e'.
            if (j < n && IsDigit(text[j]))
            {
                i = j;
                while (i < n && IsDigit(text[i])) i++;
            }
        }
        // The message and span include the first offending letter, so "12abc" reports '12a'.
        if (i < n && IsIdentStart(text[i])) throw Error("invalid number '" + text[start..(i + 1)] + "'", start, i + 1);

        value = double.Parse(text[start..i], NumberStyles.Float, CultureInfo.InvariantCulture);
        // Values beyond double range, such as 1e400, parse to infinity and are rejected here.
        if (double.IsInfinity(value)) throw Error("number '" + text[start..i] + "' is out of range", start, i);
        return i;
    }

    // Reads a quoted string into its value; `i` points at the opening quote, and the result is the index
    // just past the closing one.
    private static int ReadString(string text, int i, out string value)
    {
        char quote = text[i];
        int start = i++;
        var sb = new StringBuilder();
        int n = text.Length;
        while (true)
        {
            if (i >= n) throw Error("unterminated string literal", start, n);
            char c = text[i];
            // Only the opening quote character closes the string, so other quotes inside stay
            // literal.
            if (c == quote) { i++; break; }
            if (c == '\\')
            {
                if (i + 1 >= n) throw Error("unterminated escape", i, n);
                char e = text[i + 1];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\'': sb.Append('\''); break;
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'u':
                        if (i + 6 > n || !int.TryParse(text.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            throw Error("invalid \\u escape", i, Math.Min(n, i + 6));
                        sb.Append((char)code);
                        i += 4;
                        break;
                    // Unknown escapes are kept verbatim, so "\d" yields a backslash followed by d.
                    default: sb.Append('\\').Append(e); break;
                }
                i += 2;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        value = sb.ToString();
        return i;
    }

    // Longest-match punctuation.
    private static readonly string[] Puncts = {
        "==", "!=", "<=", ">=", "&&", "||", "|", ".", ",", "(", ")", "[", "]", "{", "}", ":", "=", "<", ">",
        "+", "-", "*", "/", "%", "!", "?"
    };
}
