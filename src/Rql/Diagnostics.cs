using System;

namespace Rql;

/// <summary>Severity levels for <see cref="Diagnostic"/>.</summary>
public enum DiagnosticSeverity { Error, Warning, Info }

/// <summary>A throwable form of <see cref="Diagnostic"/> for callers that surface a single error as an exception rather than collecting diagnostics.</summary>
public sealed class RqlException : Exception
{
    /// <summary>
    /// The message goes to the Exception base, which is why ToDiagnostic reads Message from there.
    /// </summary>
    public RqlException(string code, string message, TextSpan? at = null, string? hint = null)
        : base(message)
    {
        Code = code;
        At = at;
        Hint = hint;
    }

    /// <summary>The error code (e.g. UNKNOWN_PROPERTY).</summary>
    public string Code { get; }

    /// <summary>Where the error was raised; null when unknown.</summary>
    public TextSpan? At { get; }

    /// <summary>An optional fix or did-you-mean suggestion; null when none applies.</summary>
    public string? Hint { get; }

    /// <summary>The error this exception carries as an error-severity <see cref="Diagnostic"/>.</summary>
    public Diagnostic ToDiagnostic() => new(DiagnosticSeverity.Error, Code, Message, At, Hint);
}
