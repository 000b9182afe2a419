using System;
namespace ObroVel.Update;

/// <summary>An update failure, with the kind of error that caused it.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>
    /// The error kind travels with the exception, so callers can act on it without parsing the
    /// message.
    /// </summary>
    public UpdateException(UpdateError error, string message, Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
    }

    public UpdateError Error { get; }
}
