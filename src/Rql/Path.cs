using System;

namespace Rql;

/// <summary>A typed path step.</summary>
public readonly struct Segment
{
    /// <summary>
    /// Private so every segment comes from a factory, which keeps the unused fields at null or 0
    /// for its kind.
    /// </summary>
    private Segment(SegmentKind kind, string? name, long index, object? key)
    {
        Kind = kind;
        Name = name;
        Index = index;
        Key = key;
    }

    /// <summary>The segment's kind: member (.name), meta ($name), index ([n]), or key (["lit"]).</summary>
    public SegmentKind Kind { get; }

    /// <summary>Only for <see cref="Segment.Kind"/> Member or Meta: the member or meta name; null otherwise.</summary>
    public string? Name { get; }         // Member or Meta

    /// <summary>Only for <see cref="Segment.Kind"/> Index: the list index; 0 otherwise.</summary>
    public long Index { get; }           // Index

    /// <summary>Only for <see cref="Segment.Kind"/> Key: the map key; null otherwise.</summary>
    public object? Key { get; }          // Key

    /// <summary>A .name step.</summary>
    public static Segment Member(string name) => new(SegmentKind.Member, name, 0, null);

    /// <summary>A $name step.</summary>
    public static Segment Meta(string name) => new(SegmentKind.Meta, name, 0, null);

    /// <summary>An [n] step: a list index.</summary>
    public static Segment At(long index) => new(SegmentKind.Index, null, index, null);

    /// <summary>A ["lit"] step: a map key.</summary>
    public static Segment ForKey(object key) => new(SegmentKind.Key, null, 0, key);

    /// <summary>
    /// Any kind besides Member, Meta and Index falls to the key form, so Key is assumed non-null
    /// there; a default(Segment) reports Member with a null Name.
    /// </summary>
    public override string ToString() => Kind switch
    {
        SegmentKind.Member => Name!,
        SegmentKind.Meta => "$" + Name,
        SegmentKind.Index => "[" + Index + "]",
        _ => "[" + PlanCodec.FormatKey(Key!) + "]",
    };
}
