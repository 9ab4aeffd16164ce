using System;
using System.IO;

namespace Evvovik.LoggingForwarderService
{
	public class EncryptedLogPackage : IEncryptedLogPackage
	{
		public string ClientId { get; set; }

		public Guid PackageId { get; set; }

		public Stream Payload { get; set; }
	}
}
