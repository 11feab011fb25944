namespace Rql;

/// <summary>A source range, 0-based half-open [start, end) offsets in the original text.</summary>
public readonly struct TextSpan
{
    /// <summary>
    /// Start and end are not checked, so end before start or negative offsets pass through
    /// unchanged.
    /// </summary>
    public TextSpan(int start, int end)
    {
        Start = start;
        End = end;
    }

    public int Start { get; }

    public int End { get; }

    /// <summary>
    /// For example, a span over offsets 3 to 7 prints as "3..7", with 7 exclusive.
    /// </summary>
    public override string ToString() => Start + ".." + End;
}
