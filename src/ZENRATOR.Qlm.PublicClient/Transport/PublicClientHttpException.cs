using System;
using System.Net;
using System.Net.Http;

namespace ZENRATOR.Qlm.PublicClient.Transport;

/// <summary>
/// Transport-class failure inside the public client. Inherits from
/// <see cref="HttpRequestException"/> so callers can classify it as a transport failure. Adds typed
/// <see cref="StatusCode"/> and <see cref="RawResponseBody"/> diagnostics when a response was received.
/// </summary>
[Serializable]
public sealed class PublicClientHttpException : HttpRequestException
{
    /// <summary>
    /// Null when no response was received; only the two constructors that take a status code set
    /// it.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// Null under the same condition as StatusCode, because the same constructors set both.
    /// </summary>
    public string RawResponseBody { get; }

    public PublicClientHttpException(string message) : base(message) { }

    public PublicClientHttpException(string message, Exception inner) : base(message, inner) { }

    public PublicClientHttpException(string message, HttpStatusCode statusCode, string rawResponseBody)
        : base(message)
    {
        StatusCode = statusCode;
        RawResponseBody = rawResponseBody;
    }

    public PublicClientHttpException(string message, Exception inner, HttpStatusCode statusCode, string rawResponseBody)
        : base(message, inner)
    {
        StatusCode = statusCode;
        RawResponseBody = rawResponseBody;
    }
}
