/*
 * Checks that PlanCodec.Deserialize refuses bad plan documents and bad stages, that integral
 * numbers are written back without a fraction, and that Budgets.FromJson reads only known
 * non-negative integer members. The stage cases reuse the document test by wrapping their stage
 * list in a minimal plan through Plan. Every refusal case asserts the same three things: an
 * RqlException is thrown, its Code matches exactly, and its Message contains the given fragment.
 */
using System.Text.Json;
using Xunit;

namespace Rql.Tests;

/// <summary>The plan codec's refusals and number forms, and the budget reader.</summary>
public class CodecTests
{
    /// <summary>
    /// Wraps a raw stage list in a plan with a one-member path source, so a case varies only what
    /// it names; Plan("{\"op\":\"count\"}") gives
    /// {"rql":"0.1","source":{"path":["x"]},"stages":[{"op":"count"}]}.
    /// </summary>
    static string Plan(string stages, string source = "{\"path\":[\"x\"]}")
        => $"{{\"rql\":\"0.1\",\"source\":{source},\"stages\":[{stages}]}}";

    /// <summary>
    /// The version is compared as text, so "0.10" is refused as version-unsupported rather than
    /// read as 0.1, and 1e400 is refused as out of range instead of being read as infinity.
    /// </summary>
    [Theory]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"lit\":1},\"stages\":[],\"extra\":1}", "invalid-plan", "unexpected property 'extra'")]
    [InlineData("{\"rql\":\"0.1\",\"source\":", "invalid-plan", "not valid JSON")]
    [InlineData("{\"rql\":\"0.1\",\"stages\":[]}", "invalid-plan", "plan.source is required")]
    [InlineData("{\"rql\":\"0.10\",\"source\":{\"lit\":1},\"stages\":[]}", "version-unsupported", "'0.10'")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"op\":\"+\",\"args\":[{\"lit\":1}]},\"stages\":[]}", "arity", "takes 2 argument(s), got 1")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"op\":\"pow\",\"args\":[]},\"stages\":[]}", "invalid-plan", "unknown operator 'pow'")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"lit\":1e400},\"stages\":[]}", "invalid-plan", "out of range")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"object\":[{\"key\":\"a\",\"value\":{\"lit\":1}},{\"key\":\"a\",\"value\":{\"lit\":2}}]},\"stages\":[]}",
        "invalid-plan", "duplicate object key 'a'")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"path\":[{\"key\":true}]},\"stages\":[]}", "invalid-plan", "key must be a string or number")]
    [InlineData("{\"rql\":\"0.1\",\"source\":{\"path\":[{\"index\":1.5}]},\"stages\":[]}", "invalid-plan", "index must be an integer")]
    public void PlanDocumentRefusals(string json, string code, string message)
    {
        var ex = Assert.Throws<RqlException>(() => PlanCodec.Deserialize(json));
        Assert.Equal(code, ex.Code);
        // Contains rather than Equal lets the wording around the quoted fragment change without
        // breaking these cases.
        Assert.Contains(message, ex.Message);
    }

    /// <summary>
    /// An unknown bare op is reported with a 'myapp.' prefix in its message, group-by needs exactly
    /// one of expr or fields, and any stage after count is refused. A first.n of 3000000000 is
    /// refused with the same message as a negative count.
    /// </summary>
    [Theory]
    [InlineData("{\"op\":\"bogus\"}", "unknown-stage", "'myapp.bogus'")]
    [InlineData("{\"op\":\"group-by\",\"expr\":{\"lit\":1},\"fields\":[{\"name\":\"a\",\"expr\":{\"lit\":1}}]}", "invalid-plan", "exactly one of")]
    [InlineData("{\"op\":\"group-by\"}", "invalid-plan", "exactly one of")]
    [InlineData("{\"op\":\"group-by\",\"fields\":[{\"name\":\"Count\",\"expr\":{\"lit\":1}}]}", "invalid-plan", "clashes with the count column")]
    [InlineData("{\"op\":\"set\",\"assign\":[{\"target\":{\"path\":[{\"meta\":\"name\"}]},\"value\":{\"lit\":1}}]}", "invalid-plan", "no meta segments")]
    [InlineData("{\"op\":\"set\",\"assign\":[]}", "invalid-plan", "non-empty array")]
    [InlineData("{\"op\":\"first\",\"n\":3000000000}", "invalid-plan", "first.n must be an integer >= 0")]
    [InlineData("{\"op\":\"recurse\",\"maxDepth\":0}", "invalid-plan", "maxDepth must be an integer >= 1")]
    [InlineData("{\"op\":\"sort\",\"keys\":[{\"expr\":{\"lit\":1},\"desc\":null}]}", "invalid-plan", "desc must be a boolean")]
    [InlineData("{\"op\":\"count\"},{\"op\":\"first\",\"n\":1}", "invalid-plan", "'count' is terminal")]
    public void StageRefusals(string stages, string code, string message)
        => PlanDocumentRefusals(Plan(stages), code, message);

    [Fact]
    public void ExtensionStageReadsNamedArgumentsAndWritesThemInOrder()
    {
        // The named arguments are supplied as b then a but come back as a then b, so the written
        // plan does not follow the caller's member order.
        var plan = PlanCodec.Deserialize(Plan("{\"op\":\"my.x\",\"named\":{\"b\":{\"lit\":1},\"a\":{\"lit\":2}}}"));

        Assert.Equal(Plan("{\"op\":\"my.x\",\"named\":{\"a\":{\"lit\":2},\"b\":{\"lit\":1}}}"), plan.ToString());
    }

    /// <summary>
    /// 3.0 loses its fraction, negative zero keeps its sign, 0.25 keeps its fraction, and a
    /// sixteen-digit integral value is written in full digits rather than in exponent form.
    /// </summary>
    [Theory]
    [InlineData("3.0", "3")]
    [InlineData("-0", "-0")]
    [InlineData("0.25", "0.25")]
    [InlineData("9007199254740992", "9007199254740992")]
    public void IntegralNumbersAreWrittenAsIntegers(string lit, string written)
        => Assert.Equal($"{{\"lit\":{written}}}",
            PlanCodec.Deserialize(Plan("", $"{{\"lit\":{lit}}}")).Source.ToString());

    [Fact]
    public void BudgetsAcceptOnlyKnownNonNegativeIntegers()
    {
        // 5.0 is accepted as the integer 5, so a whole number is judged by its value and not by
        // how it is written.
        using var ok = JsonDocument.Parse("{\"maxDepth\":5.0}");
        Assert.Equal(5, Budgets.FromJson(ok.RootElement).MaxDepth);

        // Refused in turn: a fraction, a negative value, a member name in the wrong case, a number
        // written as a string, and 1e12, which is integral but still refused.
        foreach (var bad in new[] { "{\"maxRows\":1.5}", "{\"maxRows\":-1}", "{\"maxrows\":1}", "{\"maxRows\":\"1\"}", "{\"maxRows\":1e12}" })
        {
            using var doc = JsonDocument.Parse(bad);
            Assert.Equal("invalid-plan", Assert.Throws<RqlException>(() => Budgets.FromJson(doc.RootElement)).Code);
        }
    }
}
