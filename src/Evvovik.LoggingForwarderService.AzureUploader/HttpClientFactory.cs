using System.Net.Http;
using Thinktecture.Net.Http;

namespace Evvovik.Net.Http
{
	public class HttpClientFactory : IHttpClientFactory
	{
		public IHttpClient CreateClient()
		{
			return new HttpClientAdapter(new HttpClient());
		}
	}
}
