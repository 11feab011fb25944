/*
 * Declares the result shapes a query can produce and the kinds of path segment.
 */
namespace Rql;

public enum ResultKind
{
    Rows = 0,
    Items = 1,
    Scalar = 2,
    Schema = 3,
}

public enum SegmentKind
{
    Member = 0,
    Index = 1,
    Key = 2,
    Meta = 3,
}
