using System;

namespace Evvovik.LoggingForwarderService
{
	public class UploadProgress
	{
		public Guid UniqueId { get; set; }
		public long TotalBytesToTransfer { get; set; }
		public long TotalBytesTransferred { get; set; }
		public double PercentTransferred { get; set; }
		public DateTime? EstimatedUploadEnd { get; set; }
		public DateTime UploadStarted { get; set; }
		public bool AbortRequested { get; set; }
	}
}
