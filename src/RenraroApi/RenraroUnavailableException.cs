/*
 * An Exception subtype that only passes its message and optional inner exception to the base
 * class.
 */
namespace Renraro.Mcp.RenraroApi;

public class RenraroUnavailableException : Exception
{
    public RenraroUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
