/*
 * Sealed exception that passes its message and optional inner exception straight to Exception.
 */
namespace Melrilia.Core.Models;

public sealed class RecordingAbortedException : Exception
{
    public RecordingAbortedException(string message, Exception? inner = null)
        : base(message, inner) { }
}
