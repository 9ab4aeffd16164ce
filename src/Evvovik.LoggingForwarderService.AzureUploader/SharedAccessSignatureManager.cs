/*
 * Fetches and caches shared access signatures per client. GetKeysForClientId first checks an
 * in-memory dictionary. Its entries expire fifteen minutes before the earlier of the blob and
 * queue signature expiry times. On a miss, the signature service is called with the client id as a
 * query parameter. Only successful responses are cached; a 404 returns the UnknownClientId
 * sentinel, and any other failure returns a new empty instance. Both of those are invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Thinktecture.Net.Http;
using IHttpClientFactory = Evvovik.Net.Http.IHttpClientFactory;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class SharedAccessSignatureManager
	{
		/// <summary>
		/// Maps each client id to the time after which its entry is discarded, together with the
		/// signature data.
		/// </summary>
		private readonly Dictionary<string, Tuple<DateTime, SharedAccessSignatureDto>> _cache = new Dictionary<string, Tuple<DateTime, SharedAccessSignatureDto>>();
		private readonly ILogger _logger;
		private readonly IHttpClientFactory _clientFactory;
		private readonly string _serviceBaseUri;

		public SharedAccessSignatureManager(ILogger logger, IHttpClientFactory clientFactory, string serviceBaseUri)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));
			if (clientFactory == null)
				throw new ArgumentNullException(nameof(clientFactory));
			if (string.IsNullOrEmpty(serviceBaseUri))
				throw new ArgumentNullException(nameof(serviceBaseUri));

			_logger = logger;
			_clientFactory = clientFactory;
			_serviceBaseUri = serviceBaseUri;

			_logger.LogTrace($"{nameof(SharedAccessSignatureManager)} initialized for analytics api url: {serviceBaseUri}");
		}

		public async Task<SharedAccessSignatureDto> GetKeysForClientId(string clientId)
		{
			_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(GetKeysForClientId)}: Fetching Shared Access Signature (SAS) for Client ID {clientId}");

			var cachedResult = GetValidCachedSharedAccessSignature(clientId);
			if (cachedResult != null)
				return cachedResult;

			return await LoadKeysFromApi(clientId);
		}

		private async Task<SharedAccessSignatureDto> LoadKeysFromApi(string clientId)
		{
			using (IHttpClient client = _clientFactory.CreateClient())
			using (IHttpResponseMessage response = await client.GetAsync(_serviceBaseUri + $"?clientId={clientId}"))
			{
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();
					// JSON.NET maps the response body's property names onto the DTO's properties.
					var result = JsonConvert.DeserializeObject<SharedAccessSignatureDto>(content);
					_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(LoadKeysFromApi)}: SAS loaded for client id {clientId}: Blob Uri: {result.BlobUri?.Split('?')[0]} | Queue Uri: {result.QueueUri?.Split('?')[0]}");
					CacheSharedAccessSignature(clientId, result);
					return result;
				}

				_logger.LogError($"{nameof(SharedAccessSignatureManager)}.{nameof(LoadKeysFromApi)}: Could not load Shared Access Signatures for Client ID {clientId}. Status code: {response.StatusCode}, Reason: {response.ReasonPhrase}");
			    // Failures are not cached, so the next call asks the service again. Callers can
			    // tell an unknown client from other failures only by comparing the reference
			    // against UnknownClientId.
			    return response.StatusCode == HttpStatusCode.NotFound
			        ? SharedAccessSignatureDto.UnknownClientId
			        : new SharedAccessSignatureDto();
			}
		}

		private SharedAccessSignatureDto GetValidCachedSharedAccessSignature(string clientId)
		{
			Tuple<DateTime, SharedAccessSignatureDto> cacheEntry = null;
			if (!_cache.TryGetValue(clientId, out cacheEntry))
			{
				_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(GetValidCachedSharedAccessSignature)}: Did not find SAS for Client ID {clientId} in cache");
				return null;
			}

			// Expired entries are removed when read, so the following load replaces them.
			if (DateTime.UtcNow > cacheEntry.Item1)
			{
				_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(GetValidCachedSharedAccessSignature)}: Did find SAS for Client ID {clientId} in cache, but it was expired");
				_cache.Remove(clientId);
				return null;
			}

			_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(GetValidCachedSharedAccessSignature)}: Did find SAS for Client ID {clientId} in cache");

			return cacheEntry.Item2;
		}

		private void CacheSharedAccessSignature(string clientId, SharedAccessSignatureDto result)
		{
			// Removing the old entry first lets Add replace it without throwing on a duplicate
			// key.
			if (_cache.ContainsKey(clientId))
			{
				_cache.Remove(clientId);
			}

			_logger.LogTrace($"{nameof(SharedAccessSignatureManager)}.{nameof(CacheSharedAccessSignature)}: Adding SAS for client id {clientId} to cache.");

			_cache.Add(clientId, BuildCacheValue(result));
		}

		private Tuple<DateTime, SharedAccessSignatureDto> BuildCacheValue(SharedAccessSignatureDto result)
		{
			var blobExpiryDate = GetExpiry(new Uri(result.BlobUri));
			var queueExpiryDate = GetExpiry(new Uri(result.QueueUri));

			// The earlier of the two expiry times wins, then fifteen minutes are subtracted. For
			// example, a blob expiry of 12:00 and a queue expiry of 11:30 give a cache expiry of
			// 11:15.
			var expiryDate = blobExpiryDate >= queueExpiryDate ? queueExpiryDate : blobExpiryDate;
			expiryDate = expiryDate.AddMinutes(-15); // Consider the SAS expired 15 minutes before it really expires

			return new Tuple<DateTime, SharedAccessSignatureDto>(expiryDate, result);
		}

		private DateTime GetExpiry(Uri uri)
		{
			var queryString = uri.Query;
			// The expiry comes from the se parameter, and the search for "&se=" requires that it
			// not be the first parameter. The value runs from four characters past the match up to
			// the next '&' or the end of the query. Encoded colons (%3A) are restored before the
			// value is parsed as UTC. For example, in "?sv=a&se=X&sp=w" the extracted value is X.
			int startOfValue = queryString.IndexOf("&se=", StringComparison.OrdinalIgnoreCase);
			int endOfValue = queryString.IndexOf('&', startOfValue + 1);
			if (endOfValue < 0)
				endOfValue = queryString.Length;
			return DateTime.Parse(uri.Query.Substring(startOfValue + 4, endOfValue - startOfValue - 4).Replace("%3A", ":"),
				CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}
	}
}
