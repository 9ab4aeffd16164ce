// Stand-in for the Thinktecture abstractions, which no registry serves: the HTTP response abstraction.
using System;
using System.Net;
using System.Net.Http;

namespace Thinktecture.Net.Http
{
	public interface IHttpResponseMessage : IDisposable
	{
		bool IsSuccessStatusCode { get; }

		HttpStatusCode StatusCode { get; }

		string ReasonPhrase { get; }

		HttpContent Content { get; }
	}
}
