/*
 * Renders QueryResult envelopes and checks which optional members appear, their order and
 * formatting, and how nested statement results and Info diagnostics are written. Each case
 * compares the full JSON text, so any change to member order or number formatting fails here.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Rql.Tests;

/// <summary>The result envelope's optional members and nesting.</summary>
public class ResultTests
{
    [Fact]
    public void ValueIsWrittenOnlyWhenPresentEvenIfNull()
    {
        // HasValue alone decides whether value is written: with it set, value appears as null, and
        // without it a non-null Value is left out.
        Assert.Equal("{\"rql\":\"0.1\",\"ok\":true,\"kind\":\"scalar\",\"value\":null}",
            new QueryResult { Ok = true, Kind = ResultKind.Scalar, HasValue = true }.ToJson(false, false));
        Assert.Equal("{\"rql\":\"0.1\",\"ok\":true,\"kind\":\"schema\"}",
            new QueryResult { Ok = true, Kind = ResultKind.Schema, Value = JsonValue.Create(1) }.ToJson(false, false));
    }

    [Fact]
    public void FlagsCountsAndStatsAreWrittenWhenSet()
    {
        // The stats time is rounded to three decimals, so 12.34567 is written as 12.346, and "é<"
        // is written unescaped. An unchanged count of 0 is left out.
        var r = new QueryResult { Ok = true, Kind = ResultKind.Items, Items = new() { null, "é<" }, Truncated = true, DryRun = true, Unchanged = 0 };
        r.Stats.Visited = 4;
        r.Stats.ElapsedMs = 12.34567;

        Assert.Equal("{\"rql\":\"0.1\",\"ok\":true,\"kind\":\"items\",\"items\":[null,\"é<\"],\"truncated\":true,\"dryRun\":true,"
            + "\"stats\":{\"visited\":4,\"membersRead\":0,\"elapsedMs\":12.346}}", r.ToJson());
        r.Unchanged = 2;
        Assert.Contains("\"unchanged\":2", r.ToJson());
    }

    [Fact]
    public void StatementsNestAndInfoIsWrittenAsWarning()
    {
        // An Info diagnostic is written with warning severity in both the JSON and ToString. A
        // statement with no Result is written with an empty skipped member.
        var inner = QueryResult.Fail(new[] { new Diagnostic(DiagnosticSeverity.Info, "note", "n", hint: "h") });
        var r = new QueryResult
        {
            Ok = false,
            Statements = new() { new StatementResult("A | count") { Result = inner }, new StatementResult("B | count") },
        };

        Assert.Equal("{\"rql\":\"0.1\",\"ok\":false,\"statements\":["
            + "{\"text\":\"A | count\",\"result\":{\"rql\":\"0.1\",\"ok\":false,\"diagnostics\":[{\"severity\":\"warning\",\"code\":\"note\",\"message\":\"n\",\"hint\":\"h\"}]}},"
            + "{\"text\":\"B | count\",\"skipped\":\"\"}]}", r.ToJson(false, false));
        Assert.Equal("warning note: n (h)", inner.Diagnostics[0].ToString());
    }
}
