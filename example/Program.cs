using Rql;

// Splits the query text (the arguments, or standard input when there are none) into statements,
// parses each, and prints its plan as indented JSON or, for one that fails, the failure envelope.
var text = args.Length > 0 ? string.Join(" ", args) : Console.In.ReadToEnd();
var failed = false;
foreach (var statement in RqlParser.SplitStatements(text))
{
    if (RqlParser.TryParse(statement.Text, out var plan, out var diagnostic))
    {
        Console.WriteLine(PlanCodec.Serialize(plan!, true));
    }
    else
    {
        Console.WriteLine(QueryResult.Fail(new[] { diagnostic! }).ToJson(true, false));
        failed = true;
    }
}
return failed ? 1 : 0;
