using System;
using System.Net;

namespace Evvovik.LoggingForwarderService
{
	public class LogPackageSenderResult
	{
		public HttpStatusCode StatusCode { get; }
		public Exception Exception { get; }

		public LogPackageSenderResult(HttpStatusCode statusCode, Exception exception = null)
		{
			StatusCode = statusCode;
			Exception = exception;
		}
	}
}
