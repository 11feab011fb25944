/*
 * Converts query plans between in-memory expression and stage objects and a JSON wire form, in
 * both directions. Writing walks a QueryPlan top-down through one shared Utf8JsonWriter: plan,
 * then stages, expressions, path segments and literals. It emits properties in a fixed order and
 * leaves out optional members that hold their default. Reading parses text into a JsonDocument and
 * walks the same shape. For each object it checks the allowed property set, the required members
 * and the value kinds before building the matching object, and throws RqlException with a code
 * such as invalid-plan, arity, version-unsupported or unknown-stage on the first problem. After
 * every stage is read, the whole plan is checked so that a terminal stage can only come last. The
 * reader restores the defaults the writer omits: desc false, includeSelf true and empty generic
 * args.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Rql;

/// <summary>
/// Strict, lossless codec for plan v0.1. Reading is strict: unknown properties,
/// duplicate object keys, NaN/Infinity, unknown operators and bad arities are
/// rejected with diagnostics, so every implementation
/// agrees on what a wire document means. Writing is canonical enough for
/// cross-implementation string comparison of simple plans (member order,
/// no whitespace unless <c>indented</c>).
/// </summary>
public static class PlanCodec
{
    // No escaping beyond what JSON requires for quotes/control chars: the printer
    // and this codec must produce identical strings for the canonical vector
    // "d['data']" to round-trip as text.
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Properties go out as rql, source, stages in that order, so two writers produce the same
    /// member sequence for the same plan.
    /// </summary>
    public static string Serialize(QueryPlan plan, bool indented = false)
        => Write(w =>
        {
            w.WriteStartObject();
            w.WriteString("rql", plan.Version);
            w.WritePropertyName("source");
            WriteExpr(w, plan.Source);
            w.WriteStartArray("stages");
            foreach (var s in plan.Stages) WriteStage(w, s);
            w.WriteEndArray();
            w.WriteEndObject();
        }, indented);

    /// <summary>
    /// Writes one expression without the plan wrapper, always compact.
    /// </summary>
    public static string SerializeExpr(Expr e)
        => Write(w => WriteExpr(w, e), false);

    private static string Write(Action<Utf8JsonWriter> body, bool indented)
    {
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its buffered bytes into
        // the stream. Reading ms.ToArray before that could return incomplete or empty output.
        using (var w = new Utf8JsonWriter(ms, WriterOptions with { Indented = indented })) body(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// A double with no fractional part and a magnitude below 2^53, where every integer is exactly
    /// representable, goes through the long overload. So 3.0 is written as 3, while 2.5 and 1e16
    /// take the double overload. Negative zero stays on the double path because casting it to long
    /// would drop its sign.
    /// </summary>
    public static void WriteNumber(Utf8JsonWriter w, double d)
    {
        // Integral doubles are written as JSON integers.
        if (Math.Abs(d) < 9.007199254740992e15 && Math.Floor(d) == d && !(d == 0 && double.IsNegative(d)))
            w.WriteNumberValue((long)d);
        else
            w.WriteNumberValue(d);
    }

    /// <summary>
    /// Handles exactly the four kinds ReadLiteral produces: null, bool, string and double. Any
    /// other CLR type, such as an int, throws ArgumentException rather than being coerced.
    /// </summary>
    private static void WriteLiteral(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case bool b: w.WriteBooleanValue(b); break;
            case string s: w.WriteStringValue(s); break;
            case double d: WriteNumber(w, d); break;
            default: throw new ArgumentException($"Unsupported literal type {v.GetType()}");
        }
    }

    /// <summary>
    /// Each expression becomes one JSON object keyed by its kind (lit, list, object, path, op or
    /// call), which is the property ReadExpr looks for to pick a branch.
    /// </summary>
    public static void WriteExpr(Utf8JsonWriter w, Expr e)
    {
        w.WriteStartObject();
        switch (e)
        {
            case LitExpr l:
                w.WritePropertyName("lit");
                WriteLiteral(w, l.Value);
                break;
            case ListExpr li:
                w.WriteStartArray("list");
                foreach (var it in li.Items) WriteExpr(w, it);
                w.WriteEndArray();
                break;
            case ObjectExpr o:
                // Entries are written as an array of {key, value} objects in their stored order
                // rather than as a JSON object, so the order survives and ReadExpr can check each
                // key.
                w.WriteStartArray("object");
                foreach (var (k, v) in o.Entries)
                {
                    w.WriteStartObject();
                    w.WriteString("key", k);
                    w.WritePropertyName("value");
                    WriteExpr(w, v);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                break;
            case PathExpr p:
                w.WriteStartArray("path");
                foreach (var s in p.Segments) WriteSegment(w, s);
                w.WriteEndArray();
                // on is optional and written only when present; ReadPath reads its absence as
                // null.
                if (p.On is not null)
                {
                    w.WritePropertyName("on");
                    WriteExpr(w, p.On);
                }
                break;
            case OpExpr op:
                w.WriteString("op", op.Op);
                WriteExprArray(w, "args", op.Args);
                break;
            case CallExpr c:
                w.WriteString("call", c.Name);
                // For calls, on is written between call and args. args is always written, even
                // when empty, because ReadExpr requires it.
                if (c.On is not null)
                {
                    w.WritePropertyName("on");
                    WriteExpr(w, c.On);
                }
                WriteExprArray(w, "args", c.Args);
                break;
            default:
                throw new ArgumentException($"Unknown expression {e.GetType().Name}");
        }
        w.WriteEndObject();
    }

    private static void WriteExprArray(Utf8JsonWriter w, string name, IReadOnlyList<Expr> items)
    {
        w.WriteStartArray(name);
        foreach (var it in items) WriteExpr(w, it);
        w.WriteEndArray();
    }

    /// <summary>
    /// Member segments are written as bare strings, while index, meta and key segments become
    /// one-property objects, matching the forms ReadPath accepts.
    /// </summary>
    private static void WriteSegment(Utf8JsonWriter w, Segment s)
    {
        switch (s.Kind)
        {
            case SegmentKind.Member:
                w.WriteStringValue(s.Name!);
                break;
            case SegmentKind.Index:
                w.WriteStartObject();
                w.WriteNumber("index", s.Index);
                w.WriteEndObject();
                break;
            case SegmentKind.Meta:
                w.WriteStartObject();
                w.WriteString("meta", s.Name!);
                w.WriteEndObject();
                break;
            case SegmentKind.Key:
                w.WriteStartObject();
                w.WritePropertyName("key");
                WriteLiteral(w, s.Key);
                w.WriteEndObject();
                break;
        }
    }

    /// <summary>
    /// Field lists are shared by select and the named form of group-by, each field written as
    /// {name, expr}.
    /// </summary>
    private static void WriteFields(Utf8JsonWriter w, IReadOnlyList<SelectField> fields)
    {
        w.WriteStartArray("fields");
        foreach (var f in fields)
        {
            w.WriteStartObject();
            w.WriteString("name", f.Name);
            w.WritePropertyName("expr");
            WriteExpr(w, f.Expr);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// op comes first, then the stage-specific members. Several optional members are written only
    /// when they differ from the default ReadStage fills in.
    /// </summary>
    private static void WriteStage(Utf8JsonWriter w, Stage s)
    {
        w.WriteStartObject();
        w.WriteString("op", s.Op);
        switch (s)
        {
            case WhereStage wh:
                w.WritePropertyName("pred");
                WriteExpr(w, wh.Pred);
                break;
            case SelectStage se:
                WriteFields(w, se.Fields);
                break;
            case GroupByStage g:
                WriteFields(w, g.Keys);
                break;
            case SortStage so:
                w.WriteStartArray("keys");
                foreach (var k in so.Keys)
                {
                    w.WriteStartObject();
                    w.WritePropertyName("expr");
                    WriteExpr(w, k.Expr);
                    // desc appears only when true; ReadTrueFlag reads an absent desc as false.
                    if (k.Desc) w.WriteBoolean("desc", true);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                break;
            case LimitStage l:
                w.WriteNumber("n", l.N);
                break;
            case SimpleTerminalStage:
                break;
            case ExprStage es:
                if (es.Expr is not null)
                {
                    w.WritePropertyName("expr");
                    WriteExpr(w, es.Expr);
                }
                break;
            case RecurseStage r:
                // via is left out both when null and when empty. includeSelf appears only when
                // false, since ReadStage treats a missing includeSelf as true.
                if (r.Via is { Count: > 0 }) WriteExprArray(w, "via", r.Via);
                if (r.MaxDepth is not null) w.WriteNumber("maxDepth", r.MaxDepth.Value);
                if (!r.IncludeSelf) w.WriteBoolean("includeSelf", false);
                break;
            case SetStage st:
                w.WriteStartArray("assign");
                foreach (var a in st.Assignments)
                {
                    w.WriteStartObject();
                    w.WritePropertyName("target");
                    WriteExpr(w, a.Target);
                    w.WritePropertyName("value");
                    WriteExpr(w, a.Value);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                break;
            case CallStage c:
                w.WriteString("method", c.Method);
                if (c.On is not null)
                {
                    w.WritePropertyName("on");
                    WriteExpr(w, c.On);
                }
                WriteExprArray(w, "args", c.Args);
                break;
            case GenericStage g:
                if (g.Args.Count > 0) WriteExprArray(w, "args", g.Args);
                if (g.Named.Count > 0)
                {
                    w.WriteStartObject("named");
                    // Named arguments are emitted in ordinal key order so dictionary enumeration
                    // order cannot change the text; keys b and a are written as a, then b.
                    foreach (var name in g.Named.Keys.OrderBy(k => k, StringComparer.Ordinal))
                    {
                        w.WritePropertyName(name);
                        WriteExpr(w, g.Named[name]);
                    }
                    w.WriteEndObject();
                }
                break;
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Canonical path-segment spelling of a key: string keys as JSON strings,
    /// numeric keys as JSON numbers (d[42]).
    /// </summary>
    public static string FormatKey(object? key) => key switch
    {
        string s => JsonSerializer.Serialize(s),
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        _ => "null"
    };

    // ----- reading -----

    public static QueryPlan Deserialize(string json)
    {
        JsonDocument doc;
        try
        {
            // A parse failure is turned into an invalid-plan RqlException, so callers see one
            // exception type for malformed input.
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw Invalid("plan is not valid JSON: " + ex.Message);
        }
        // ReadPlan finishes all element access before the document is disposed, because elements
        // of a disposed JsonDocument cannot be read.
        using (doc) return ReadPlan(doc.RootElement);
    }

    public static QueryPlan ReadPlan(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw Invalid("plan must be an object");
        // Unknown top-level properties are rejected before the version is examined, so a plan with
        // an extra property reports invalid-plan even if its version is also unsupported.
        AllowOnly(root, "plan", "rql", "source", "stages");

        if (!root.TryGetProperty("rql", out var v) || v.ValueKind != JsonValueKind.String)
            throw Invalid("plan.rql (version string) is required");
        var version = v.GetString()!;
        // Only an exact string match with QueryPlan.CurrentVersion passes; anything else fails
        // with its own code, version-unsupported, rather than invalid-plan.
        if (version != QueryPlan.CurrentVersion)
            throw new RqlException("version-unsupported",
                $"plan version '{version}' is not supported (supported: 0.1)");

        // The source is read as an expression before the stages; both members are required.
        var source = ReadExpr(Required(root, "source", "plan"));
        var stagesEl = Required(root, "stages", "plan");
        if (stagesEl.ValueKind != JsonValueKind.Array) throw Invalid("plan.stages must be an array");
        var stages = new List<Stage>();
        // Stages are read in document order and each fails fast, so the first bad stage decides
        // the error.
        foreach (var s in stagesEl.EnumerateArray()) stages.Add(ReadStage(s));
        var plan = new QueryPlan(source, stages, version);
        // Structural checks run only after every stage has parsed, because they need the whole
        // list.
        ValidateStructure(plan);
        return plan;
    }

    /// <summary>
    /// Structural rules that transfer to any plan regardless of the host's
    /// extension stages: a terminal stage is by definition the last one.
    /// </summary>
    public static void ValidateStructure(QueryPlan plan)
    {
        // The loop stops before the last index, so a terminal stage is allowed only in the final
        // position, and with zero or one stage nothing is checked. For [count, where] the check
        // fails at index 0, naming count.
        for (var i = 0; i < plan.Stages.Count - 1; i++)
        {
            if (plan.Stages[i].IsTerminal)
                throw new RqlException("invalid-plan",
                    $"stage '{plan.Stages[i].Op}' is terminal and must be the last stage",
                    at: plan.Stages[i].Span);
        }
    }

    private static RqlException Invalid(string message) => new("invalid-plan", message);

    private static List<SelectField> ReadFields(JsonElement arr, string op)
    {
        // Both select and the named group-by form need at least one field. op is passed in only to
        // name the stage in the message.
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            throw Invalid($"{op}.fields must be a non-empty array");
        var fields = new List<SelectField>();
        foreach (var f in arr.EnumerateArray())
        {
            AllowOnly(f, op + " field", "name", "expr");
            var name = Required(f, "name", "field");
            if (name.ValueKind != JsonValueKind.String) throw Invalid("field.name must be a string");
            fields.Add(new SelectField(name.GetString()!, ReadExpr(Required(f, "expr", "field"))));
        }
        return fields;
    }

    /// <summary>
    /// Checks presence only; the returned element may be of any kind, so each caller checks
    /// ValueKind itself.
    /// </summary>
    private static JsonElement Required(JsonElement obj, string name, string ctx)
    {
        if (!obj.TryGetProperty(name, out var v)) throw Invalid($"{ctx}.{name} is required");
        return v;
    }

    /// <summary>
    /// Also requires obj to be an object, so callers use it as their shape check. Names are matched
    /// exactly and case-sensitively against the allowed list.
    /// </summary>
    private static void AllowOnly(JsonElement obj, string ctx, params string[] names)
    {
        if (obj.ValueKind != JsonValueKind.Object) throw Invalid(ctx + " must be an object");
        foreach (var p in obj.EnumerateObject())
            if (Array.IndexOf(names, p.Name) < 0)
                throw Invalid($"unexpected property '{p.Name}' in {ctx}");
    }

    private static object? ReadLiteral(JsonElement v, string ctx)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                var d = v.GetDouble();
                // Literals must be finite; this rejects any infinite or NaN value that GetDouble
                // returns.
                if (double.IsInfinity(d) || double.IsNaN(d))
                    throw Invalid(ctx + " number is out of range");
                return d;
            case JsonValueKind.String:
                return v.GetString();
            default:
                throw Invalid(ctx + " must be a scalar literal");
        }
    }

    public static Expr ReadExpr(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw Invalid("expression must be an object");

        // The kind is picked by the first of lit, list, object, path, op, call that is present,
        // and AllowOnly then rejects any extra key. So {"lit":1,"op":"add"} takes the lit branch
        // and fails on op.
        if (e.TryGetProperty("lit", out var lit))
        {
            AllowOnly(e, "lit expression", "lit");
            return new LitExpr(ReadLiteral(lit, "lit"));
        }
        if (e.TryGetProperty("list", out var list))
        {
            AllowOnly(e, "list expression", "list");
            return new ListExpr(ReadExprArray(list, "list"));
        }
        if (e.TryGetProperty("object", out var obj))
        {
            AllowOnly(e, "object expression", "object");
            if (obj.ValueKind != JsonValueKind.Array) throw Invalid("object must be an array of {key, value}");
            var entries = new List<KeyValuePair<string, Expr>>();
            // Keys are compared ordinally, so "a" and "A" are distinct but a second "a" is
            // rejected; empty keys fail before the duplicate check.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var en in obj.EnumerateArray())
            {
                if (en.ValueKind != JsonValueKind.Object) throw Invalid("object entries must be {key, value}");
                AllowOnly(en, "object entry", "key", "value");
                var k = Required(en, "key", "object entry");
                if (k.ValueKind != JsonValueKind.String || k.GetString()!.Length == 0)
                    throw Invalid("object entry key must be a non-empty string");
                if (!seen.Add(k.GetString()!)) throw Invalid($"duplicate object key '{k.GetString()}'");
                entries.Add(new KeyValuePair<string, Expr>(k.GetString()!, ReadExpr(Required(en, "value", "object entry"))));
            }
            return new ObjectExpr(entries);
        }
        if (e.TryGetProperty("path", out var path))
        {
            AllowOnly(e, "path expression", "path", "on");
            return ReadPath(e, path);
        }
        if (e.TryGetProperty("op", out var opEl))
        {
            AllowOnly(e, "op expression", "op", "args");
            if (opEl.ValueKind != JsonValueKind.String) throw Invalid("op must be a string");
            var op = opEl.GetString()!;
            // Operator names must be in the Ops.Expression set.
            if (!Ops.Expression.Contains(op)) throw Invalid($"unknown operator '{op}'");
            var args = ReadExprArray(Required(e, "args", "op"), "args");
            // not and neg take one argument and every other accepted operator takes two. So
            // {"op":"not","args":[x,y]} fails with the arity code, not invalid-plan.
            var arity = op is "not" or "neg" ? 1 : 2;
            if (args.Count != arity)
                throw new RqlException("arity", $"operator '{op}' takes {arity} argument(s), got {args.Count}");
            return new OpExpr(op, args);
        }
        if (e.TryGetProperty("call", out var callEl))
        {
            AllowOnly(e, "call expression", "call", "on", "args");
            if (callEl.ValueKind != JsonValueKind.String || callEl.GetString()!.Length == 0)
                throw Invalid("call must be a non-empty string");
            // args is required even when empty; on is optional and is read after args.
            var args = ReadExprArray(Required(e, "args", "call"), "args");
            Expr? on = e.TryGetProperty("on", out var onEl) ? ReadExpr(onEl) : null;
            return new CallExpr(callEl.GetString()!, args, on);
        }
        throw Invalid("expression must have one of: lit, list, path, op, call");
    }

    private static PathExpr ReadPath(JsonElement e, JsonElement path)
    {
        // The array may be empty; only each segment's form is checked here.
        if (path.ValueKind != JsonValueKind.Array) throw Invalid("path must be an array");
        var segments = new List<Segment>();
        foreach (var sg in path.EnumerateArray())
        {
            if (sg.ValueKind == JsonValueKind.String)
            {
                var name = sg.GetString()!;
                if (name.Length == 0) throw Invalid("member segment must not be empty");
                segments.Add(Segment.Member(name));
                continue;
            }
            if (sg.ValueKind != JsonValueKind.Object)
                throw Invalid("segment must be a string or object");
            // Object segments are tested for index, then key, then meta, and AllowOnly rejects a
            // second key, so {"index":0,"meta":"x"} fails as an index segment.
            if (sg.TryGetProperty("index", out var idx))
            {
                AllowOnly(sg, "index segment", "index");
                // TryIntegral accepts integer-valued number text such as 2.0 as well as 2, but
                // rejects 2.5.
                if (idx.ValueKind != JsonValueKind.Number || !TryIntegral(idx, out var ii))
                    throw Invalid("index must be an integer");
                segments.Add(Segment.At(ii));
            }
            else if (sg.TryGetProperty("key", out var key))
            {
                AllowOnly(sg, "key segment", "key");
                var lit = ReadLiteral(key, "key");
                // A key may be a string or a number; null, true and false pass ReadLiteral but are
                // refused here.
                if (lit is not string && lit is not double) throw Invalid("key must be a string or number");
                segments.Add(Segment.ForKey(lit));
            }
            else if (sg.TryGetProperty("meta", out var meta))
            {
                AllowOnly(sg, "meta segment", "meta");
                if (meta.ValueKind != JsonValueKind.String || meta.GetString()!.Length == 0)
                    throw Invalid("meta must be a non-empty string");
                segments.Add(Segment.Meta(meta.GetString()!));
            }
            else
                throw Invalid("segment object must have index, key or meta");
        }
        return new PathExpr(segments, e.TryGetProperty("on", out var on) ? ReadExpr(on) : null);
    }

    private static List<Expr> ReadExprArray(JsonElement arr, string ctx)
    {
        if (arr.ValueKind != JsonValueKind.Array) throw Invalid(ctx + " must be an array");
        var list = new List<Expr>();
        foreach (var e in arr.EnumerateArray()) list.Add(ReadExpr(e));
        return list;
    }

    /// <summary>
    /// Accepts values from min up to int.MaxValue inclusive, so the cast to int cannot overflow.
    /// ctx only labels the message, e.g. "first.n must be an integer &gt;= 0".
    /// </summary>
    private static int ReadInt(JsonElement obj, string name, string ctx, int min)
    {
        var v = Required(obj, name, ctx);
        if (v.ValueKind != JsonValueKind.Number || !TryIntegral(v, out var l) || l < min || l > int.MaxValue)
            throw Invalid($"{ctx}.{name} must be an integer >= {min}");
        return (int)l;
    }

    private static bool TryIntegral(JsonElement v, out long value)
    {
        value = 0;
        // Plain integer text parses directly. Text such as 3.0 or 1e3 fails TryGetInt64 and falls
        // through to the double path.
        if (v.TryGetInt64(out value)) return true;
        var d = v.GetDouble();
        // The double must have no fractional part and lie within 2^53, so 1e3 yields 1000 while
        // 1e19 and 1.5 return false.
        if (Math.Floor(d) != d || Math.Abs(d) > 9.007199254740992e15) return false;
        value = (long)d;
        return true;
    }

    /// <summary>
    /// Absent means false. A present value must be literal true or false, so the string "true" or
    /// the number 1 is rejected.
    /// </summary>
    private static bool ReadTrueFlag(JsonElement obj, string name, string ctx)
    {
        if (!obj.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        throw Invalid($"{ctx}.{name} must be a boolean");
    }

    public static Stage ReadStage(JsonElement s)
    {
        if (s.ValueKind != JsonValueKind.Object) throw Invalid("stage must be an object");
        var opEl = Required(s, "op", "stage");
        if (opEl.ValueKind != JsonValueKind.String) throw Invalid("stage.op must be a string");
        var op = opEl.GetString()!;
        // ctx carries the op name into messages, e.g. "unexpected property 'x' in stage 'where'".
        var ctx = $"stage '{op}'";

        // Each known op has its own allowed property list, checked before its required members are
        // read.
        switch (op)
        {
            case "where":
                AllowOnly(s, ctx, "op", "pred");
                return new WhereStage(ReadExpr(Required(s, "pred", ctx)));
            case "select":
                AllowOnly(s, ctx, "op", "fields");
                return new SelectStage(ReadFields(Required(s, "fields", ctx), op));
            case "sort":
            {
                AllowOnly(s, ctx, "op", "keys");
                var keys = new List<SortKey>();
                var ks = Required(s, "keys", ctx);
                if (ks.ValueKind != JsonValueKind.Array || ks.GetArrayLength() == 0)
                    throw Invalid("sort.keys must be a non-empty array");
                foreach (var k in ks.EnumerateArray())
                {
                    AllowOnly(k, "sort key", "expr", "desc");
                    keys.Add(new SortKey(ReadExpr(Required(k, "expr", "sort key")), ReadTrueFlag(k, "desc", "sort key")));
                }
                return new SortStage(keys);
            }
            case "first":
            case "skip":
                AllowOnly(s, ctx, "op", "n");
                // n must be a non-negative integer; 0 is allowed.
                return new LimitStage(op, ReadInt(s, "n", op, 0));
            case "count":
            case "describe":
                AllowOnly(s, ctx, "op");
                return new SimpleTerminalStage(op);
            case "get":
            case "sum":
            case "min":
            case "max":
            case "avg":
                AllowOnly(s, ctx, "op", "expr");
                return new ExprStage(op, ReadExpr(Required(s, "expr", ctx)));
            case "group-by":
            {
                AllowOnly(s, ctx, "op", "expr", "fields");
                var hasFields = s.TryGetProperty("fields", out var fields);
                // hasFields == hasExpr is true when both or neither is present, so exactly one
                // must appear. The single-expression form becomes an ExprStage with op group-by;
                // the named form becomes a GroupByStage.
                if (hasFields == s.TryGetProperty("expr", out _))
                    throw Invalid("group-by needs exactly one of 'expr' (one key) or 'fields' (named keys)");
                if (!hasFields) return new ExprStage(op, ReadExpr(Required(s, "expr", ctx)));
                var keys = ReadFields(fields, op);
                // Problem returns a message when the keys are unacceptable and null when they
                // pass; a message becomes an invalid-plan error.
                var problem = GroupByStage.Problem(keys);
                if (problem is not null) throw Invalid(problem);
                return new GroupByStage(keys);
            }
            case "distinct":
                AllowOnly(s, ctx, "op", "expr");
                // distinct's expr is optional; without it the stage holds a null expression, which
                // WriteStage then omits.
                return new ExprStage(op, s.TryGetProperty("expr", out var ke) ? ReadExpr(ke) : null);
            case "recurse":
            {
                AllowOnly(s, ctx, "op", "via", "maxDepth", "includeSelf");
                var via = s.TryGetProperty("via", out var viaEl) ? ReadExprArray(viaEl, "via") : null;
                // maxDepth, when present, must be an integer of at least 1; when absent it is
                // null.
                int? maxDepth = s.TryGetProperty("maxDepth", out _) ? ReadInt(s, "maxDepth", ctx, 1) : null;
                // A missing includeSelf means true; a present one must be a boolean and is used as
                // given.
                var includeSelf = !s.TryGetProperty("includeSelf", out _) || ReadTrueFlag(s, "includeSelf", ctx);
                return new RecurseStage(via, maxDepth, includeSelf);
            }
            case "set":
            {
                AllowOnly(s, ctx, "op", "assign");
                var assignsEl = Required(s, "assign", ctx);
                if (assignsEl.ValueKind != JsonValueKind.Array || assignsEl.GetArrayLength() == 0)
                    throw Invalid("set.assign must be a non-empty array");
                var assigns = new List<Assignment>();
                foreach (var a in assignsEl.EnumerateArray())
                {
                    AllowOnly(a, "assignment", "target", "value");
                    // The target must parse as a path with at least one segment, no on expression
                    // and no meta segment; member, index and key segments all pass.
                    if (ReadExpr(Required(a, "target", "assignment")) is not PathExpr target
                        || target.Segments.Count == 0 || target.On is not null
                        || target.Segments.Any(sg => sg.Kind == SegmentKind.Meta))
                        throw Invalid("assignment.target must be a non-empty member path relative to the item (no 'on', no meta segments)");
                    assigns.Add(new Assignment(target, ReadExpr(Required(a, "value", "assignment"))));
                }
                return new SetStage(assigns);
            }
            case "call":
            {
                AllowOnly(s, ctx, "op", "method", "on", "args");
                var mEl = Required(s, "method", ctx);
                if (mEl.ValueKind != JsonValueKind.String || mEl.GetString()!.Length == 0)
                    throw Invalid("call.method must be a non-empty string");
                return new CallStage(mEl.GetString()!, ReadExprArray(Required(s, "args", ctx), "args"),
                    s.TryGetProperty("on", out var onEl) ? ReadExpr(onEl) : null);
            }
            default:
            {
                // Stage names outside the built-in list must contain a dot, or they fail with
                // unknown-stage: op "foo" fails while "myapp.foo" is read as a GenericStage.
                if (op.IndexOf('.') < 0)
                    throw new RqlException("unknown-stage",
                        $"unknown stage '{op}' (extension stages must be namespaced, e.g. 'myapp.{op}')");
                AllowOnly(s, ctx, "op", "args", "named");
                // args and named are both optional. A missing args becomes an empty list, matching
                // WriteStage, which omits an empty one.
                var args = s.TryGetProperty("args", out var ae) ? ReadExprArray(ae, "args") : new List<Expr>();
                var named = new Dictionary<string, Expr>();
                if (s.TryGetProperty("named", out var namedEl))
                {
                    if (namedEl.ValueKind != JsonValueKind.Object) throw Invalid("named must be an object");
                    // Assigning through the indexer means a name repeated within named keeps its
                    // last value.
                    foreach (var p in namedEl.EnumerateObject()) named[p.Name] = ReadExpr(p.Value);
                }
                return new GenericStage(op, args, named);
            }
        }
    }
}
