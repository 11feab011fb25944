/*
 * Parses caller-supplied budgets from a JSON object into nullable integer limits, and holds the
 * per-evaluation dry-run and mutation flags. FromJson walks every property once. It rejects
 * unknown names and any value that is not a non-negative whole number by throwing an
 * "invalid-plan" error.
 */
using System.Text.Json;

namespace Rql;

/// <summary>Caller-set input budgets.</summary>
public sealed class Budgets
{
    /// <summary>
    /// A null budget means its property was absent from the JSON object that FromJson parsed.
    /// </summary>
    public int? MaxVisited { get; set; }
    public int? MaxRows { get; set; }
    public int? MaxListItems { get; set; }
    public int? MaxDepth { get; set; }
    public int? TimeoutMs { get; set; }
    public int? MaxOutputBytes { get; set; }
    public int? MaxMutationTargets { get; set; }

    /// <summary>
    /// This is the fallback for numbers that TryGetInt32 rejects but that are still whole, such as
    /// 1e3, which gives true with v = 1000. For 5.5 the floor check fails, so the result is false,
    /// and v should only be trusted when the result is true.
    /// </summary>
    private static bool IsIntegral(JsonElement e, out int v)
    {
        double d = e.GetDouble();
        v = (int)d;
        return d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue;
    }

    public static Budgets FromJson(JsonElement e)
    {
        var b = new Budgets();
        foreach (var prop in e.EnumerateObject())
        {
            // A string such as "3", a fraction such as 2.5, or -1 all throw here, while 2.0 is
            // accepted as 2. A repeated property name is parsed again and overwrites the earlier
            // value.
            if (prop.Value.ValueKind != JsonValueKind.Number ||
                (!prop.Value.TryGetInt32(out int n) && !IsIntegral(prop.Value, out n)) || n < 0)
                throw new RqlException("invalid-plan", $"budget '{prop.Name}' must be a non-negative integer");
            switch (prop.Name)
            {
                case "maxVisited": b.MaxVisited = n; break;
                case "maxRows": b.MaxRows = n; break;
                case "maxListItems": b.MaxListItems = n; break;
                case "maxDepth": b.MaxDepth = n; break;
                case "timeoutMs": b.TimeoutMs = n; break;
                case "maxOutputBytes": b.MaxOutputBytes = n; break;
                case "maxMutationTargets": b.MaxMutationTargets = n; break;
                default: throw new RqlException("invalid-plan", $"unknown budget '{prop.Name}'");
            }
        }
        return b;
    }
}

/// <summary>Options for one query evaluation.</summary>
public sealed class QueryOptions
{
    public bool DryRun { get; set; }
    public bool AllowMutation { get; set; }
}
