using System;
using System.Collections.Concurrent;

namespace Evvovik.LoggingForwarderService
{
	public class LoggingForwarderServiceRepository : ILoggingForwarderServiceRepository
	{
		private readonly ConcurrentDictionary<Guid, UploadProgress> _uploadProgresses = new ConcurrentDictionary<Guid, UploadProgress>();

		public UploadProgress TryGetUploadProgress(Guid uniqueId)
		{
			UploadProgress progress;
			return _uploadProgresses.TryGetValue(uniqueId, out progress) ? progress : null;
		}

		public void AddOrUpdate(UploadProgress progress)
		{
			_uploadProgresses[progress.UniqueId] = progress;
		}
	}
}
