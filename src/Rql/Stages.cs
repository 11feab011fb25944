using System;
using System.Collections.Generic;
using System.Linq;

namespace Rql;

/// <summary>One query pipeline stage, applied to the value stream in order.</summary>
public abstract class Stage
{
    /// <summary>
    /// The tag is free text; ExprStage and GenericStage take any op, so Op alone does not tell
    /// which subclass built the stage.
    /// </summary>
    protected Stage(string op) => Op = op;

    /// <summary>The stage's operation tag, as written in text (e.g. where, select, sum).</summary>
    public string Op { get; }

    /// <summary>Where this stage's source text sits, when it came from text.</summary>
    public TextSpan? Span { get; set; }

    /// <summary>True when the stage ends the pipeline.</summary>
    public virtual bool IsTerminal => false;

    /// <summary>True for set and call: mutation stages, which are always terminal.</summary>
    public virtual bool IsMutation => false;
}

/// <summary>A where stage: filters items by a predicate.</summary>
public sealed class WhereStage : Stage
{
    public WhereStage(Expr pred) : base("where") => Pred = pred;

    /// <summary>The where stage's predicate, a boolean <see cref="Expr"/>.</summary>
    public Expr Pred { get; }
}

/// <summary>A single named field inside a <see cref="SelectStage"/> or <see cref="GroupByStage"/> shape.</summary>
public sealed class SelectField
{
    public SelectField(string name, Expr expr)
    {
        Name = name;
        Expr = expr;
    }

    /// <summary>The field's output name.</summary>
    public string Name { get; }

    /// <summary>The expression the field evaluates, per item.</summary>
    public Expr Expr { get; }
}

/// <summary>A select stage [select: k1=e1, k2=e2, ...]: the per-item object's keys and expressions.</summary>
public sealed class SelectStage : Stage
{
    public SelectStage(IReadOnlyList<SelectField> fields) : base("select") => Fields = fields;

    /// <summary>The select stage's fields, one output object per input item with these keys and values.</summary>
    public IReadOnlyList<SelectField> Fields { get; }
}

/// <summary>A group-by stage: buckets items by the key fields' values.</summary>
public sealed class GroupByStage : Stage
{
    public GroupByStage(IReadOnlyList<SelectField> keys) : base("group-by") => Keys = keys;

    /// <summary>The group-by stage's key fields, whose evaluated values form each bucket's keys.</summary>
    public IReadOnlyList<SelectField> Keys { get; }

    /// <summary>The violated rule, or null when the key shape is valid. Key names must be unique (case-insensitive), and count is reserved for the count column.</summary>
    public static string? Problem(IReadOnlyList<SelectField> keys)
    {
        // Seeding the set with count makes a key literally named count (any casing) collide on its
        // first use, not only on a repeat.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "count" };
        // Only the first clash is reported; later problems stay hidden until it is resolved. An
        // empty key list returns null.
        foreach (var k in keys)
            if (!seen.Add(k.Name))
                return string.Equals(k.Name, "count", StringComparison.OrdinalIgnoreCase)
                    ? "group-by key column 'count' clashes with the count column; name the key: group-by n=count"
                    : $"group-by key column '{k.Name}' appears twice; name the keys: group-by a=..., b=...";
        return null;
    }
}

/// <summary>A single key expression plus its direction inside a <see cref="SortStage"/>.</summary>
public sealed class SortKey
{
    public SortKey(Expr expr, bool desc)
    {
        Expr = expr;
        Desc = desc;
    }

    /// <summary>The key's expression; evaluated per item, and its value is what the stage sorts by.</summary>
    public Expr Expr { get; }

    /// <summary>True for descending order on this key, false (asc) otherwise.</summary>
    public bool Desc { get; }
}

/// <summary>A sort stage: orders items by keys.</summary>
public sealed class SortStage : Stage
{
    public SortStage(IReadOnlyList<SortKey> keys) : base("sort") => Keys = keys;

    /// <summary>The sort stage's keys, in priority order, each a <see cref="SortKey"/> carrying its expression and its asc/desc direction.</summary>
    public IReadOnlyList<SortKey> Keys { get; }
}

/// <summary>A limiting stage with a count, e.g. first or skip.</summary>
/// <param name="op">The stage's operation tag, e.g. first or skip.</param>
public sealed class LimitStage(string op, int n) : Stage(op)
{
    /// <summary>The stage's count, e.g. how many items first keeps or skip skips.</summary>
    public int N { get; } = n;
}

/// <summary>A parameterless terminal stage, e.g. count.</summary>
/// <param name="op">The stage's operation tag, e.g. count.</param>
public sealed class SimpleTerminalStage(string op) : Stage(op)
{
    public override bool IsTerminal => true;
}

/// <summary>A stage with a single expression, e.g. get or a numeric aggregate. Terminal except for get, distinct, and group-by, which keep the pipeline open.</summary>
public sealed class ExprStage : Stage
{
    public ExprStage(string op, Expr expr) : base(op) => Expr = expr;

    /// <summary>The stage's single expression.</summary>
    public Expr Expr { get; }

    /// <summary>
    /// Only get, distinct and group-by stay open; any other op routed through ExprStage, including
    /// unknown ones, ends the pipeline. Comparison is case-sensitive.
    /// </summary>
    public override bool IsTerminal => Op != "get" && Op != "distinct" && Op != "group-by";
}

/// <summary>A recurse stage: traverses from each item along the given relation paths.</summary>
public sealed class RecurseStage : Stage
{
    /// <summary>
    /// A null maxDepth means unbounded; a value of 0 is not rejected here.
    /// </summary>
    public RecurseStage(IReadOnlyList<Expr> via, int? maxDepth, bool includeSelf) : base("recurse")
    {
        Via = via;
        MaxDepth = maxDepth;
        IncludeSelf = includeSelf;
    }

    /// <summary>The relation paths to follow at each step.</summary>
    public IReadOnlyList<Expr> Via { get; }

    /// <summary>Max levels below the start; null is unbounded.</summary>
    public int? MaxDepth { get; }

    /// <summary>When true, also yield the start elements themselves.</summary>
    public bool IncludeSelf { get; }
}

/// <summary>One assignment of a <see cref="SetStage"/>: the target path and the value expression.</summary>
public sealed class Assignment
{
    /// <summary>
    /// The target is typed as PathExpr, so only a path can be assigned to, never an arbitrary
    /// expression.
    /// </summary>
    public Assignment(PathExpr target, Expr value)
    {
        Target = target;
        Value = value;
    }

    /// <summary>The path that is assigned to.</summary>
    public PathExpr Target { get; }

    /// <summary>The value expression.</summary>
    public Expr Value { get; }
}

/// <summary>A set stage: assignments applied to the data; terminal, emits nothing.</summary>
public sealed class SetStage : Stage
{
    public SetStage(IReadOnlyList<Assignment> assignments) : base("set") => Assignments = assignments;

    /// <summary>The set stage's assignments, in source order.</summary>
    public IReadOnlyList<Assignment> Assignments { get; }

    /// <summary>
    /// Set is both terminal and a mutation, so nothing can follow it in a pipeline.
    /// </summary>
    public override bool IsTerminal => true;
    public override bool IsMutation => true;
}

/// <summary>A call stage: invokes a method on a target.</summary>
public sealed class CallStage : Stage
{
    public CallStage(string method, IReadOnlyList<Expr> args, Expr? on = null) : base("call")
    {
        Method = method;
        Args = args;
        On = on;
    }

    /// <summary>The method name, as written.</summary>
    public string Method { get; }

    /// <summary>The arguments, each an <see cref="Expr"/>.</summary>
    public IReadOnlyList<Expr> Args { get; }

    /// <summary>Where the call is rooted when it starts from an object expression; null when it starts from the ambient item.</summary>
    public Expr? On { get; }       // null = ambient

    /// <summary>
    /// Like set, call ends the pipeline and counts as a mutation.
    /// </summary>
    public override bool IsTerminal => true;
    public override bool IsMutation => true;
}

/// <summary>A generic stage for ops outside the core vocabulary, with positional and named arguments.</summary>
public sealed class GenericStage : Stage
{
    /// <summary>
    /// The op is not checked against Ops.CoreStages, so a core tag could also arrive here as a
    /// generic stage.
    /// </summary>
    public GenericStage(string op, IReadOnlyList<Expr> args, IReadOnlyDictionary<string, Expr> named) : base(op)
    {
        Args = args;
        Named = named;
    }

    /// <summary>Positional arguments, each an <see cref="Expr"/>.</summary>
    public IReadOnlyList<Expr> Args { get; }

    /// <summary>Named arguments.</summary>
    public IReadOnlyDictionary<string, Expr> Named { get; }
}
