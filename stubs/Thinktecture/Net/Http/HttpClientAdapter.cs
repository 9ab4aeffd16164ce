// Stand-in for the Thinktecture abstractions, which no registry serves: wraps System.Net.Http.HttpClient.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Thinktecture.Net.Http
{
	public class HttpClientAdapter : IHttpClient
	{
		private readonly HttpClient _client;

		public HttpClientAdapter(HttpClient client)
		{
			if (client == null)
				throw new ArgumentNullException(nameof(client));

			_client = client;
		}

		public async Task<IHttpResponseMessage> GetAsync(string requestUri)
		{
			return new HttpResponseMessageAdapter(await _client.GetAsync(requestUri));
		}

		public async Task<IHttpResponseMessage> PostAsync(string requestUri, HttpContent content)
		{
			return new HttpResponseMessageAdapter(await _client.PostAsync(requestUri, content));
		}

		public void Dispose()
		{
			_client.Dispose();
		}
	}
}
