/*
 * An argument exception that also carries a code, which the panel reports in place of its message.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CynoVel;

sealed class SourceCheckException : ArgumentException
{
    public SourceCheckException(string code, string message) : base(message)
    {
        Code = code;
    }

    internal string Code { get; }
}
