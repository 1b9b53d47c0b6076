/*
 * Trace severities, ordered from Verbose up to Error.
 */
namespace Dalvato.Go.Trace
{
    public enum TraceLevel
    {
        Verbose,
        Info,
        Notice,
        Warning,
        Error
    }
}
