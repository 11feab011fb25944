/*
 * Drives RqlParser over stage syntax, expression rewrites, refusals and limits, comparing the
 * written JSON or the thrown RqlException. Stage cases compare only the stages array, through the
 * Stages helper. Refusal cases pin the error code, the exact span and a message fragment, while
 * further facts check hints, the nesting and operator bounds, and a round trip of a parsed plan
 * through PlanCodec.
 */
using Xunit;

namespace Rql.Tests;

/// <summary>The parser's stage forms, expression rewrites and errors.</summary>
public class ParserTests
{
    /// <summary>
    /// Slices the written plan after "\"stages\":", whose nine characters give the +9, and stops
    /// before the plan's closing brace, leaving only the array text.
    /// </summary>
    static string Stages(string query)
    {
        var json = RqlParser.Parse(query).ToString();
        return json[(json.IndexOf("\"stages\":", StringComparison.Ordinal) + 9)..^1];
    }

    /// <summary>
    /// A bare first defaults n to 1. A single unnamed group-by key is written as expr, while
    /// several keys are written as named fields. In set, == is read as assignment like =. A dotted
    /// call receiver moves into on, an extension stage splits positional and named arguments, and
    /// $ref becomes a meta segment whose field name keeps the '$'.
    /// </summary>
    [Theory]
    [InlineData("x | first", "[{\"op\":\"first\",\"n\":1}]")]
    [InlineData("x | skip 3 | describe", "[{\"op\":\"skip\",\"n\":3},{\"op\":\"describe\"}]")]
    [InlineData("x | sum Mass", "[{\"op\":\"sum\",\"expr\":{\"path\":[\"Mass\"]}}]")]
    [InlineData("x | group-by Kind", "[{\"op\":\"group-by\",\"expr\":{\"path\":[\"Kind\"]}}]")]
    [InlineData("x | group-by Kind, n=Mass",
        "[{\"op\":\"group-by\",\"fields\":[{\"name\":\"Kind\",\"expr\":{\"path\":[\"Kind\"]}},{\"name\":\"n\",\"expr\":{\"path\":[\"Mass\"]}}]}]")]
    [InlineData("x | distinct", "[{\"op\":\"distinct\"}]")]
    [InlineData("x | recurse Children max-depth=3 include-self=false",
        "[{\"op\":\"recurse\",\"via\":[{\"path\":[\"Children\"]}],\"maxDepth\":3,\"includeSelf\":false}]")]
    [InlineData("x | set a.b[0][\"k\"] = 1, c == 2",
        "[{\"op\":\"set\",\"assign\":[{\"target\":{\"path\":[\"a\",\"b\",{\"index\":0},{\"key\":\"k\"}]},\"value\":{\"lit\":1}},"
        + "{\"target\":{\"path\":[\"c\"]},\"value\":{\"lit\":2}}]}]")]
    [InlineData("x | call Heal(10)", "[{\"op\":\"call\",\"method\":\"Heal\",\"args\":[{\"lit\":10}]}]")]
    [InlineData("x | call editor.Create(\"Cube\")",
        "[{\"op\":\"call\",\"method\":\"Create\",\"on\":{\"path\":[\"editor\"]},\"args\":[{\"lit\":\"Cube\"}]}]")]
    [InlineData("x | ns.op A, depth=2",
        "[{\"op\":\"ns.op\",\"args\":[{\"path\":[\"A\"]}],\"named\":{\"depth\":{\"lit\":2}}}]")]
    [InlineData("x | select $ref Pos.x as px",
        "[{\"op\":\"select\",\"fields\":[{\"name\":\"$ref\",\"expr\":{\"path\":[{\"meta\":\"ref\"}]}},{\"name\":\"px\",\"expr\":{\"path\":[\"Pos\",\"x\"]}}]}]")]
    public void StageFormsWriteTheirCanonicalJson(string query, string stages)
        => Assert.Equal(stages, Stages(query));

    /// <summary>
    /// is null becomes == with a null literal, a type name after is becomes a string literal, and
    /// ?: becomes an if call. CONTAINS is matched in any case, -5 folds to a literal while -a
    /// becomes neg, and precedence runs not, then and, then or.
    /// </summary>
    [Theory]
    [InlineData("a is null", "{\"op\":\"==\",\"args\":[{\"path\":[\"a\"]},{\"lit\":null}]}")]
    [InlineData("a is not Enemy", "{\"op\":\"not\",\"args\":[{\"op\":\"is\",\"args\":[{\"path\":[\"a\"]},{\"lit\":\"Enemy\"}]}]}")]
    [InlineData("a not in [1]", "{\"op\":\"not\",\"args\":[{\"op\":\"in\",\"args\":[{\"path\":[\"a\"]},{\"list\":[{\"lit\":1}]}]}]}")]
    [InlineData("a ? 1 : 2", "{\"call\":\"if\",\"args\":[{\"path\":[\"a\"]},{\"lit\":1},{\"lit\":2}]}")]
    [InlineData("Name CONTAINS 'x'", "{\"op\":\"contains\",\"args\":[{\"path\":[\"Name\"]},{\"lit\":\"x\"}]}")]
    [InlineData("-a - -5", "{\"op\":\"-\",\"args\":[{\"op\":\"neg\",\"args\":[{\"path\":[\"a\"]}]},{\"lit\":-5}]}")]
    [InlineData("a[i].Len(2)", "{\"call\":\"Len\",\"on\":{\"op\":\"index\",\"args\":[{\"path\":[\"a\"]},{\"path\":[\"i\"]}]},\"args\":[{\"lit\":2}]}")]
    [InlineData("not a or b and c",
        "{\"op\":\"or\",\"args\":[{\"op\":\"not\",\"args\":[{\"path\":[\"a\"]}]},{\"op\":\"and\",\"args\":[{\"path\":[\"b\"]},{\"path\":[\"c\"]}]}]}")]
    [InlineData("1 + 2 * 3", "{\"op\":\"+\",\"args\":[{\"lit\":1},{\"op\":\"*\",\"args\":[{\"lit\":2},{\"lit\":3}]}]}")]
    public void ExpressionsAreRewrittenToPlanOperators(string text, string json)
        => Assert.Equal(json, RqlParser.ParseValue(text).ToString());

    /// <summary>
    /// Traced spans: 16..17 is the second '&lt;', 10..15 is the terminal count and not the first
    /// stage after it, and 9..9 is an empty span at the end of the text. 4..12 is the group-by
    /// keyword, and 12..13 is the comma inside the parentheses. The depth=0 refusal mentions
    /// max-depth and points at the 0 at 20..21.
    /// </summary>
    [Theory]
    [InlineData("", "syntax-error", 0, 0, "empty query")]
    [InlineData("x | where a < b < c", "syntax-error", 16, 17, "comparisons do not chain")]
    [InlineData("x | set $name = 1", "syntax-error", 8, 13, "set target must be a member path")]
    [InlineData("x | set f(1) = 1", "syntax-error", 8, 9, "set target must be a member path")]
    [InlineData("Players | count | first 1", "invalid-plan", 10, 15, "'count' is terminal")]
    [InlineData("x | first 2.5", "syntax-error", 10, 13, "non-negative integer")]
    [InlineData("x | count 1", "syntax-error", 10, 11, "in 'count' stage")]
    [InlineData("x | where", "syntax-error", 9, 9, "expected a predicate")]
    [InlineData("x | group-by a, a", "syntax-error", 4, 12, "appears twice")]
    [InlineData("x | recurse a depth=0", "syntax-error", 20, 21, "max-depth")]
    [InlineData("x | where (a, b)", "syntax-error", 12, 13, "expected ')'")]
    [InlineData("x | where 'open", "syntax-error", 10, 15, "unterminated string")]
    public void ParserRefusesWithCodeAndSpan(string query, string code, int start, int end, string message)
    {
        var ex = Assert.Throws<RqlException>(() => RqlParser.Parse(query));
        Assert.Equal(code, ex.Code);
        // Spans are compared by their printed form, so equal start and end pass whatever the
        // type's own equality does.
        Assert.Equal(new TextSpan(start, end).ToString(), ex.At.ToString());
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void UnknownStageHintsAtNamespacing()
    {
        var ex = Assert.Throws<RqlException>(() => RqlParser.Parse("x | Frobnicate"));
        Assert.Equal("unknown-stage", ex.Code);
        Assert.Contains("extension stages are namespaced", ex.Hint);
    }

    [Fact]
    public void SecondQueryOnANewLineIsNamedInTheHint()
    {
        var ex = Assert.Throws<RqlException>(() => RqlParser.Parse("Players | where Health < 20\nEnemies | count"));
        Assert.Equal("unexpected 'Enemies' in 'where' stage at 28", ex.Message);
        Assert.Equal("28..35", ex.At.ToString());
        Assert.Contains("line 2", ex.Hint);
        Assert.Contains("';'", ex.Hint);

        // A line that continues its predecessor is not a second query.
        Assert.DoesNotContain("second query",
            Assert.Throws<RqlException>(() => RqlParser.Parse("Players | where Health <\nEnemies | bogus")).Hint);
    }

    [Fact]
    public void NestingAndOperatorCountsAreBounded()
    {
        // Nesting one level past MaxNesting is refused, and MaxOperators+2 ones joined by '+' give
        // MaxOperators+1 operators, one past the bound.
        var deep = new string('(', RqlParser.MaxNesting + 1) + "1" + new string(')', RqlParser.MaxNesting + 1);
        Assert.Contains("nesting deeper", Assert.Throws<RqlException>(() => RqlParser.Parse("x | where " + deep)).Message);

        var chain = string.Join("+", Enumerable.Repeat("1", RqlParser.MaxOperators + 2));
        Assert.Contains("operators", Assert.Throws<RqlException>(() => RqlParser.ParseValue(chain)).Message);
    }

    [Fact]
    public void ParsedPlanRoundTripsThroughJson()
    {
        // The query covers meta paths, an exponent literal, negative zero, an extension stage with
        // named arguments and a keyed set target. The plan is written, read back and written
        // again, and the two texts must match.
        var text = PlanCodec.Serialize(RqlParser.Parse(
            "Scene.Objects[0] | where $type is 'Light' and not (Intensity >= 1.5e3) | recurse Children include-self=false"
            + " | select Name, pos={X: Pos.x, Y: -0} | distinct Name | group-by k=Kind | sort (Mass * 2) desc"
            + " | skip 1 | ns.sample 3, seed=7 | set Tags[\"a\"] = [1, 'two', true, null]"), true);

        Assert.Equal(text, PlanCodec.Serialize(PlanCodec.Deserialize(text), true));
    }
}
