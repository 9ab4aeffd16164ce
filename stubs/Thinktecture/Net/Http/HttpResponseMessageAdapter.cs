// Stand-in for the Thinktecture abstractions, which no registry serves: wraps System.Net.Http.HttpResponseMessage.
using System;
using System.Net;
using System.Net.Http;

namespace Thinktecture.Net.Http
{
	public class HttpResponseMessageAdapter : IHttpResponseMessage
	{
		private readonly HttpResponseMessage _response;

		public HttpResponseMessageAdapter(HttpResponseMessage response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			_response = response;
		}

		public bool IsSuccessStatusCode => _response.IsSuccessStatusCode;

		public HttpStatusCode StatusCode => _response.StatusCode;

		public string ReasonPhrase => _response.ReasonPhrase;

		public HttpContent Content => _response.Content;

		public void Dispose()
		{
			_response.Dispose();
		}
	}
}
