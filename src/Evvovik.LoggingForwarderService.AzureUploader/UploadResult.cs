/*
 * Immutable status code and optional message returned by the blob, queue and package upload steps.
 */
using System.Net;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class UploadResult
	{
		public HttpStatusCode StatusCode { get; }
		public string Message { get; }

		public UploadResult(HttpStatusCode statusCode, string message = null)
		{
			StatusCode = statusCode;
			Message = message;
		}
	}
}
