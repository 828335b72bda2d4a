/*
 * Error type for Proxmox API failures: one constructor keeps the HTTP status code and reply body,
 * the other two carry only a message or an inner exception.
 */
using System;
using System.Net;

namespace ElviNia;

public class ProxmoxApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string? ResponseBody { get; }

    public ProxmoxApiException(HttpStatusCode statusCode, string? responseBody, string message) : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public ProxmoxApiException(string message) : base(message)
    {
    }

    public ProxmoxApiException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
