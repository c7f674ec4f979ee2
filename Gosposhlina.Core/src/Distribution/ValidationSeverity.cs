/*
 * Three severities; Error is zero, so an unset severity reads as Error.
 */
namespace Gosposhlina.Core.Distribution;

public enum ValidationSeverity
{
    Error,
    Warning,
    Info
}
