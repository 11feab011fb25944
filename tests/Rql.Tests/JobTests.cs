/*
 * Calls each public entry point once as a caller would: parsing a query and a single value,
 * splitting statements, tokenizing, writing and strictly reading plan JSON, reading budgets,
 * rendering the result envelope and formatting diagnostics. Spans are printed as start..end
 * character offsets into the input text, and the tests trace those offsets against fixed strings.
 */
using System.Text.Json;
using Rql.Parsing;
using Xunit;

namespace Rql.Tests;

/// <summary>One short test for each job in JOBS.md, called as a caller would.</summary>
public class JobTests
{
    [Fact]
    public void ParseQueryIntoPlan()
    {
        // In the expected JSON, limit 5 becomes a first stage with n 5. A sort key carries desc
        // only when descending, so Name has no desc member, and the and keyword becomes an and
        // operator.
        var plan = RqlParser.Parse(
            "Players | where Health < 20 and Enabled | select Name, hp=(Health / MaxHealth) | sort hp desc, Name | limit 5");

        Assert.Equal(
            "{\"rql\":\"0.1\",\"source\":{\"path\":[\"Players\"]},\"stages\":["
            + "{\"op\":\"where\",\"pred\":{\"op\":\"and\",\"args\":[{\"op\":\"<\",\"args\":[{\"path\":[\"Health\"]},{\"lit\":20}]},{\"path\":[\"Enabled\"]}]}},"
            + "{\"op\":\"select\",\"fields\":[{\"name\":\"Name\",\"expr\":{\"path\":[\"Name\"]}},"
            + "{\"name\":\"hp\",\"expr\":{\"op\":\"/\",\"args\":[{\"path\":[\"Health\"]},{\"path\":[\"MaxHealth\"]}]}}]},"
            + "{\"op\":\"sort\",\"keys\":[{\"expr\":{\"path\":[\"hp\"]},\"desc\":true},{\"expr\":{\"path\":[\"Name\"]}}]},"
            + "{\"op\":\"first\",\"n\":5}]}",
            plan.ToString());

        // TryParse reports failure through its return value, a null plan and a diagnostic. 10..15
        // covers the five characters of bogus after "Players | ".
        Assert.False(RqlParser.TryParse("Players | bogus", out var none, out var error));
        Assert.Null(none);
        Assert.Equal("unknown-stage", error!.Code);
        Assert.Equal("10..15", error.At.ToString());
        Assert.Contains("namespaced", error.Hint);
    }

    [Fact]
    public void ParseOneValue()
    {
        // -2 is stored as a negative literal, not as a negation operator, and the object's key is
        // written as a plain string.
        Assert.Equal("{\"list\":[{\"lit\":1},{\"lit\":\"a\"},{\"object\":[{\"key\":\"X\",\"value\":{\"lit\":-2}}]}]}",
            RqlParser.ParseValue("[1, 'a', {X: -2}]").ToString());

        // A second value after one complete value is refused, and the span 2..3 covers only the
        // stray 2.
        var ex = Assert.Throws<RqlException>(() => RqlParser.ParseValue("1 2"));
        Assert.Equal("syntax-error", ex.Code);
        Assert.Equal("2..3", ex.At.ToString());
    }

    [Fact]
    public void SplitShellLineIntoStatements()
    {
        // A ';' inside a quoted string or inside brackets does not split, the empty piece between
        // ';;' is dropped, and each Text is trimmed.
        var text = "A | count; B | where s == ';' ;; C | where x in [1;2]";
        var statements = RqlParser.SplitStatements(text);

        Assert.Equal(new[] { "A | count", "B | where s == ';'", "C | where x in [1;2]" },
            statements.Select(s => s.Text));
        // The span is taken before trimming: it runs from 10, just after the first ';' at 9, up to
        // the ';' at 30, so it includes the space before B.
        Assert.Equal("10..30", statements[1].Span.ToString());
    }

    [Fact]
    public void Tokenize()
    {
        // The C# string holds a backslash escape, which the lexer decodes to a real newline. Only
        // the string token has whitespace before it, so '>=' reads as one punctuation token placed
        // directly after b.
        var tokens = Lexer.Tokenize("a.b>=1.5 'x\\n'");

        Assert.Equal(new[] { TokenKind.Ident, TokenKind.Punct, TokenKind.Ident, TokenKind.Punct,
            TokenKind.Number, TokenKind.String, TokenKind.End }, tokens.Select(t => t.Kind));
        Assert.Equal(">=", tokens[3].Text);
        Assert.Equal(1.5, tokens[4].Value);
        Assert.Equal("x\n", tokens[5].Value);
        // 9..14 covers the string with both of its quotes: the opening quote sits at 9, and the
        // closing quote at 13.
        Assert.Equal("9..14", tokens[5].Span.ToString());
        Assert.True(tokens[5].SpaceBefore);
        Assert.False(tokens[3].SpaceBefore);

        // A number run straight into letters is refused; 4..7 covers "12a", stopping after the
        // first letter rather than at the end of the word.
        var ex = Assert.Throws<RqlException>(() => Lexer.Tokenize("x + 12ab"));
        Assert.Equal("syntax-error", ex.Code);
        Assert.Equal("4..7", ex.At.ToString());
    }

    [Fact]
    public void WritePlanAndExpressionAsCanonicalJson()
    {
        // A limit stage named first is written with op first, the same form the parser produces
        // for limit.
        var plan = new QueryPlan(new PathExpr(new[] { Segment.Member("Items") }),
            new Stage[] { new LimitStage("first", 2) });

        Assert.Equal("{\"rql\":\"0.1\",\"source\":{\"path\":[\"Items\"]},\"stages\":[{\"op\":\"first\",\"n\":2}]}",
            plan.ToString());
        Assert.Contains("\n", PlanCodec.Serialize(plan, true));
        // The double 3.0 is written as 3 through both SerializeExpr and ToString, while 2.5 keeps
        // its fraction.
        Assert.Equal("{\"lit\":3}", PlanCodec.SerializeExpr(new LitExpr(3.0)));
        Assert.Equal("{\"lit\":2.5}", new LitExpr(2.5).ToString());
        Assert.Equal("[\"k\"]", Segment.ForKey("k").ToString());
    }

    [Fact]
    public void ReadPlanFromJsonStrictly()
    {
        var json = "{\"rql\":\"0.1\",\"source\":{\"path\":[\"Items\"]},\"stages\":[{\"op\":\"count\"}]}";
        // A count stage reads back as a SimpleTerminalStage and writes out byte-for-byte the same.
        // Adding any extra member to that stage makes the strict reader refuse the whole plan.
        var plan = PlanCodec.Deserialize(json);

        Assert.IsType<SimpleTerminalStage>(Assert.Single(plan.Stages));
        Assert.Equal(json, plan.ToString());

        var ex = Assert.Throws<RqlException>(() => PlanCodec.Deserialize(json.Replace("\"count\"", "\"count\",\"x\":1")));
        Assert.Equal("invalid-plan", ex.Code);
    }

    [Fact]
    public void ReadCallerBudgets()
    {
        // A zero timeout is kept as 0, while a budget the document leaves out, such as maxVisited,
        // reads as null.
        using var doc = JsonDocument.Parse("{\"maxRows\":100,\"timeoutMs\":0}");
        var budgets = Budgets.FromJson(doc.RootElement);

        Assert.Equal(100, budgets.MaxRows);
        Assert.Equal(0, budgets.TimeoutMs);
        Assert.Null(budgets.MaxVisited);
    }

    [Fact]
    public void RenderResultEnvelope()
    {
        // With both flags false the envelope has no stats member. The failure below, written
        // through the parameterless ToJson, carries a stats object with zero counts.
        var result = new QueryResult { Ok = true, Kind = ResultKind.Rows, Columns = new() { "Name" }, Total = 1 };
        result.Rows = new() { new System.Text.Json.Nodes.JsonNode?[] { "Ann" } };

        Assert.Equal("{\"rql\":\"0.1\",\"ok\":true,\"kind\":\"rows\",\"columns\":[\"Name\"],\"rows\":[[\"Ann\"]],\"total\":1}",
            result.ToJson(false, false));

        var failed = QueryResult.Fail(new[] { new RqlException("syntax-error", "bad", new TextSpan(1, 2)).ToDiagnostic() });
        Assert.Equal("{\"rql\":\"0.1\",\"ok\":false,\"diagnostics\":[{\"severity\":\"error\",\"code\":\"syntax-error\","
            + "\"message\":\"bad\",\"at\":{\"start\":1,\"end\":2}}],\"stats\":{\"visited\":0,\"membersRead\":0,\"elapsedMs\":0}}",
            failed.ToJson());
    }

    [Fact]
    public void ReportAnError()
    {
        // A hint is appended in parentheses only when one is given, as the hintless warning shows.
        Assert.Equal("error unknown-stage: unknown stage 'x' (use ns.x)",
            Diagnostic.Error("unknown-stage", "unknown stage 'x'", "use ns.x").ToString());
        Assert.Equal("warning slow: took long", Diagnostic.Warning("slow", "took long").ToString());

        // ToDiagnostic keeps the exception's code, span and hint, and gives the diagnostic error
        // severity.
        var d = new RqlException("arity", "takes 2", new TextSpan(3, 4), "hint").ToDiagnostic();
        Assert.Equal(DiagnosticSeverity.Error, d.Severity);
        Assert.Equal("3..4", d.At.ToString());
        Assert.Equal("error arity: takes 2 (hint)", d.ToString());
    }
}
