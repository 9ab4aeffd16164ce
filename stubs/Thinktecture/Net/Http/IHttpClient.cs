// Stand-in for the Thinktecture abstractions, which no registry serves: the HTTP client abstraction.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Thinktecture.Net.Http
{
	public interface IHttpClient : IDisposable
	{
		Task<IHttpResponseMessage> GetAsync(string requestUri);

		Task<IHttpResponseMessage> PostAsync(string requestUri, HttpContent content);
	}
}
