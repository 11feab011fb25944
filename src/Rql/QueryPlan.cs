using System;
using System.Collections.Generic;

namespace Rql;

/// <summary>A complete query: a source plus an ordered list of stages. Immutable once built. Carries the codec version.</summary>
public sealed class QueryPlan
{
    /// <summary>The current codec version (<see cref="PlanCodec"/>).</summary>
    public const string CurrentVersion = "0.1";

    /// <summary>The version defaults to <see cref="CurrentVersion"/>.</summary>
    public QueryPlan(Expr source, IReadOnlyList<Stage> stages, string version = CurrentVersion)
    {
        // Stored as given: a null source or stages list is not rejected here, and the list is kept
        // by reference, so the plan is only as immutable as the list passed in.
        Source = source;
        Stages = stages;
        // Only the default is set here; a differing version string is kept as is and not checked
        // against CurrentVersion.
        Version = version;
    }

    /// <summary>The plan's codec version, e.g. "0.1".</summary>
    public string Version { get; }

    /// <summary>The plan's source expression.</summary>
    public Expr Source { get; }

    /// <summary>The plan's stages, in application order.</summary>
    public IReadOnlyList<Stage> Stages { get; }

    /// <summary>The plan's serialized text, produced by <see cref="PlanCodec"/>.</summary>
    public override string ToString() => PlanCodec.Serialize(this, false);
}
