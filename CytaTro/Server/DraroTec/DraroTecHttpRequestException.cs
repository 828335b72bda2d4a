/*
 * HTTP failure that keeps the status code, reason and error details. The message shows the number
 * and the name of the code, for example "404 (NotFound)".
 */
using System.Net;
using System.Net.Http;

namespace CytaTro.Server.DraroTec
{
	public sealed class DraroTecHttpRequestException : HttpRequestException
	{
		public HttpStatusCode StatusCode { get; }
		public string Reason { get; }
		public string ErrorDetails { get; }

		public DraroTecHttpRequestException(HttpStatusCode statusCode, string reason, string errorDetails) 
            : base($"Response status code does not indicate success: {(int)statusCode} ({statusCode}).")
		{
			StatusCode = statusCode;
			Reason = reason;
			ErrorDetails = errorDetails;
		}
	}
}
