/*
 * Turns query text into a QueryPlan, or one expression into an expression tree, by recursive
 * descent over the token list the lexer produces. Each instance holds the text, the tokens, a
 * cursor and two counters, and every static entry point builds a fresh parser, so none of this
 * state carries from one call to the next. A query is a source postfix expression followed by
 * '|'-separated stages; each stage parser reuses the expression ladder (conditional, or, and, not,
 * comparison, additive, multiplicative, unary, postfix, primary). Every node gets a span from its
 * first token to the end of the last consumed token, and that span drives error positions and
 * unaliased field names. SplitStatements cuts ';'-joined input into statements before parsing, and
 * Parse adds a hint when an error follows a line that looks like the start of a second query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rql.Parsing;

namespace Rql;

/// <summary>
/// The recursive-descent parser. Produces a <see cref="QueryPlan"/>; never touches a host object.
/// </summary>
/// <remarks>
/// Grammar:
/// <code>
///   query   := postfix ( '|' stage )*
///   stage   := name [ (field | expr) (',' (field | expr))* ]      // per-operator
///   expr    := conditional
///   conditional := or ( '?' conditional ':' conditional )?
///   or      := and ( 'or' and )*      and := not ( 'and' not )*      not := 'not' not | comparison
///   comparison := additive ( ('=='|'='|'!='|'<'|'>'|'<='|'>='|'contains'|'starts-with'|'ends-with'|'matches'|'in') additive )?
///   additive := multiplicative ( ('+'|'-') multiplicative )*
///   multiplicative := unary ( ('*'|'/'|'%') unary )*
///   unary   := '-' unary | postfix
///   postfix := primary ( '.' name | '[' expr ']' | '(' args ')' )*
///   primary := literal | path | '(' expr ')' | '[' expr (',' expr)* ']' | '{' key ':' expr (',' key ':' expr)* '}'
/// </code>
/// Limits: at most <see cref="MaxNesting"/> nested expression levels and <see cref="MaxOperators"/>
/// binary/unary operators per expression, so a pathological query fails with a diagnostic instead of
/// overflowing the stack. Comparisons do not chain. Parentheses group one expression (not a tuple).
/// Parenthesised arguments after a function name must not have a space between them; bracketed index
/// access likewise may not be separated by a space from the receiver.
/// </remarks>
public sealed partial class RqlParser {
    /// <summary>Keyword operators (words that combine expressions). Everything else word-shaped is a member or function name.</summary>
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) {
        "and", "or", "not", "in", "is", "null", "true", "false",
    };

    /// <summary>Stage-name aliases mapped to their canonical stage names.</summary>
    static readonly Dictionary<string, string> StageAliases = new(StringComparer.OrdinalIgnoreCase) {
        ["limit"] = "first",
    };

    // ---------------------------------------------------------------- entry points

    /// <summary>Maximum nesting depth (parentheses, brackets, calls, unary chains) of one expression.</summary>
    public const int MaxNesting = 100;

    /// <summary>Maximum binary/unary operators in one expression. Keeps plan and evaluator work
    /// proportional to a linear token walk (a long `1+1+…` chain would otherwise build an
    /// unboundedly left-leaning tree that the evaluator walks recursively).</summary>
    public const int MaxOperators = 1000;

    /// <summary>Maximum number of statements.</summary>
    public const int MaxStatements = 10;

    /// <summary>
    /// Kept so Slice can recover source text, which becomes unaliased field names and the echoed
    /// left operand in the chained-comparison hint.
    /// </summary>
    readonly string _text;
    /// <summary>
    /// Peek and Next clamp to the last element, so reading past the end keeps returning that final
    /// token.
    /// </summary>
    readonly List<Token> _tokens;
    /// <summary>
    /// Index of the next unconsumed token; PrevEnd reads the token just before it.
    /// </summary>
    int _pos;
    /// <summary>
    /// Current depth. Enter raises it and each caller lowers it again in a finally block, so depth
    /// reflects only the levels still open.
    /// </summary>
    int _nesting;
    /// <summary>
    /// Running total for the whole parse, never lowered. The limit therefore covers the source and
    /// every stage of one query together, not each sub-expression separately.
    /// </summary>
    int _operators;

    /// <summary>
    /// Tokenizes the whole text up front; all later parsing reads only the token list and uses
    /// _text only for slicing.
    /// </summary>
    RqlParser(string text) {
        _text = text;
        _tokens = Lexer.Tokenize(text);
    }

    /// <summary>When a line up to the error point starts a new query (a non-stage name followed by
    /// a pipe) and the preceding non-blank line does not continue into it, the 1-based number of
    /// that line; otherwise null.</summary>
    internal static int? SecondQueryLine(string text, int errorAt) {
        // Only '\n' splits lines. Adding Length + 1 to offset later accounts for that removed
        // character, so offset is always the start index of line i in the original text.
        var lines = text.Split('\n');
        var offset = 0;
        string? previous = null;

        for (var i = 0; i < lines.Length && offset <= errorAt; i++) {
            var line = lines[i];

            // The "join blocks without a blank line" signature: a line that starts a complete query
            // (`name(args... | stage`) and does not continue its predecessor.
            var start = QueryStart.Match(line);
            // A line that begins with a stage name is treated as more stages rather than a new
            // query. A previous line that ends in an operator, comma, pipe or opener also
            // continues into this one.
            if (previous != null && start.Success && !StageNames.Contains(start.Groups[1].Value) &&
                !Continues.IsMatch(previous.TrimEnd()))
                return i + 1;

            // Blank lines never replace previous, so the continuation test always looks at the
            // last line that had text.
            if (line.Trim().Length > 0) previous = line;
            offset += line.Length + 1;
        }

        return null;
    }

    /// <summary>Parse a single expression that must cover the whole text.</summary>
    /// <returns>its expression AST.</returns>
    /// <exception cref="RqlException">empty input or trailing text ("syntax-error") with a position span.</exception>
    public static Expr ParseValue(string text) {
        // Null is a caller error, not a syntax error, and is not converted to a diagnostic.
        if (text == null) throw new ArgumentNullException(nameof(text));
        var parser = new RqlParser(text);
        // Checked before parsing so empty input gets its own message rather than the generic
        // "expected an expression".
        if (parser.Peek().Kind == TokenKind.End)
            throw parser.Error("empty value", parser.Peek());
        var value = parser.ParseExpr();
        // The whole text must be consumed; "1 2" fails at the 2 instead of quietly returning 1.
        if (parser.Peek().Kind != TokenKind.End)
            throw parser.Error($"unexpected {parser.Peek().Describe()} after the value", parser.Peek());
        return value;
    }

    /// <summary>Parse a query into a plan.</summary>
    /// <returns>its plan, structurally validated like a plan read from JSON.</returns>
    /// <exception cref="RqlException">"syntax-error", "unknown-stage" or "invalid-plan" with a position span.</exception>
    public static QueryPlan Parse(string text) {
        if (text == null) throw new ArgumentNullException(nameof(text));
        try {
            var plan = new RqlParser(text).ParseQuery();
            // Structural validation runs on every parsed plan, so a plan that parses but is
            // structurally invalid is also rejected here.
            PlanCodec.ValidateStructure(plan);
            return plan;
        } catch (RqlException ex) when (ex.At is { } at && SecondQueryLine(text, at.Start) is { } line) {
            throw new RqlException(ex.Code, ex.Message, ex.At,
                $"line {line} starts a second query; separate queries with ';'");
        }
    }

    /// <summary>Parse without throwing; detail goes in the diagnostic.</summary>
    public static bool TryParse(string text, out QueryPlan? plan, out Diagnostic? error) {
        // Only RqlException becomes a diagnostic; the ArgumentNullException that Parse throws for
        // null text still escapes.
        try {
            plan = Parse(text);
            error = null;
            return true;
        } catch (RqlException ex) {
            plan = null;
            error = ex.ToDiagnostic();
            return false;
        }
    }

    // ---------------------------------------------------------------- token helpers

    Token Peek(int ahead = 0) => _tokens[Math.Min(_pos + ahead, _tokens.Count - 1)];

    /// <summary>
    /// Returns the current token and advances, except on the last token, where the cursor stays put
    /// so repeated calls keep returning it.
    /// </summary>
    Token Next() => _tokens[_pos < _tokens.Count - 1 ? _pos++ : _pos];

    /// <summary>
    /// A stage's arguments run until end of input or the next pipe; every stage parser loops on
    /// this test.
    /// </summary>
    bool AtStageEnd => Peek().Kind == TokenKind.End || Peek().Is("|");

    /// <summary>
    /// Consumes a punctuation token only when it matches and reports whether it did, so optional
    /// separators cost nothing when absent.
    /// </summary>
    bool Accept(string punct) {
        if (!Peek().Is(punct)) return false;
        _pos++;
        return true;
    }

    bool AcceptWord(string word) {
        if (!Peek().IsWord(word)) return false;
        _pos++;
        return true;
    }

    /// <summary>
    /// Returns the consumed token. On a mismatch it throws, naming what was expected, in which
    /// context, and what was found.
    /// </summary>
    Token Expect(string punct, string context) {
        var t = Peek();
        if (!t.Is(punct)) throw Error($"expected '{punct}' {context}, found {t.Describe()}", t);
        return Next();
    }

    /// <summary>
    /// Every parse error uses the "syntax-error" code and appends the token's start offset to the
    /// message; only unknown stages use another code.
    /// </summary>
    RqlException Error(string message, Token at, string? hint = null)
        => new("syntax-error", $"{message} at {at.Start}", at.Span, hint);

    /// <summary>
    /// Sets the span in place and returns the same node, so a node can be built and positioned in
    /// one expression.
    /// </summary>
    static T At<T>(T node, int start, int end) where T : Expr {
        node.Span = new TextSpan(start, end);
        return node;
    }

    /// <summary>
    /// End offset of the last consumed token, or 0 before anything is consumed; every composite
    /// node uses it as the end of its span.
    /// </summary>
    int PrevEnd => _pos > 0 ? _tokens[_pos - 1].End : 0;

    /// <summary>Source text of a span, trimmed.</summary>
    string Slice(int start, int end) => _text.Substring(start, end - start).Trim();

    /// <summary>A token usable as a member/function name: any word that is not a keyword operator,
    /// or a backtick-quoted name (which opts out even of that restriction).</summary>
    bool IsName(Token t)
        => t.Kind == TokenKind.QuotedIdent || (t.Kind == TokenKind.Ident && !Reserved.Contains(t.Text));

    // ---------------------------------------------------------------- query & stages

    QueryPlan ParseQuery() {
        // The source is parsed as a postfix expression, so it can be a name, path or call, but an
        // operator expression needs parentheses.
        if (Peek().Kind == TokenKind.End) throw Error("empty query; expected a source name, ref(\"Type#id\") or a host function", Peek());

        var source = ParsePostfix();
        var stages = new List<Stage>();
        while (true) {
            var t = Peek();
            if (t.Kind == TokenKind.End) break;
            // After the source, and after each stage, only '|' or end of input is accepted.
            if (!t.Is("|")) throw Error($"unexpected {t.Describe()}; stages are separated by '|'", t);
            Next();
            stages.Add(ParseStage());
        }

        return new QueryPlan(source, stages);
    }

    Stage ParseStage() {
        var nameTok = Peek();
        // A stage name must be a plain word; a backtick-quoted name or punctuation after '|' is
        // rejected with the list of stages.
        if (nameTok.Kind != TokenKind.Ident)
            throw Error($"expected a stage name after '|', found {nameTok.Describe()}", nameTok,
                "stages: where select sort first skip count get recurse distinct sum min max avg group-by describe set call");

        Next();
        var op = nameTok.Text;
        // Glues dotted parts into a namespaced stage name only when no space surrounds the dot, so
        // "ns.name" is one name but "ns . name" is not.
        while (Peek().Is(".") && !Peek().SpaceBefore && Peek(1).Kind == TokenKind.Ident && !Peek(1).SpaceBefore) {
            Next();
            op = op + "." + Next().Text;
        }
        // Built-in names are matched case-insensitively by lowercasing; dotted extension names
        // keep their original case.
        var key = op.IndexOf('.') >= 0 ? op : op.ToLowerInvariant();
        // Maps "limit" to "first" before dispatch, so both spellings build the same stage.
        if (StageAliases.TryGetValue(key, out var canonical)) key = canonical;

        Stage stage;
        switch (key) {
            case "where":
                if (AtStageEnd) throw Error("expected a predicate after 'where'", Peek(), "example: where Health < 20 and Enabled");
                stage = new WhereStage(ParseExpr());
                break;
            case "select":
                stage = ParseSelect();
                break;
            case "sort":
                stage = ParseSort();
                break;
            case "first":
                // A bare "first" with nothing after it means first 1.
                stage = new LimitStage("first", AtStageEnd ? 1 : ParseCount("first"));
                break;
            case "skip":
                stage = new LimitStage("skip", ParseCount("skip"));
                break;
            case "count":
            case "describe":
                stage = new SimpleTerminalStage(key);
                break;
            case "get":
            case "sum":
            case "min":
            case "max":
            case "avg":
                if (AtStageEnd) throw Error($"expected an expression after '{key}'", Peek());
                // These take a postfix expression, so "sum Mass * 2" stops at '*' and fails the
                // trailing check; computed values need parentheses.
                stage = new ExprStage(key, ParsePostfix());
                break;
            case "group-by":
                if (AtStageEnd) throw Error($"expected an expression after '{key}'", Peek(), "example: group-by Kind, or group-by Folder, $type");
                stage = ParseGroupBy(nameTok);
                break;
            case "distinct":
                // distinct may be bare, in which case its expression is null.
                stage = new ExprStage(key, AtStageEnd ? null : ParsePostfix());
                break;
            case "recurse":
                stage = ParseRecurse();
                break;
            case "set":
                stage = ParseSet();
                break;
            case "call":
                stage = ParseCallStage();
                break;
            default:
                // An unknown name without a dot is an error; any dotted name is accepted as an
                // extension stage and parsed generically.
                if (op.IndexOf('.') < 0) throw new RqlException("unknown-stage",
                    $"unknown stage '{op}' at {nameTok.Start}",
                    nameTok.Span,
                    hint: "stages: where select sort first skip count get recurse distinct sum min max avg group-by describe set call; extension stages are namespaced (ns.name)");
                stage = ParseGeneric(key);
                break;
        }

        // Each stage parser stops at the first token it cannot use; anything left before the next
        // pipe is reported here with that stage's hint.
        if (!AtStageEnd) {
            var t = Peek();
            throw Error($"unexpected {t.Describe()} in '{key}' stage", t, StageHint(key));
        }
        // The stage span runs from its name to the last consumed token, including all of its
        // arguments.
        stage.Span = new TextSpan(nameTok.Start, PrevEnd);
        return stage;
    }

    /// <summary>A usage hint for the given stage, or null when there is none.</summary>
    static string? StageHint(string op) => op switch {
        "select" => "select takes paths/aliases: select $ref Name hp=(Health / MaxHealth); wrap complex expressions in parentheses",
        "sort" => "sort Key [asc|desc], Key2 ...; wrap computed keys in parentheses: sort (Mass * Speed) desc",
        "group-by" => "group-by Key[, Key2 ...]; name keys with alias=expr, wrap computed keys in parentheses",
        "first" => "first N",
        "count" => "count takes no arguments; filter first: | where ... | count",
        _ => null,
    };

    int ParseCount(string op) {
        var t = Peek();
        // Requires a whole number between 0 and int.MaxValue: "first 3" yields 3, while "first
        // 2.5", "first -1" or "first x" all fail here.
        if (t.Kind != TokenKind.Number || t.Value is not double d || d < 0 || Math.Floor(d) != d || d > int.MaxValue)
            throw Error($"'{op}' expects a non-negative integer, found {t.Describe()}", t);
        Next();
        return (int)d;
    }

    /// <summary>
    /// group-by's fields: bare paths/metas as the grouping keys, computed keys named with an alias
    /// (<c>group-by big=(Mass > 10), Folder</c>); a single unnamed key stays the group-by-value fast
    /// path, anything else is the row-returning grouping.
    /// </summary>
    Stage ParseGroupBy(Token stageToken) {
        var fields = ParseFields("group-by", out var named);
        // One unnamed key keeps the group-by-value form ("group-by Kind"); an alias or a second
        // key ("group-by k=Kind", "group-by Kind, Folder") builds the row-returning GroupByStage.
        if (fields.Count == 1 && !named) return new ExprStage("group-by", fields[0].Expr);
        // A non-null message from GroupByStage.Problem is reported at the stage name, since it
        // concerns the field list as a whole.
        var problem = GroupByStage.Problem(fields);
        if (problem != null) throw Error(problem, stageToken);
        return new GroupByStage(fields);
    }

    Stage ParseSelect() {
        var fields = ParseFields("select", out _);
        if (fields.Count == 0) throw Error("expected at least one field after 'select'", Peek(), "example: select $ref Name Health");
        return new SelectStage(fields);
    }

    /// <summary>
    /// Comma-separated fields shared by select and group-by: bare member paths/metas, with optional
    /// alias= or "as" aliases. Computed fields must be parenthesized (parentheses group an
    /// expression).
    /// </summary>
    List<SelectField> ParseFields(string op, out bool named) {
        var fields = new List<SelectField>();
        named = false;
        while (!AtStageEnd) {
            // Commas between fields are optional, so "select Name Health" and "select Name,
            // Health" parse the same; the following check tolerates a trailing comma.
            if (fields.Count > 0) Accept(",");
            if (AtStageEnd) break;

            var fieldStart = Peek();
            // Rejects punctuation that cannot start a field up front, so the user gets the
            // parenthesize hint instead of a generic expression error.
            if (fieldStart.Kind == TokenKind.Punct && !fieldStart.Is("(") && !fieldStart.Is("[") && !fieldStart.Is("-"))
                throw Error($"unexpected {fieldStart.Describe()} in {op}", fieldStart,
                    op == "select"
                        ? "wrap computed columns in parentheses: select Name ratio=(Health / MaxHealth)"
                        : "wrap computed keys in parentheses: group-by Folder, big=(Mass > 10)");

            string? alias = null;
            // The alias= form is recognized by a name followed directly by '='; since fields are
            // postfix expressions, '=' cannot otherwise appear here.
            if (IsName(Peek())) {
                if (Peek(1).Is("=")) {
                    alias = Next().Text;
                    // Aliases starting with '$' would collide with meta member names, so they are
                    // refused.
                    if (alias.StartsWith("$", StringComparison.Ordinal))
                        throw Error($"column alias '{alias}' may not start with '$' (reserved for meta members)", fieldStart);
                    Next();
                }
            }

            var expr = ParsePostfix();
            // The "as" form applies only when no alias= was given and a usable name follows.
            if (alias == null && Peek().IsWord("as") && IsName(Peek(1))) {
                Next();
                alias = Next().Text;
            }
            if (alias != null) named = true;
            // An unaliased field is named by its trimmed source text: "Transform.Position" stays
            // as written, and "(Health / 2)" keeps its parentheses because a parenthesized node's
            // span covers them.
            var name = alias ?? Slice(expr.Span!.Value.Start, expr.Span.Value.End);
            fields.Add(new SelectField(name, expr));
        }

        return fields;
    }

    Stage ParseSort() {
        var keys = new List<SortKey>();
        while (!AtStageEnd) {
            // Sort keys, like fields, may be separated by commas or just by whitespace.
            if (keys.Count > 0) Accept(",");
            if (AtStageEnd) break;

            var keyStart = Peek();
            // Same early punctuation check as for fields, with the sort-specific hint.
            if (keyStart.Kind == TokenKind.Punct && !keyStart.Is("(") && !keyStart.Is("[") && !keyStart.Is("-"))
                throw Error($"unexpected {keyStart.Describe()} in sort", keyStart, "wrap computed sort keys in parentheses: sort (Mass * Speed) desc");

            var key = ParsePostfix();
            var descending = false;
            // A trailing desc marks the key descending; asc is simply consumed, since ascending is
            // the default.
            if (AcceptWord("desc")) descending = true;
            else AcceptWord("asc");
            keys.Add(new SortKey(key, descending));
        }

        if (keys.Count == 0) throw Error("expected a sort key after 'sort'", Peek(), "example: sort Health desc");
        return new SortStage(keys);
    }

    Stage ParseRecurse() {
        var expand = new List<Expr>();
        int? maxDepth = null;
        var includeSelf = true;
        while (!AtStageEnd) {
            // A comma is accepted before any item, including the first.
            Accept(",");
            var t = Peek();
            // A word followed by '=' is an option; anything else is an expression that names what
            // to expand.
            if (t.Kind == TokenKind.Ident && Peek(1).Is("=")) {
                var key = Next().Text;
                Next();
                var before = Peek();
                var value = ParsePostfix();
                switch (key.ToLowerInvariant()) {
                    case "max-depth":
                    case "depth":
                        // max-depth, or its short form depth, must be a whole-number literal of at
                        // least 1; a computed value or 0 is rejected.
                        if (value is not LitExpr { Value: double d } || d < 1 || Math.Floor(d) != d || d > int.MaxValue)
                            throw Error("max-depth expects a positive integer", before);
                        maxDepth = (int)d;
                        break;
                    case "include-self":
                        // include-self must be a literal true or false; it defaults to true.
                        if (value is not LitExpr { Value: bool b })
                            throw Error("include-self expects true or false", before);
                        includeSelf = b;
                        break;
                    default:
                        throw Error($"unknown recurse option '{key}'", t,
                            hint: "options: max-depth=N include-self=false");
                }
                continue;
            }
            expand.Add(ParsePostfix());
        }
        // With no expand expressions the list is passed as null rather than empty.
        return new RecurseStage(expand.Count > 0 ? expand : null, maxDepth, includeSelf);
    }

    Stage ParseSet() {
        var assigns = new List<Assignment>();
        while (!AtStageEnd) {
            // Assignments may be separated by commas or just by whitespace, as in other stages.
            if (assigns.Count > 0) Accept(",");
            var target = Peek();
            // The target must be a root member path with no meta segments; a path hung off
            // another expression (On != null) is rejected.
            if (ParsePostfix() is not PathExpr { On: null, Segments.Count: > 0 } path
                || path.Segments.Any(s => s.Kind == SegmentKind.Meta))
                throw Error("set target must be a member path such as Health or Transform.Position.x", target);
            // Both '=' and '==' are accepted as the assignment sign.
            if (!Accept("=") && !Accept("=="))
                throw Error($"expected '=' after set target, found {Peek().Describe()}", Peek());
            // The value is a full expression, so "set Health = Health + 10" works; the next target
            // begins where that expression stops.
            assigns.Add(new Assignment(path, ParseExpr()));
        }
        if (assigns.Count == 0)
            throw Error("expected an assignment after 'set'", Peek(), "example: set Health = 100, Enabled = true");
        return new SetStage(assigns);
    }

    /// <summary>
    /// call with a plain method name (<c>call Heal(10)</c>) or a source-qualified target
    /// (<c>call editor.Create("Cube")</c>).
    /// </summary>
    Stage ParseCallStage() {
        var method = Peek();
        if (!IsName(method)) throw Error("expected a method name after 'call'", method, "example: call Heal(10)");

        // Two shapes take the postfix route: a word followed by '.', or a word followed directly
        // by '('. The whole target must then parse to a call, so "call editor.Name" without
        // parentheses fails.
        if (method.Kind == TokenKind.Ident && Peek(1) is { } after && after.Is(".") ||
            method.Kind == TokenKind.Ident && Peek(1) is { } open && open.Is("(") && !open.SpaceBefore) {
            if (ParsePostfix() is CallExpr call) return new CallStage(call.Name, call.Args, call.On);
            throw Error("a source-qualified call needs parentheses", Peek(),
                @"example: … | call editor.Create(""Cube"") runs the source's method once per item");
        }

        // Otherwise the name is taken alone, which covers backtick-quoted names and "call Heal
        // (10)" with a space, and any parenthesized arguments that follow are read explicitly.
        Next();
        var args = Peek().Is("(") ? ParseArgs() : new List<Expr>();
        return new CallStage(method.Text, args);
    }

    Stage ParseGeneric(string op) {
        var args = new List<Expr>();
        var options = new Dictionary<string, Expr>();
        while (!AtStageEnd) {
            Accept(",");
            // Extension stages take key=value options and positional arguments in any order; a
            // repeated option key overwrites the earlier value.
            if (Peek().Kind == TokenKind.Ident && Peek(1).Is("=")) {
                var key = Next().Text;
                Next();
                options[key] = ParsePostfix();
                continue;
            }
            args.Add(ParsePostfix());
        }

        return new GenericStage(op, args, options);
    }

    // ---------------------------------------------------------------- expressions

    /// <summary>Parse an expression (entry point used by tests and stages).</summary>
    public Expr ParseExpr() => ParseConditional();

    Expr ParseConditional() {
        // The then and else branches are full expressions, so "a ? b : c ? d : e" nests the second
        // conditional inside the else branch.
        int start = Peek().Start;
        var condition = ParseOr();
        if (!Peek().Is("?")) return condition;
        Next();
        // The '?' counts as one operator, and its branches as one extra nesting level.
        CountOperator();
        Expr then, otherwise;
        Enter();
        try {
            then = ParseExpr();
            if (!Peek().Is(":"))
                throw Error($"expected ':' after the then-branch of '?', found {Peek().Describe()}", Peek(),
                    "a conditional is cond ? then : else (or if(cond, then, else))");
            Next();
            otherwise = ParseExpr();
        } finally {
            _nesting--;
        }
        // cond ? then : else is represented as if(cond, then, else).
        return At(new CallExpr("if", new[] { condition, then, otherwise }), start, PrevEnd);
    }

    /// <summary>
    /// Called once for each binary operator and for '?'. Once the running total passes
    /// MaxOperators, the whole parse fails.
    /// </summary>
    void CountOperator() {
        if (++_operators > MaxOperators)
            throw Error($"more than {MaxOperators} operators in one query", Peek());
    }

    /// <summary>
    /// Raises depth and fails once it exceeds MaxNesting; each caller lowers it again in finally
    /// when its level closes.
    /// </summary>
    void Enter() {
        if (++_nesting > MaxNesting)
            throw Error($"expression nesting deeper than {MaxNesting} levels", Peek());
    }

    Expr ParseOr() {
        // Every parenthesis, list item, argument and conditional branch re-enters through
        // ParseExpr and so passes here. Depth therefore grows with grouping: "((x))" reaches 3 at
        // the innermost x.
        Enter();
        try {
            return ParseOrCore();
        } finally {
            _nesting--;
        }
    }

    Expr ParseOrCore() {
        int start = Peek().Start;
        var left = ParseAnd();
        // Left-associative, accepting the word or "||": "a or b or c" becomes or(or(a, b), c),
        // each node spanning from a.
        while (Peek().IsWord("or") || Peek().Is("||")) {
            Next();
            CountOperator();
            var right = ParseAnd();
            left = At(new OpExpr("or", new[] { left, right }), start, PrevEnd);
        }

        return left;
    }

    Expr ParseAnd() {
        int start = Peek().Start;
        var left = ParseNot();
        // and binds tighter than or because each or operand is parsed here first; "&&" is accepted
        // as a synonym.
        while (Peek().IsWord("and") || Peek().Is("&&")) {
            Next();
            CountOperator();
            var right = ParseNot();
            left = At(new OpExpr("and", new[] { left, right }), start, PrevEnd);
        }

        return left;
    }

    Expr ParseNot() {
        var start = Peek().Start;
        // Prefix not or '!' applies to the whole comparison after it ("not a == b" is not(a ==
        // b)). Each repetition adds one nesting level, and the word is not counted as an operator.
        if (Peek().IsWord("not") || Peek().Is("!")) {
            Next();
            Enter();
            Expr operand;
            try {
                operand = ParseNot();
            } finally {
                _nesting--;
            }

            return At(new OpExpr("not", new[] { operand }), start, PrevEnd);
        }

        return ParseComparison();
    }

    Expr ParseComparison() {
        int start = Peek().Start;
        var expr = ParseComparisonCore();

        // Comparisons do not chain (X >= a <= b is ambiguous; the conjunction is explicit).
        var next = Peek();
        // A second comparison operator after one comparison fails. Example: "1 < x < 3" stops at
        // the second '<', and the hint echoes "1 < x" as the left part to wrap or combine.
        if (IsComparisonOperator(next)) {
            var left = Slice(start, PrevEnd);
            throw Error($"unexpected {next.Describe()}: comparisons do not chain",
                next, $"contains / starts-with / ends-with / matches / in / is and == < > … take one operand on each side; to negate write not ({left}), to combine use and / or");
        }

        return expr;
    }

    bool IsComparisonOperator(Token t) {
        if (t.Kind == TokenKind.Punct && CompareOps.ContainsKey(t.Text)) return true;
        if (t.Kind != TokenKind.Ident) return false;
        if (WordOps.Contains(t.Text) || t.IsWord("is") || t.IsWord("in")) return true;
        // not counts as a comparison only when followed by in, so "a == b not in c" is caught as
        // chaining.
        return t.IsWord("not") && Peek(1).IsWord("in");
    }

    Expr ParseComparisonCore() {
        int start = Peek().Start;
        var left = ParseAdditive();
        var next = Peek();
        // '=' is accepted as a synonym and mapped to "==", like the other symbol operators in
        // CompareOps.
        if (next.Kind == TokenKind.Punct && CompareOps.TryGetValue(next.Text, out var op)) {
            Next();
            var right = ParseAdditive();
            return At(new OpExpr(op, new[] { left, right }), start, PrevEnd);
        }

        if (next.Kind == TokenKind.Ident && WordOps.Contains(next.Text)) {
            Next();
            var right = ParseAdditive();
            // Word operators are stored lowercased, so "CONTAINS" and "contains" produce the same
            // node.
            return At(new OpExpr(next.Text.ToLowerInvariant(), new[] { left, right }), start, PrevEnd);
        }

        if (next.IsWord("is")) {
            Next();
            var negated = AcceptWord("not");
            var nullTok = Peek();
            // "is null" and "is not null" become == and != against a null literal, so there is no
            // separate null test.
            if (AcceptWord("null")) {
                return At(new OpExpr(negated ? "!=" : "==", new Expr[] { left, At(new LitExpr(null), nullTok.Start, nullTok.End) }), start, PrevEnd);
            }

            string typeName;
            // The type name may be a quoted string or a name; "x is not Light" becomes not(is(x,
            // "Light")).
            if (nullTok.Kind == TokenKind.String) typeName = (string)nullTok.Value!;
            else if (IsName(nullTok)) typeName = nullTok.Text;
            else throw Error($"expected 'null' or a type name after 'is', found {nullTok.Describe()}", nullTok);
            Next();

            Expr test = At(new OpExpr("is", new Expr[] { left, At(new LitExpr(typeName), nullTok.Start, nullTok.End) }), start, PrevEnd);
            return negated ? At(new OpExpr("not", new[] { test }), start, PrevEnd) : test;
        }

        // "in" and "not in" share one path; the negated form wraps the in node in not, with both
        // spans covering the whole comparison.
        if (next.IsWord("in") || (next.IsWord("not") && Peek(1).IsWord("in"))) {
            var negated = next.IsWord("not");
            Next();
            if (negated) Next();
            var right = ParseAdditive();
            Expr test = At(new OpExpr("in", new[] { left, right }), start, PrevEnd);
            return negated ? At(new OpExpr("not", new[] { test }), start, PrevEnd) : test;
        }

        return left;
    }

    Expr ParseAdditive() {
        int start = Peek().Start;
        var left = ParseMultiplicative();
        // Left-associative: "a - b - c" becomes -(-(a, b), c). Multiplicative operands are parsed
        // first, so * / % bind tighter.
        while (Peek().Is("+") || Peek().Is("-")) {
            var op = Next().Text;
            CountOperator();
            var right = ParseMultiplicative();
            left = At(new OpExpr(op, new[] { left, right }), start, PrevEnd);
        }

        return left;
    }

    Expr ParseMultiplicative() {
        int start = Peek().Start;
        var left = ParseUnary();
        while (Peek().Is("*") || Peek().Is("/") || Peek().Is("%")) {
            var op = Next().Text;
            CountOperator();
            var right = ParseUnary();
            left = At(new OpExpr(op, new[] { left, right }), start, PrevEnd);
        }

        return left;
    }

    Expr ParseUnary() {
        int start = Peek().Start;
        // Unary minus recurses, adding one nesting level per '-', and is not counted as an
        // operator.
        if (Peek().Is("-")) {
            Next();
            Enter();
            Expr operand;
            try {
                operand = ParseUnary();
            } finally {
                _nesting--;
            }
            // Minus on a number literal folds into a negative literal whose span includes the
            // sign: "-5" is the literal -5 and "--5" is 5. Anything else becomes a neg node.
            if (operand is LitExpr { Value: double d })
                return At(new LitExpr(-d), start, PrevEnd);
            return At(new OpExpr("neg", new[] { operand }), start, PrevEnd);
        }

        return ParsePostfix();
    }

    Expr ParsePostfix() {
        int start = Peek().Start;
        var expr = ParsePrimary();
        while (true) {
            if (Peek().Is(".")) {
                Next();
                var nameTok = Peek();
                // ".$name" adds a meta segment; a bare ".$" with no name is rejected.
                if (nameTok.Kind == TokenKind.Meta) {
                    if (nameTok.Text.Length == 0) throw Error("expected a meta name after '.$'", nameTok);
                    Next();
                    expr = Extend(expr, Segment.Meta(nameTok.Text), start);
                    continue;
                }

                if (nameTok.Kind == TokenKind.QuotedIdent || nameTok.Kind == TokenKind.Ident) {
                    Next();
                    // Method-style call: target.Method(args).
                    if (nameTok.Kind == TokenKind.Ident && Peek().Is("(") && !Peek().SpaceBefore) {
                        var args = ParseArgs();
                        expr = At(new CallExpr(nameTok.Text, args, expr), start, PrevEnd);
                        continue;
                    }

                    expr = Extend(expr, Segment.Member(nameTok.Text), start);
                    continue;
                }

                throw Error($"expected a member name after '.', found {nameTok.Describe()}", nameTok);
            }

            if (Peek().Is("[")) {
                // A '[' after a space ends the chain, so in select "Name [0]" is two fields (Name
                // and a list) while "Name[0]" is one indexed path.
                if (Peek().SpaceBefore)
                    break;
                Next();
                var index = ParseExpr();
                Expect("]", "to close index");
                // A whole-number literal index becomes a position segment: "Items[2]" extends the
                // path with position 2, and "Items[-1]" gives -1 because the sign folds into the
                // literal first.
                if (index is LitExpr { Value: double d } && Math.Floor(d) == d && Math.Abs(d) <= int.MaxValue) {
                    expr = Extend(expr, Segment.At((long)d), start);
                    continue;
                }

                // A string literal index becomes a key segment in the path.
                if (index is LitExpr { Value: string s }) {
                    expr = Extend(expr, Segment.ForKey(s), start);
                    continue;
                }

                // Any other index expression cannot be a static path segment, so it becomes a
                // dynamic index operation on the receiver.
                expr = At(new OpExpr("index", new[] { expr, index }), start, PrevEnd);
                continue;
            }

            break;
        }

        return expr;
    }

    Expr Extend(Expr baseExpr, Segment seg, int start) {
        // A path gets a copied segment list with the new segment appended, so "a.b.c" is one path
        // of three segments. Any other receiver is wrapped: "f(x).b" is a path [b] hung off the
        // call.
        return baseExpr is PathExpr p
            ? At(new PathExpr(new List<Segment>(p.Segments) { seg }, p.On), start, PrevEnd)
            : At(new PathExpr(new[] { seg }, baseExpr), start, PrevEnd);
    }

    List<Expr> ParseArgs() {
        Expect("(", "to start arguments");
        var args = new List<Expr>();
        // "()" gives an empty list. A trailing comma is not allowed: in "f(1,)" the second
        // argument parse fails at ')'.
        if (Accept(")")) return args;
        do {
            args.Add(ParseExpr());
        } while (Accept(","));

        Expect(")", "to close arguments");
        return args;
    }

    Expr ParsePrimary() {
        var t = Peek();
        int start = t.Start;
        switch (t.Kind) {
            case TokenKind.Number:
                Next();
                // Number tokens carry a double, so every numeric literal is a double, including
                // whole numbers.
                return At(new LitExpr((double)t.Value!), start, t.End);
            case TokenKind.String:
                Next();
                return At(new LitExpr((string)t.Value!), start, t.End);
            case TokenKind.Meta:
                Next();
                // A bare "$" is a path with no segments; "$name" is a path with one meta segment.
                return At(new PathExpr(t.Text.Length == 0 ? Array.Empty<Segment>() : new[] { Segment.Meta(t.Text) }), start, t.End);
            case TokenKind.QuotedIdent:
                Next();
                return At(new PathExpr(new[] { Segment.Member(t.Text) }), start, t.End);
            case TokenKind.Ident:
                if (t.IsWord("true")) {
                    Next();
                    return At(new LitExpr(true), start, t.End);
                }

                if (t.IsWord("false")) {
                    Next();
                    return At(new LitExpr(false), start, t.End);
                }

                if (t.IsWord("null")) {
                    Next();
                    return At(new LitExpr(null), start, t.End);
                }

                // and, or, not, in and is cannot start an expression; true, false and null were
                // handled above. Backticks are the way to use such a word as a member name.
                if (Reserved.Contains(t.Text))
                    throw Error($"unexpected keyword '{t.Text}'", t, "use backticks to address a member named like a keyword: `in`");
                Next();
                // A name directly followed by '(' is a function call; with a space in between it
                // is a plain member path.
                if (Peek().Is("(") && !Peek().SpaceBefore) {
                    var args = ParseArgs();
                    return At(new CallExpr(t.Text, args), start, PrevEnd);
                }

                return At(new PathExpr(new[] { Segment.Member(t.Text) }), start, t.End);
            case TokenKind.Punct:
                if (t.Is("(")) {
                    Next();
                    var inner = ParseExpr();
                    // A comma inside parentheses gets a specific tuple hint instead of the plain
                    // "expected ')'".
                    if (Peek().Is(","))
                        throw Error($"expected ')' to close '(', found {Peek().Describe()}", Peek(),
                        @"parentheses group one expression, they are not a tuple: write a struct as an object literal {X: 0, Y: 0} or a list [0, 0]");
                    Expect(")", "to close '('");
                    // Returns the inner node itself with its span widened to include the
                    // parentheses, so grouping adds no node to the tree.
                    inner.Span = new TextSpan(start, PrevEnd);
                    return inner;
                }

                if (t.Is("[")) {
                    Next();
                    var items = new List<Expr>();
                    // Lists may be empty, but like arguments they take no trailing comma.
                    if (!Accept("]")) {
                        do {
                            items.Add(ParseExpr());
                        } while (Accept(","));

                        Expect("]", "to close list");
                    }

                    return At(new ListExpr(items), start, PrevEnd);
                }

                if (t.Is("{")) {
                    Next();
                    var entries = new List<KeyValuePair<string, Expr>>();
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    if (!Accept("}")) {
                        do {
                            var key = Peek();
                            // A meta key needs a name after '$'; a bare '$' is not a key.
                            var metaKey = key.Kind == TokenKind.Meta && key.Text.Length > 0;
                            if (key.Kind is not (TokenKind.Ident or TokenKind.QuotedIdent or TokenKind.String) && !metaKey)
                                throw Error($"expected an object key (name, $name or string), found {key.Describe()}", key,
                                    "keys are names or strings: {Name: \"x\", \"$type\": \"T\"}");
                            Next();
                            // String keys use their value, meta keys get '$' prepended, and names
                            // are taken as written; the result is what the duplicate and empty
                            // checks see.
                            var k = key.Kind == TokenKind.String ? (string)key.Value! : (metaKey ? "$" + key.Text : key.Text);
                            if (k.Length == 0) throw Error("object keys must not be empty", key);
                            // Duplicates are compared ordinally, so "a" and "A" are two distinct
                            // keys.
                            if (!seen.Add(k)) throw Error($"duplicate object key '{k}'", key);
                            Expect(":", "after an object key");
                            entries.Add(new KeyValuePair<string, Expr>(k, ParseExpr()));
                        } while (Accept(","));

                        Expect("}", "to close the object");
                    }

                    return At(new ObjectExpr(entries), start, PrevEnd);
                }

                // Any other punctuation falls through to the generic "expected an expression"
                // error.
                break;
        }

        throw Error($"expected an expression, found {t.Describe()}", t);
    }

    /// <summary>Split a shell-entered line into its statements.</summary>
    /// <remarks>Statements are separated by raw <c>;</c> outside parentheses, brackets, braces and quoted
    /// strings; empty statements and surrounding whitespace are dropped. A line with no statements comes
    /// back as a single entry (possibly empty text) so the caller can report it as an empty query.</remarks>
    public static IReadOnlyList<RqlStatement> SplitStatements(string text) {
        if (text == null) throw new ArgumentNullException(nameof(text));
        var result = new List<RqlStatement>();
        // Counts all bracket kinds together, without matching their types, and never drops below
        // zero, so a stray closer cannot hide a later ';'.
        var depth = 0;
        var from = 0;
        for (var i = 0; i < text.Length; i++) {
            switch (text[i]) {
                case '"':
                case '\'':
                    // Skips over quoted text so a ';' or bracket inside a string is not counted;
                    // double and single quotes honor backslash escapes.
                    i = ClosingQuote(text, i, true);
                    break;
                case '`':
                    // Backtick names are skipped too, but without escape handling.
                    i = ClosingQuote(text, i, false);
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    if (depth > 0) depth--;
                    break;
                // Only a ';' outside all brackets and quotes ends a statement.
                case ';':
                    if (depth == 0) {
                        result.Add(SegmentOf(text, from, i));
                        from = i + 1;
                    }

                    break;
            }
        }

        // The text after the last ';', or the whole text if there was none, is always added.
        result.Add(SegmentOf(text, from, text.Length));
        // Without any separator the single entry is returned as is, even if it is empty.
        if (result.Count == 1) return result;
        var kept = result.FindAll(s => s.Text.Length > 0);
        // Empty statements are dropped: "a; ;b" gives "a" and "b". When all are empty, as in " ;
        // ", the first one is kept so the caller still sees an empty query.
        return kept.Count > 0 ? kept : result.GetRange(0, 1);
    }

    /// <summary>
    /// Text is trimmed but the span covers the untrimmed range between separators.
    /// </summary>
    static RqlStatement SegmentOf(string text, int start, int end)
        => new(text.Substring(start, end - start).Trim(), new TextSpan(start, end));

    /// <summary>Index of a string literal's closing quote (the last character when unterminated, so the lexer reports the error).</summary>
    static int ClosingQuote(string text, int open, bool escapes) {
        // Starts just after the opening quote; with escapes, a backslash skips the following
        // character, so an escaped quote does not close the string.
        var quote = text[open];
        for (var i = open + 1; i < text.Length; i++) {
            if (escapes && text[i] == '\\') {
                i++;
                continue;
            }

            if (text[i] == quote) return i;
        }

        // Unterminated text returns the last index, which ends the caller's scan cleanly.
        return text.Length - 1;
    }

    /// <summary>
    /// A name (letters, digits, '_', '.', '-'), optional parenthesized arguments, then a pipe;
    /// group 1 is the name tested against StageNames.
    /// </summary>
    static readonly Regex QueryStart = new(@"^\s*([A-Za-z_][\w.\-]*)\s*(\(.*\))?\s*\|", RegexOptions.CultureInvariant);
    /// <summary>
    /// A line ending in an operator character, pipe, comma, opener or a keyword operator is taken
    /// to continue onto the next line.
    /// </summary>
    static readonly Regex Continues = new(@"([|,(\[{+\-*/%=<>!?:&]|\b(and|or|not|in|is)\s*)$",
                                          RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Includes the "limit" alias, so a line starting with it is also treated as continuing a
    /// query.
    /// </summary>
    static readonly HashSet<string> StageNames = new(StringComparer.OrdinalIgnoreCase) {
        "where", "select", "sort", "first", "limit", "skip", "count", "get", "recurse",
        "distinct", "sum", "min", "max", "avg", "group-by", "describe", "set", "call",
    };

    /// <summary>
    /// Symbol comparison operators mapped to the operator name stored in the node.
    /// </summary>
    static readonly Dictionary<string, string> CompareOps = new() {
        ["=="] = "==", ["="] = "==", ["!="] = "!=", ["<"] = "<", ["<="] = "<=", [">"] = ">", [">="] = ">=",
    };

    /// <summary>
    /// Word comparison operators, matched case-insensitively and stored lowercased.
    /// </summary>
    static readonly HashSet<string> WordOps = new(StringComparer.OrdinalIgnoreCase) {
        "contains", "starts-with", "ends-with", "matches",
    };
}
