/*
 * Holds a query's result envelope and serializes it to JSON with Utf8JsonWriter. A result carries
 * ok plus optional payload fields: columns and rows, items, a scalar value, types, total and
 * statement results. Its diagnostics, stats and cell-error lists are always non-null. WriteTo
 * emits only the fields that are set, in a fixed order, and recurses into nested statement results
 * for scripts. ToJson wraps WriteTo around a memory stream and returns the UTF-8 text, and Fail
 * builds an ok=false result from a set of diagnostics.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rql;

/// <summary>Evaluation accounting, surfaced in the result's "stats" (SPEC §7.6).</summary>
public sealed class Stats
{
    public long Visited { get; set; }
    public long MembersRead { get; set; }
    public double ElapsedMs { get; set; }
}

/// <summary>One statement's outcome in a multi-statement script: its source text
/// and either a Result or a skip wrapper (SPEC §9.2).</summary>
public sealed class StatementResult
{
    /// <summary>
    /// The statement's source text is fixed at construction. WriteTo emits Result when it is set,
    /// and otherwise emits a "skipped" string.
    /// </summary>
    public StatementResult(string text) { Text = text; }
    public string Text { get; }
    public QueryResult? Result { get; set; }
    public string? Skipped { get; set; }
}

/// <summary>The result envelope (SPEC §12.4): ok/kind plus one payload shape, or a
/// structured failure with diagnostics.</summary>
public sealed class QueryResult
{
    public bool Ok { get; set; }
    public ResultKind? Kind { get; set; }
    public List<string>? Columns { get; set; }
    /// <summary>
    /// Each inner array is written as one JSON array, and a null cell becomes JSON null.
    /// </summary>
    public List<JsonNode?[]>? Rows { get; set; }
    public List<JsonNode?>? Items { get; set; }
    /// <summary>
    /// Value is written only when HasValue is true, so a scalar null result needs HasValue set
    /// while Value stays null.
    /// </summary>
    public JsonNode? Value { get; set; }
    /// <summary>Distinguishes a present JSON null value from no value.</summary>
    public bool HasValue { get; set; }
    public JsonArray? Types { get; set; }
    public long? Total { get; set; }
    public bool Truncated { get; set; }
    public bool DryRun { get; set; }
    /// <summary>
    /// Unchanged is written only when it is greater than zero, so both null and 0 are omitted.
    /// </summary>
    public long? Unchanged { get; set; }
    public bool Receipt { get; set; }
    public List<StatementResult>? Statements { get; set; }
    public List<Diagnostic> Diagnostics { get; } = new List<Diagnostic>();
    public Stats Stats { get; } = new Stats();
    /// <summary>Per-cell inline diagnostics "[code] message" (SPEC §12.1).</summary>
    public List<string> CellErrors { get; } = new List<string>();

    /// <summary>A structured failure result (SPEC §12.4).</summary>
    public static QueryResult Fail(IEnumerable<Diagnostic> diagnostics)
    {
        // Kind and every payload field stay null, so the rendered failure carries only ok,
        // diagnostics and, optionally, stats.
        var r = new QueryResult { Ok = false };
        r.Diagnostics.AddRange(diagnostics);
        return r;
    }

    /// <summary>Render to the SPEC result JSON (SPEC §12.4). <paramref name="indented"/>
    /// selects the human/terminal rendering; otherwise compact for machines.</summary>
    public string ToJson(bool indented = false, bool includeStats = true)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        {
            Indented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
            WriteTo(w, includeStats);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public void WriteTo(Utf8JsonWriter w, bool includeStats)
    {
        w.WriteStartObject();
        // The protocol tag and ok are written on every result, including failures and nested
        // statement results.
        w.WriteString("rql", "0.1");
        w.WriteBoolean("ok", Ok);
        // Kind is left out when it is null, as it is for results built by Fail.
        if (Kind.HasValue) w.WriteString("kind", KindName(Kind.Value));
        if (Columns != null)
        {
            w.WriteStartArray("columns");
            foreach (var c in Columns) w.WriteStringValue(c);
            w.WriteEndArray();
        }
        if (Rows != null)
        {
            w.WriteStartArray("rows");
            foreach (var r in Rows)
            {
                w.WriteStartArray();
                foreach (var cell in r) WriteNode(w, cell);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        if (Items != null)
        {
            w.WriteStartArray("items");
            foreach (var it in Items) WriteNode(w, it);
            w.WriteEndArray();
        }
        if (HasValue)
        {
            w.WritePropertyName("value");
            WriteNode(w, Value);
        }
        if (Types != null)
        {
            w.WritePropertyName("types");
            Types.WriteTo(w);
        }
        if (Total.HasValue) w.WriteNumber("total", Total.Value);
        if (Truncated) w.WriteBoolean("truncated", true);
        if (DryRun) w.WriteBoolean("dryRun", true);
        if (Unchanged > 0) w.WriteNumber("unchanged", Unchanged.Value);
        if (Statements != null)
        {
            w.WriteStartArray("statements");
            foreach (var s in Statements)
            {
                w.WriteStartObject();
                w.WriteString("text", s.Text);
                // Each statement object gets exactly one of "result" or "skipped". A statement
                // with neither set is written as skipped with an empty string.
                if (s.Result != null)
                {
                    w.WritePropertyName("result");
                    // includeStats is passed down so nested results render stats the same way the
                    // outer envelope does.
                    s.Result.WriteTo(w, includeStats);
                }
                else
                {
                    w.WriteString("skipped", s.Skipped ?? "");
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        if (Diagnostics.Count > 0)
        {
            w.WriteStartArray("diagnostics");
            foreach (var d in Diagnostics)
            {
                w.WriteStartObject();
                // Any severity other than Error is written as "warning".
                w.WriteString("severity", d.Severity == DiagnosticSeverity.Error ? "error" : "warning");
                w.WriteString("code", d.Code);
                w.WriteString("message", d.Message);
                if (d.Hint != null) w.WriteString("hint", d.Hint);
                // The source span object appears only when the diagnostic carries one.
                if (d.At.HasValue)
                {
                    w.WriteStartObject("at");
                    w.WriteNumber("start", d.At.Value.Start);
                    w.WriteNumber("end", d.At.Value.End);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        if (includeStats)
        {
            w.WriteStartObject("stats");
            w.WriteNumber("visited", Stats.Visited);
            w.WriteNumber("membersRead", Stats.MembersRead);
            // Elapsed time is rounded to three decimals, so 12.34567 is written as 12.346.
            w.WriteNumber("elapsedMs", Math.Round(Stats.ElapsedMs, 3));
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }

    public static void WriteNode(Utf8JsonWriter w, JsonNode? n)
    {
        // A null JsonNode stands for JSON null, so it is written explicitly to keep array
        // positions and property values present.
        if (n == null) { w.WriteNullValue(); return; }
        n.WriteTo(w);
    }

    /// <summary>
    /// Any value outside the first three, including Schema, maps to "schema".
    /// </summary>
    public static string KindName(ResultKind k) => k switch
    {
        ResultKind.Rows => "rows",
        ResultKind.Items => "items",
        ResultKind.Scalar => "scalar",
        _ => "schema",
    };
}
