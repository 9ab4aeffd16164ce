/*
 * Adapts the upload manager to ILogPackageSender. SendAsync forwards the package, tracking flag
 * and token to IUploadManager.UploadFile and wraps the resulting status code in a
 * LogPackageSenderResult.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class AzureLogPackageSender : ILogPackageSender
	{
		private readonly ILogger _logger;
		private readonly IUploadManager _uploadManager;

		public AzureLogPackageSender(ILogger logger, IUploadManager uploadManager)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));
			if (uploadManager == null)
				throw new ArgumentNullException(nameof(uploadManager));

			_logger = logger;
			_uploadManager = uploadManager;
		}

		public async Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
		{
			if (package == null)
				throw new ArgumentNullException(nameof(package));

			_logger.LogTrace($"{nameof(AzureLogPackageSender)}.{nameof(SendAsync)}: Sending package for client ID {package.ClientId}");

			try
			{
				UploadResult result = await _uploadManager.UploadFile(package, omitProgressTracking, cancellationToken);

				return new LogPackageSenderResult(result.StatusCode);
			}
			catch (Exception ex)
			{
				// Every exception, cancellation included, becomes an InternalServerError result
				// that carries the exception, so callers get a result instead of a throw.
				return new LogPackageSenderResult(HttpStatusCode.InternalServerError, ex);
			}
		}
	}
}
