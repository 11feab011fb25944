using System;
using System.Collections.Generic;

namespace Rql;

/// <summary>A node of the query IR: an expression built from literals, property paths, operators, and built-in calls.</summary>
public abstract class Expr
{
    /// <summary>Where this expression's source text sits, when it came from text.</summary>
    public TextSpan? Span { get; set; }

    /// <summary>The expression's serialized text, produced by <see cref="PlanCodec"/>.</summary>
    public override string ToString() => PlanCodec.SerializeExpr(this);
}

/// <summary>A literal value.</summary>
public sealed class LitExpr : Expr
{
    /// <summary>
    /// Value may be null, giving a null literal; any object is accepted, so what counts as a valid
    /// literal is left to the codec and evaluator.
    /// </summary>
    public LitExpr(object? value) => Value = value;

    /// <summary>The literal value.</summary>
    public object? Value { get; }
}

/// <summary>A list literal expression.</summary>
public sealed class ListExpr : Expr
{
    /// <summary>
    /// An empty list is allowed and yields an empty list literal; items are kept in the given
    /// order.
    /// </summary>
    public ListExpr(IReadOnlyList<Expr> items) => Items = items;

    /// <summary>The list's item expressions, each an <see cref="Expr"/>.</summary>
    public IReadOnlyList<Expr> Items { get; }
}

/// <summary>An object literal expression.</summary>
public sealed class ObjectExpr : Expr
{
    /// <summary>
    /// Entries stay an ordered list, not a dictionary, so key order survives serialization and
    /// duplicate names are not rejected here.
    /// </summary>
    public ObjectExpr(IReadOnlyList<KeyValuePair<string, Expr>> entries) => Entries = entries;

    /// <summary>The object's ordered name→expression entries.</summary>
    public IReadOnlyList<KeyValuePair<string, Expr>> Entries { get; }
}

/// <summary>A path access expression.</summary>
public sealed class PathExpr : Expr   // from ambient (null) or from an explicit object
{
    /// <summary>
    /// An empty segment list is accepted; with on also null, the path then names nothing beyond the
    /// ambient item.
    /// </summary>
    public PathExpr(IReadOnlyList<Segment> segments, Expr? on = null)
    {
        Segments = segments;
        On = on;
    }

    /// <summary>The path's segments, in order: member (.name), meta ($name), index ([n]), key (["lit"]).</summary>
    public IReadOnlyList<Segment> Segments { get; }

    /// <summary>Where the path is rooted when it starts from an object expression; null when it starts from the ambient item.</summary>
    public Expr? On { get; }  // null = ambient
}

/// <summary>A built-in operator expression (arithmetic, comparison, logic, indexing).</summary>
public sealed class OpExpr : Expr
{
    public OpExpr(string op, IReadOnlyList<Expr> args)
    {
        // Op is not checked against Ops.Expression, so an unknown tag only fails where the plan is
        // read.
        Op = op;
        Args = args;
    }

    /// <summary>The built-in operator the expression applies (e.g. +, <, and).</summary>
    public string Op { get; }

    /// <summary>The operator's argument expressions, in order.</summary>
    public IReadOnlyList<Expr> Args { get; }
}

/// <summary>A built-in call expression, e.g. length().</summary>
public sealed class CallExpr : Expr
{
    /// <summary>
    /// When on is null the call applies to the ambient item, matching PathExpr.On.
    /// </summary>
    public CallExpr(string name, IReadOnlyList<Expr> args, Expr? on = null)
    {
        Name = name;
        Args = args;
        On = on;
    }

    /// <summary>The built-in call's name (e.g. length).</summary>
    public string Name { get; }

    /// <summary>The call's argument expressions.</summary>
    public IReadOnlyList<Expr> Args { get; }

    /// <summary>Where the call is rooted when it starts from an object expression; null when it starts from the ambient item.</summary>
    public Expr? On { get; }  // null = ambient
}
