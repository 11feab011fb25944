using System.Collections.Generic;

namespace Rql;

/// <summary>Canonical op tags for the expression vocabulary (<see cref="Expression"/>) and the core stage vocabulary (<see cref="CoreStages"/>).</summary>
public static class Ops
{
    /// <summary>The expression op tags.</summary>
    public static readonly HashSet<string> Expression = new()
    {
        "or", "and", "not",
        "==", "!=", "<", "<=", ">", ">=",
        "contains", "starts-with", "ends-with", "matches", "in", "is",
        "neg", "+", "-", "*", "/", "%", "index",
    };

    /// <summary>The core stage op tags.</summary>
    public static readonly HashSet<string> CoreStages = new()
    {
        "where", "select", "sort", "first", "skip", "count", "describe",
        "get", "sum", "min", "max", "avg", "group-by", "distinct", "recurse", "set", "call",
    };
}
