/*
 * Severity levels for log entries, from informational up to fatal.
 */
namespace Logging
{
    public enum LogType { INFO , WARNING , ERROR , FATAL }
}
