/*
 * Posts a message naming an uploaded file to a storage queue over HTTP. UploadFileMetaData checks
 * the signature, builds the queue's messages endpoint from QueueUri, and posts the XML envelope
 * from BuildContent. The response status and reason are returned rather than thrown, and a
 * non-success status is also logged.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Thinktecture.Net.Http;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class AzureQueueUploader
	{
		private readonly ILogger _logger;
		private readonly Evvovik.Net.Http.IHttpClientFactory _clientFactory;

		public AzureQueueUploader(ILogger logger, Evvovik.Net.Http.IHttpClientFactory clientFactory)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));

			_logger = logger;
			_clientFactory = clientFactory;
		}

		public async Task<UploadResult> UploadFileMetaData(SharedAccessSignatureDto sharedAccessSignatureDto, string fileName)
		{
			if (!sharedAccessSignatureDto.IsValid)
			{
				_logger.LogError($"{nameof(AzureQueueUploader)}.{nameof(UploadFileMetaData)}: No valid shared access signature was provided");
				throw new InvalidOperationException("No shared access signature (SAS) available for blob upload.");
			}

			var queueUri = sharedAccessSignatureDto.QueueUri;
			var queryString = new Uri(queueUri).Query;
			// The query (the signature token) is cut off so "/messages" can be inserted before it:
			// a queue URI ending in "/q?token" becomes one ending in "/q/messages?token".
			var modifiedQueueUri = queueUri.Substring(0, queueUri.Length - queryString.Length);
			var uriForQueue = String.Format(CultureInfo.InvariantCulture, "{0}/messages{2}", modifiedQueueUri, fileName, queryString);

			using (IHttpClient client = _clientFactory.CreateClient())
			using (IHttpResponseMessage response = await client.PostAsync(uriForQueue, new StringContent(BuildContent(fileName, sharedAccessSignatureDto.IpAddress))))
			{
				if (!response.IsSuccessStatusCode)
				{
					_logger.LogError($"{nameof(AzureQueueUploader)}.{nameof(UploadFileMetaData)}: Error while storing file metadata: Status code: {response.StatusCode}, Reason: {response.ReasonPhrase}");
				}

				return new UploadResult(response.StatusCode, response.ReasonPhrase);
			}
		}

		private string BuildContent(string fileName, string ipAddress)
		{
			// The message text is a small JSON object holding the file name and IP address. It is
			// encoded as UTF-8, Base64-encoded and wrapped in the QueueMessage/MessageText
			// envelope that the queue REST API expects.
			byte[] encodedBytes = Encoding.UTF8.GetBytes($"{{ \"fileName\": \"{fileName}\", \"ip\": \"{ipAddress}\" }}");
			return $"<QueueMessage><MessageText>{Convert.ToBase64String(encodedBytes)}</MessageText></QueueMessage>";
		}
	}
}
