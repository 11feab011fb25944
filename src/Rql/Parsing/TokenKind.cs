/*
 * Categories the lexer assigns to tokens, with End marking the closing token.
 */
namespace Rql.Parsing;

public enum TokenKind
{
    Ident, QuotedIdent, Meta, Number, String, Punct, End
}
