namespace Rql;

/// <summary>
/// A diagnostic raised while compiling or executing a plan. <c>Code</c> is
/// stable across implementations (e.g. <c>unknown-function</c>,
/// <c>capability-missing</c>, <c>stage-input</c>) so conformance vectors can
/// assert on it; <c>Message</c> is human text and free to vary.
/// </summary>
public sealed class Diagnostic
{
    /// <summary>
    /// At stays null unless passed directly; Error and Warning never set a span.
    /// </summary>
    public Diagnostic(DiagnosticSeverity severity, string code, string message,
        TextSpan? at = null, string? hint = null)
    {
        Severity = severity;
        Code = code;
        Message = message;
        At = at;
        Hint = hint;
    }

    public DiagnosticSeverity Severity { get; }
    public string Code { get; }
    public string Message { get; }
    public TextSpan? At { get; }
    public string? Hint { get; }

    public static Diagnostic Error(string code, string message, string? hint = null)
        => new(DiagnosticSeverity.Error, code, message, hint: hint);

    public static Diagnostic Warning(string code, string message, string? hint = null)
        => new(DiagnosticSeverity.Warning, code, message, hint: hint);

    /// <summary>
    /// Any severity other than Error is printed as "warning". Hint appears in parentheses only when
    /// it is non-null.
    /// </summary>
    public override string ToString()
        => (Severity == DiagnosticSeverity.Error ? "error" : "warning") + " " + Code + ": " + Message
           + (Hint is not null ? " (" + Hint + ")" : "");
}
