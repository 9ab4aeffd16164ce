using System;
using System.IO;

namespace Evvovik.LoggingForwarderService
{
	public interface IEncryptedLogPackage
	{
		string ClientId { get; }

		Guid PackageId { get; }

		Stream Payload { get; }
	}
}
