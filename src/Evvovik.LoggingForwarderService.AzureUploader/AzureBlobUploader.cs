/*
 * Uploads a stream as a block blob using a shared access signature. UploadFile checks its inputs
 * and the signature, and CreateBlockBlobReference turns the signature's blob URI into a client,
 * container and blob reference. The stream is then sent in one call. An OK result is returned only
 * once the upload completes; failures reach the caller as exceptions.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class AzureBlobUploader
	{
		private readonly ILogger _logger;

		public AzureBlobUploader(ILogger logger)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));

			_logger = logger;
		}

		public async Task<UploadResult> UploadFile(SharedAccessSignatureDto sharedAccessSignatureDto,
			string fileName, Stream dataStream, CancellationToken cancellationToken)
		{
			if (sharedAccessSignatureDto == null)
				throw new ArgumentNullException(nameof(sharedAccessSignatureDto));
			if (fileName == null)
				throw new ArgumentNullException(nameof(fileName));
			if (dataStream == null)
				throw new ArgumentNullException(nameof(dataStream));

			if (!sharedAccessSignatureDto.IsValid)
			{
				_logger.LogError($"{nameof(AzureBlobUploader)}.{nameof(UploadFile)}: No valid shared access signature was provided");
				throw new InvalidOperationException("No shared access signature (SAS) available for blob upload.");
			}

			_logger.LogTrace($"{nameof(AzureBlobUploader)}.{nameof(UploadFile)}: Uploading file '{fileName}'");

			var blob = CreateBlockBlobReference(sharedAccessSignatureDto, fileName);

			// StoreBlobContentMD5 is off, so no content hash is stored with the blob.
			await blob.UploadFromStreamAsync(
				dataStream,
				accessCondition: null,
				options: new BlobRequestOptions
				{
					StoreBlobContentMD5 = false
				},
				operationContext: null,
				cancellationToken: cancellationToken);

			return new UploadResult(System.Net.HttpStatusCode.OK);
		}

		private CloudBlockBlob CreateBlockBlobReference(SharedAccessSignatureDto sharedAccessSignatureDto, string fileName)
		{
			// The URI is split three ways. Scheme and host form the client base address, and the
			// query string (the signature token) becomes the credentials. The path without its
			// leading '/' names the container, so a path of "/logs" gives container "logs".
			var uri = new Uri(sharedAccessSignatureDto.BlobUri);
			var uriBuilder = new UriBuilder(uri.Scheme, uri.Host);

			var storageCredentials = new StorageCredentials(uri.Query);

			// A new client is built for every upload. Retries are off and both timeouts are eight
			// hours, so a failed or slow transfer is not repeated here and surfaces to the caller.
			var client = new CloudBlobClient(uriBuilder.Uri, storageCredentials)
			{
				DefaultRequestOptions =
				{
					RetryPolicy = new NoRetry(),
					ServerTimeout = TimeSpan.FromHours(8),
					MaximumExecutionTime = TimeSpan.FromHours(8)
				}
			};
			var containerName = uri.LocalPath.Substring(1);
			var container = client.GetContainerReference(containerName);

			return container.GetBlockBlobReference(fileName);
		}
	}
}
