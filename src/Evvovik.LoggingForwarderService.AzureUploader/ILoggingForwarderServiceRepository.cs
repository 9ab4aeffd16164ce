using System;

namespace Evvovik.LoggingForwarderService
{
	public interface ILoggingForwarderServiceRepository
	{
		UploadProgress TryGetUploadProgress(Guid uniqueId);

		void AddOrUpdate(UploadProgress progress);
	}
}
