/*
 * Exception for portal authentication failures that can carry the HTTP status code.
 */
using System.Net;

namespace Rentator.App.Services;

public sealed class DesktopPortalAuthException : Exception
{
    public DesktopPortalAuthException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Null unless a status code was passed to the constructor.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}
