/*
 * Exception that also exposes its message as a separate Reason property.
 */
namespace CynoVel;

internal sealed class RemoteSeamException(string reason) : Exception(reason)
{
    internal string Reason { get; } = reason;
}
